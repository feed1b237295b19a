/*
 * Lists the locally stored sales that VendaService reports as pending. The list is loaded on
 * window load, sorted by local id, with a count and total summary. Each action works on the
 * selected row. Resend builds the payload with the configured RPO and this user's id, sends it,
 * and on success marks the sale synced and reloads. Delete asks for confirmation first. Redo sets
 * VendaParaRefazer and SolicitouRefazer and closes, and the caller checks them after the window
 * closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PDV_Galdelia.Services.API;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Vendas gravadas que a retaguarda ainda não recebeu. Cada uma pode ser reenviada, excluída ou
    /// refeita: refazer fecha a janela e deixa a venda em VendaParaRefazer para a tela de venda.
    /// </summary>
    public partial class VendasPendentesWindow : Window
    {
        /// <summary>
        /// The user id is passed to MontarEnvio whenever a sale is resent.
        /// </summary>
        private readonly string _idUsuario;
        private readonly VendaService _vendaService;

        /// <summary>
        /// SolicitouRefazer and VendaParaRefazer are set together, only by redo. On any other close
        /// they stay false and null.
        /// </summary>
        public bool SolicitouRefazer { get; private set; }
        public VendaService.VendaPendente? VendaParaRefazer { get; private set; }

        public VendasPendentesWindow(string idUsuario, VendaService vendaService)
        {
            InitializeComponent();
            _idUsuario = idUsuario;
            _vendaService = vendaService;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await CarregarAsync();
            VendasDataGrid.Focus();
        }

        private async Task CarregarAsync()
        {
            var pendentes = await _vendaService.GetVendasPendentesAsync();
            // The summary uses the current culture's currency format, unlike the receipts, which
            // fix pt-BR.
            VendasDataGrid.ItemsSource = pendentes.OrderBy(v => v.IdVendaLocal).ToList();
            TxtResumo.Text = pendentes.Count == 0
                ? "Nenhuma venda pendente."
                : $"{pendentes.Count} venda(s) · {pendentes.Sum(v => v.ValorTotal):C}";

            // The first row is selected so that Delete, F3 and F5 work without clicking.
            if (pendentes.Count > 0) VendasDataGrid.SelectedIndex = 0;
        }

        private VendaService.VendaPendente? VendaSelecionada()
        {
            // When no row is selected, this shows a warning and returns null, and every caller
            // stops there.
            if (VendasDataGrid.SelectedItem is VendaService.VendaPendente venda) return venda;
            NotificationService.ShowWarning("Selecione uma venda na lista.", this);
            return null;
        }

        /// <summary>
        /// Reenvia a venda para a retaguarda; aceita, ela é marcada como sincronizada e sai da
        /// lista. Uma venda fiscal aceita imprime o cupom que a retaguarda devolve.
        /// </summary>
        private async void BtnReenviar_Click(object sender, RoutedEventArgs e)
        {
            var venda = VendaSelecionada();
            if (venda == null) return;

            // The button is disabled while the send runs. The finally block re-enables it even
            // when the send throws.
            BtnReenviar.IsEnabled = false;
            try
            {
                // A missing RPO setting becomes an empty string.
                string rpo = await DatabaseService.Instance.LerConfigAsync("RPO") ?? string.Empty;
                // The second argument is true only when TipoVenda is exactly "F", case included.
                // The returned message is discarded, and on failure the sale simply stays in the
                // list.
                var (sucesso, _) = await EnviaVendaService.EnviarVendaAsync(SincronizacaoService.MontarEnvio(venda, rpo, _idUsuario), venda.TipoVenda == "F");
                if (sucesso)
                {
                    // The sale is marked first and then the list is reloaded, which is what
                    // removes the sale from the grid.
                    await _vendaService.MarcarVendaComoSincronizadaAsync(venda.IdVendaLocal);
                    await CarregarAsync();
                }
            }
            finally
            {
                BtnReenviar.IsEnabled = true;
            }
        }

        private async void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            var venda = VendaSelecionada();
            if (venda == null) return;

            // A declined confirmation deletes nothing.
            if (!NotificationService.AskDanger($"Excluir a venda {venda.IdVendaLocal} ({venda.ValorTotal:C})? Ela não será enviada à retaguarda.", this))
                return;

            // Failures either while deleting or while reloading are shown in an error message
            // instead of escaping the handler.
            try
            {
                await _vendaService.ExcluirVendaAsync(venda.IdVendaLocal);
                await CarregarAsync();
            }
            catch (Exception ex)
            {
                NotificationService.ShowError("Não foi possível excluir a venda: " + ex.Message, this);
            }
        }

        private void BtnRefazer_Click(object sender, RoutedEventArgs e)
        {
            var venda = VendaSelecionada();
            if (venda == null) return;

            // Both properties are set before Close, so the caller sees them as soon as the window
            // closes.
            VendaParaRefazer = venda;
            SolicitouRefazer = true;
            this.Close();
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => this.Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape: BtnFechar_Click(sender, e); break;
                case Key.Delete: BtnExcluir_Click(sender, e); break;
                case Key.F3: BtnRefazer_Click(sender, e); break;
                case Key.F5: BtnReenviar_Click(sender, e); break;
                default: return;
            }
            // Marking the key handled in the preview event means the DataGrid never receives it,
            // so Delete does not also act inside the grid.
            e.Handled = true;
        }
    }
}
