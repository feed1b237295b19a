using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Pergunta modal de sim ou não. Confirmado só fica true quando o botão de confirmar é
    /// pressionado; fechar de qualquer outro jeito (Esc, o outro botão) deixa false.
    /// </summary>
    public partial class ConfirmacaoWindow : Window
    {
        public bool Confirmado { get; private set; }

        public ConfirmacaoWindow(string mensagem, TipoConfirmacao tipo = TipoConfirmacao.Pergunta,
            string textoSim = "Sim", string textoNao = "Não", string? titulo = null)
        {
            InitializeComponent();

            titulo ??= tipo switch
            {
                TipoConfirmacao.Perigo => "Atenção",
                TipoConfirmacao.Aviso => "Aviso",
                _ => "Confirmação"
            };
            Title = titulo;
            TxtTitulo.Text = titulo;
            TxtMensagem.Text = mensagem;
            BtnSim.Content = textoSim;
            BtnNao.Content = textoNao;

            if (tipo == TipoConfirmacao.Perigo)
            {
                // Numa ação perigosa o Enter não confirma sozinho: o foco começa em "não".
                var perigo = (Brush)FindResource("PdvPerigoBrush");
                Moldura.BorderBrush = perigo;
                BtnSim.Background = perigo;
                BtnSim.BorderBrush = perigo;
            }
            else
            {
                BtnSim.IsDefault = true;
            }

            Loaded += (_, _) =>
            {
                WindowAnimationHelper.AnimateEntrance(this);
                (tipo == TipoConfirmacao.Perigo ? BtnNao : BtnSim).Focus();
            };
        }

        private void BtnSim_Click(object sender, RoutedEventArgs e)
        {
            Confirmado = true;
            Close();
        }

        private void BtnNao_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
