/*
 * Asks for the sale's payment form from a fixed list of NFC-e codes and, when the default emission
 * type is neither F nor G, also asks for F or G. The caller reads FormaPagamento and TipoEmissao
 * after a DialogResult of true. Confirm copies the selection into these properties. Enter, Esc, F
 * and G act from anywhere in the window.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PDV_Galdelia.Services.Business;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Forma de pagamento da venda (código NFC-e) e, quando o padrão é "Perguntar", o tipo de
    /// emissão (F fiscal, G gerencial). Fecha com DialogResult true só ao confirmar.
    /// </summary>
    public partial class PagamentoWindow : Window
    {
        /// <summary>
        /// The array order is the display order. The first entry, "01", is preselected. Each row
        /// shows "code - name" and carries the code as its key.
        /// </summary>
        private static readonly string[] CodigosFormas = { "01", "03", "04", "17", "05", "10", "11", "99" };

        /// <summary>
        /// "01" stays when confirming finds no string selected value.
        /// </summary>
        public string FormaPagamento { get; private set; } = "01";
        /// <summary>
        /// This starts as the default passed in and is overwritten only when the choice panel is
        /// visible at confirm. A cancelled dialog therefore leaves it at the default.
        /// </summary>
        public string TipoEmissao { get; private set; }

        public PagamentoWindow(decimal totalAPagar, string tipoEmissaoPadrao)
        {
            InitializeComponent();

            TxtTotal.Text = totalAPagar.ToString("C", new CultureInfo("pt-BR"));
            FormasListBox.ItemsSource = CodigosFormas
                .Select(c => new KeyValuePair<string, string>(c, $"{c} - {CupomFechamentoService.NomeFormaPagamento(c)}"))
                .ToList();
            FormasListBox.SelectedIndex = 0;

            TipoEmissao = tipoEmissaoPadrao;
            // Any other default, including null or empty, shows the F/G choice.
            if (tipoEmissaoPadrao != "F" && tipoEmissaoPadrao != "G")
            {
                PnlEmissao.Visibility = Visibility.Visible;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Focusing the ListBox alone does not focus an item, so the first item's container is
            // focused as well, which lets the arrow keys move the selection. The container can be
            // null if it has not been generated yet, hence the null check.
            FormasListBox.Focus();
            (FormasListBox.ItemContainerGenerator.ContainerFromIndex(0) as UIElement)?.Focus();
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            FormaPagamento = FormasListBox.SelectedValue as string ?? "01";
            if (PnlEmissao.Visibility == Visibility.Visible)
            {
                // Only a checked Gerencial button gives "G". Fiscal checked, or neither checked,
                // gives "F".
                TipoEmissao = RbGerencial.IsChecked == true ? "G" : "F";
            }
            // Setting DialogResult closes a window opened with ShowDialog. Setting it on a window
            // not shown as a dialog throws.
            this.DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter: BtnConfirmar_Click(sender, e); break;
                case Key.Escape: BtnCancelar_Click(sender, e); break;
                // F and G set the radio buttons even while the panel is hidden. This has no effect
                // then, because confirm reads the buttons only when the panel is visible.
                case Key.F: RbFiscal.IsChecked = true; break;
                case Key.G: RbGerencial.IsChecked = true; break;
                // Other keys are left unhandled so the list and buttons still get them.
                default: return;
            }
            e.Handled = true;
        }
    }
}
