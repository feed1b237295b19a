using System.ComponentModel;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Uma linha da janela Adicionar produtos. Local é a sessão onde o produto já está (null quando
    /// está fora do cardápio); escolhê-lo move o produto de lá.
    /// </summary>
    public class ProdutoParaAdicionar : INotifyPropertyChanged
    {
        private bool _marcado;

        public string ProdutoId { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public decimal Preco { get; set; }
        public string? Local { get; set; }
        public bool EstaEmSessao => Local is not null;

        /// <summary>
        /// Avisa a caixa de marcar e o rodapé da janela a cada troca, também quando muda por código.
        /// </summary>
        public bool Marcado
        {
            get => _marcado;
            set
            {
                if (_marcado == value) return;
                _marcado = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Marcado)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
