using System;
using System.Windows;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Baixa o catálogo da retaguarda (upsert página por página) e recarrega o cache de produtos
    /// que a consulta usa. Fecha sozinha com DialogResult true quando tudo deu certo; numa falha
    /// mostra o erro e fica aberta até o operador fechar (DialogResult false).
    /// </summary>
    public partial class SincronizacaoWindow : Window
    {
        private readonly ProdutoService _produtoService;

        public SincronizacaoWindow(ProdutoService produtoService)
        {
            InitializeComponent();
            _produtoService = produtoService;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                TxtStatus.Text = "Verificando a conexão...";
                if (!ConexaoService.VerificarInternet())
                {
                    MostrarFalha("Sem conexão com a internet. Os produtos continuam como estavam.");
                    return;
                }

                TxtStatus.Text = "Baixando o catálogo da retaguarda...";
                await _produtoService.SincronizarProdutosModoUpsertAsync();

                // A consulta lê do cache em memória, que a sincronização não atualiza sozinha.
                TxtStatus.Text = "Atualizando a lista de produtos...";
                await ProdutoCacheService.Instance.CarregarCacheDoBancoAsync();

                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                LogService.Registrar("Sincronizacao", $"Falha ao sincronizar produtos: {ex}");
                MostrarFalha($"Não foi possível sincronizar os produtos.\n\nMotivo: {ex.Message}");
            }
        }

        private void MostrarFalha(string mensagem)
        {
            TxtStatus.Text = mensagem;
            Progresso.Visibility = Visibility.Collapsed;
            BtnFechar.Visibility = Visibility.Visible;
            BtnFechar.Focus();
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
