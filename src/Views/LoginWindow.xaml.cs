using System.Globalization;
using System.Windows;
using System.Windows.Input;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Login na retaguarda (RPO, usuário e senha) e o suprimento com que o caixa abre. Fecha com
    /// DialogResult true só depois que o login foi aceito e gravado.
    /// </summary>
    public partial class LoginWindow : Window
    {
        private readonly ProdutoService _produtoService = new ProdutoService();

        /// <summary>
        /// Valor informado para o fundo de troco; lido pelo App depois do login aceito.
        /// </summary>
        public decimal Suprimento { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Preenche com a última loja e o último usuário, para só faltar a senha.
            var db = DatabaseService.Instance;
            TxtRpo.Text = await db.LerConfigAsync("RPO") ?? string.Empty;
            TxtUsuario.Text = await db.LerConfigAsync("UltimoUsuario") ?? string.Empty;

            if (string.IsNullOrEmpty(TxtRpo.Text)) TxtRpo.Focus();
            else if (string.IsNullOrEmpty(TxtUsuario.Text)) TxtUsuario.Focus();
            else TxtSenha.Focus();
        }

        private async void BtnEntrar_Click(object sender, RoutedEventArgs e)
        {
            string rpo = TxtRpo.Text.Trim();
            string usuario = TxtUsuario.Text.Trim();
            string senha = TxtSenha.Password;

            // Nenhum campo vazio chega à retaguarda.
            if (rpo.Length == 0 || usuario.Length == 0 || senha.Length == 0 || TxtSuprimento.Text.Trim().Length == 0)
            {
                MostrarErro("Preencha RPO, usuário, senha e suprimento.");
                return;
            }

            if (!decimal.TryParse(TxtSuprimento.Text.Trim().Replace('.', ','), NumberStyles.Number, new CultureInfo("pt-BR"), out decimal suprimento) || suprimento < 0)
            {
                MostrarErro("Suprimento inválido. Informe o valor em reais, por exemplo 100,00.");
                return;
            }

            BtnEntrar.IsEnabled = false;
            TxtErro.Visibility = Visibility.Collapsed;
            this.Cursor = Cursors.Wait;

            try
            {
                string? erro = await _produtoService.EfetuarLoginAsync(rpo, usuario, senha, suprimento);
                if (erro != null)
                {
                    MostrarErro(erro);
                    return;
                }

                Suprimento = suprimento;
                this.DialogResult = true;
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
                BtnEntrar.IsEnabled = true;
            }
        }

        private void MostrarErro(string mensagem)
        {
            TxtErro.Text = mensagem;
            TxtErro.Visibility = Visibility.Visible;
        }

        private void BtnSair_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                BtnSair_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
