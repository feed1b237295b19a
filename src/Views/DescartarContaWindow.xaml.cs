/*
 * Shows what discarding the bill will do and asks for a motive before allowing it. The confirm
 * button stays disabled until the trimmed motive reaches the minimum length. Confirm stores the
 * trimmed motive, sets Confirmado and closes with DialogResult true. Cancel and Esc close with
 * false. After ShowDialog, the caller reads Confirmado and Motivo.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Descarte definitivo da conta — o gesto que encerra a conta sem cobrança.
    ///
    /// Os itens saem da conta, viram CORREÇÃO no extrato (com o nome de quem confirma), a
    /// conta fica a R$ 0,00 e é ENCERRADA — sem venda, sem cupom, e a mesa é liberada.
    ///
    /// O motivo é obrigatório e fica na conta, para a correção ser defensável depois.
    /// </summary>
    public partial class DescartarContaWindow : Window
    {
        /// <summary>
        /// Counted after Trim, so "  abc  " counts as 3 characters and keeps the button disabled.
        /// </summary>
        private const int MinimoCaracteresMotivo = 5;

        /// <summary>
        /// The "C2" format in this culture gives the "R$" symbol with a comma for decimals, so
        /// 12.5m reads as R$ 12,50.
        /// </summary>
        private static readonly CultureInfo Brasil = CultureInfo.GetCultureInfo("pt-BR");

        public bool Confirmado { get; private set; }
        public string Motivo { get; private set; } = string.Empty;

        public DescartarContaWindow(string mesaNumero, decimal valorACobrar, int itensCobrados, string resumoLancamentos)
        {
            InitializeComponent();

            // The same formatted value appears in the identification line, the consequence text
            // and the confirm button, so all three always match.
            string valorBr = valorACobrar.ToString("C2", Brasil);
            TxtIdentificacao.Text = string.IsNullOrWhiteSpace(resumoLancamentos)
                ? "Mesa " + mesaNumero + " · conta fechada · " + valorBr
                : $"Mesa {mesaNumero} · conta fechada · {valorBr} · {resumoLancamentos}";

            TxtConsequencia.Text =
                "O que vai acontecer:\n\n" +
                "• Os " + itensCobrados + " item(ns) que seriam cobrados saem da conta como CORREÇÃO, " +
                "com o seu nome e o motivo abaixo. Nada é apagado: o que foi lançado continua no extrato, " +
                "e as correções ficam registradas ao lado.\n\n" +
                "• A conta vai a R$ 0,00 e é ENCERRADA SEM COBRANÇA. Nenhuma venda é gerada, nenhum cupom " +
                "sai, e a mesa é liberada.\n\n" +
                "• " + valorBr + " deixam de ser cobrados do cliente, e isso fica registrado com o seu nome, " +
                "a mesa e o valor.\n\n" +
                "Se o cliente vai pagar qualquer parte desta conta, cancele e use Faturar.";

            BtnConfirmar.Content = "Descartar " + valorBr;

            TxtMotivo.TextChanged += (_, _) => AtualizarLiberacao();
            // Called once here so the window opens with confirm disabled and the warning visible,
            // before any text is typed.
            AtualizarLiberacao();

            Loaded += (_, _) =>
            {
                WindowAnimationHelper.AnimateEntrance(this);
                TxtMotivo.Focus();
            };
        }

        private void AtualizarLiberacao()
        {
            // A null Text is treated as empty, which also counts as too short.
            bool motivoOk = (TxtMotivo.Text?.Trim() ?? string.Empty).Length >= MinimoCaracteresMotivo;
            BtnConfirmar.IsEnabled = motivoOk;
            TxtAvisoMotivo.Visibility = motivoOk ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // The length is checked again because this handler can run apart from the enabled
            // state. The trimmed text is what gets stored in Motivo.
            var motivo = TxtMotivo.Text?.Trim() ?? string.Empty;
            if (motivo.Length < MinimoCaracteresMotivo)
                return;
            Motivo = motivo;
            Confirmado = true;
            // On a dialog opened with ShowDialog, setting DialogResult already closes the window.
            DialogResult = true;
            Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Confirmado = false;
            DialogResult = false;
            Close();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Esc sempre cancela — nunca confirma o descarte.
            if (e.Key == Key.Escape)
            {
                // Goes through the same handler as the Cancel button, so Confirmado and
                // DialogResult are set to false the same way.
                BtnCancelar_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
        }
    }
}
