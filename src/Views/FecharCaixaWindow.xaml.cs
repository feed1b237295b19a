/*
 * A dialog that records a cash withdrawal and can also close the current cash session. On load it
 * reads "ModoCalculoCaixa" (default "Gaveta") to get the current balance from CaixaService and
 * shows it as pt-BR currency. Saving checks the amount against that balance. When closing, it can
 * print a summary and/or a detailed report, built from each sale's payment JSON and the session's
 * withdrawals. It then calls FechamentoService.ExecutarOperacaoAsync and, on a close, clears the
 * shift stock cache and shuts the application down. The amount box filters typed characters and
 * reformats its value when it loses focus.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.UI;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic; // <--- Necessário para List<>
using System.Linq; // <--- Necessário para .Sum()
using System.Threading.Tasks;

namespace PDV_Galdelia.Views
{
    public partial class FecharCaixaWindow : Window
    {
        private readonly FechamentoService _fechamentoService;
        private readonly CaixaService _caixaService;
        private readonly VendaService _vendaService;
        private readonly SangriaService _sangriaService;
        private readonly DatabaseService _dbService;
        /// <summary>
        /// Set only in Window_Loaded; until then it is 0, so any positive withdrawal would be
        /// rejected by the balance check.
        /// </summary>
        private decimal _saldoAtualCaixa = 0;
        public FecharCaixaWindow()
        {
            InitializeComponent();
            this.Opacity = 0;
            _fechamentoService = new FechamentoService();
            _caixaService = new CaixaService();
            _vendaService = new VendaService();
            _sangriaService = new SangriaService();
            _dbService = DatabaseService.Instance; 
        }
     
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Lógica de Saldo
            string modoConfig = await _dbService.LerConfigAsync("ModoCalculoCaixa") ?? "Gaveta";
            // Any value other than exactly "Gaveta", including a different letter case, uses the
            // other calculation mode.
            bool usarLogicaGaveta = modoConfig == "Gaveta";

            _saldoAtualCaixa = await _caixaService.ObterSaldoCaixaAtualAsync(usarLogicaGaveta);

            // Exibe
            SaldoCaixaBox.Text = _saldoAtualCaixa.ToString("C", new CultureInfo("pt-BR"));

            // The window was created with Opacity 0 and is only shown once the balance is filled
            // in.
            this.UpdateLayout();
            this.Opacity = 1;
            ValorSangriaTextBox.Focus();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter submits from any field, including the description box, unless a save is
                // already running (the buttons are disabled while it awaits).
                if (SalvarButton.IsEnabled) SalvarButton_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Esc closes with DialogResult false, without saving anything.
                FecharButton_Click(null, null);
                e.Handled = true;
            }
        }

        private async void SalvarButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled for the whole operation; each early return below
            // re-enables them, and the success path closes the window instead.
            SalvarButton.IsEnabled = false;
            FecharButton.IsEnabled = false;

            // The dot is swapped for a comma before parsing, so under a comma-decimal culture
            // "12.50" reads as 12.50. The TryParse result is ignored, so unparsable text becomes
            // 0.
            decimal.TryParse(ValorSangriaTextBox.Text.Replace('.', ','), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal valorSangria);

            // Validação de Saldo
            if (valorSangria > _saldoAtualCaixa)
            {
                NotificationService.ShowError($"Saldo insuficiente para realizar a sangria! SALDO ATUAL: {_saldoAtualCaixa:C}", this);
                SalvarButton.IsEnabled = true;
                FecharButton.IsEnabled = true;
                return;
            }

            string descricao = DescricaoTextBox.Text;
            bool finalizarCaixa = FinalizarCaixaCheckBox.IsChecked == true;

            // A zero or negative amount is only accepted when the session is being closed; a
            // withdrawal alone needs a positive value.
            if (valorSangria <= 0 && !finalizarCaixa)
            {
                NotificationService.ShowInfo("Nenhuma operação a ser salva. Informe um valor para sangria ou marque a opção para finalizar o caixa.", this);
                SalvarButton.IsEnabled = true;
                FecharButton.IsEnabled = true;
                return;
            }

            if (finalizarCaixa)
            {
                // Declining the confirmation returns without printing or saving anything.
                if (!NotificationService.AskYesNo("Confirma o fechamento do caixa? Não será possível reabrir a sessão atual.", this))
                {
                    SalvarButton.IsEnabled = true;
                    FecharButton.IsEnabled = true;
                    return;
                }

                // INÍCIO DA GERAÇÃO DO RELATÓRIO DE FECHAMENTO
                try
                {
                    string printRelatorioStr = await _dbService.LerConfigAsync("ImprimirRelatorioFechamento");
                    string modoCalculo = await _dbService.LerConfigAsync("ModoCalculoCaixa") ?? "Gaveta";
                    string tipoRelatorio = await _dbService.LerConfigAsync("TipoRelatorioFechamento") ?? "Resumo";

                    // Reports print only when the setting parses as a boolean true ("true" or
                    // "True"); "1" or a missing value skips printing. Any exception in this block
                    // is shown as an error, and the close still goes ahead.
                    if (bool.TryParse(printRelatorioStr, out bool deveImprimir) && deveImprimir)
                    {
                        NotificationService.ShowInfo("Processando cálculos contábeis...", this);
                        var sessaoAtual = CaixaService.GetSessaoAtual();
                        // Without a current session no report is built, but the operation below
                        // still runs.
                        if (sessaoAtual != null)
                        {
                            // --- Cálculo de Vendas (JSON) ---
                            var todasAsVendas = await _vendaService.GetVendasSessaoFechamentoCaixaAsync(sessaoAtual.Id);

                            decimal totalVendasDinheiro = 0; // Filtra Cód 01
                            decimal totalVendasGeral = 0;    // Soma Tudo
                            var totaisPorForma = new Dictionary<string, decimal>();

                            // PagamentosJson is read as an array of objects with "forma_pag" and
                            // "valor"; entries missing either are skipped. Malformed JSON is
                            // swallowed by the empty catch, keeping only the parts already added
                            // before the exception.
                            foreach (var venda in todasAsVendas)
                            {
                                string json = venda.PagamentosJson ?? "";
                                if (!string.IsNullOrWhiteSpace(json))
                                {
                                    try
                                    {
                                        using var doc = System.Text.Json.JsonDocument.Parse(json);
                                        foreach (var parcela in doc.RootElement.EnumerateArray())
                                        {
                                            if (parcela.TryGetProperty("forma_pag", out var fpProp) &&
                                                parcela.TryGetProperty("valor", out var vlProp))
                                            {
                                                // A JSON null "forma_pag" is grouped under "99"; a
                                                // non-string value throws and falls into the catch
                                                // above.
                                                string codigo = fpProp.GetString() ?? "99";
                                                decimal valor = vlProp.GetDecimal();

                                                // 1. Acumula Geral
                                                totalVendasGeral += valor;

                                                // 2. Se for 01, soma na variável específica (Gaveta)
                                                if (codigo == "01") totalVendasDinheiro += valor;

                                                // 3. Adiciona no dicionário para o relatório detalhado
                                                if (totaisPorForma.ContainsKey(codigo))
                                                    totaisPorForma[codigo] += valor;
                                                else
                                                    totaisPorForma[codigo] = valor;
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            // --- Cálculo de Totais ---

                            var todasSangrias = await _sangriaService.ObterSangriasDaSessaoAsync(sessaoAtual.Id);
                            // These are the withdrawals already stored for the session, which do
                            // not include the amount being entered now.
                            decimal totalSangriasAnteriores = todasSangrias.Sum(s => s.Valor);

                            // --- CÁLCULO (MODO GAVETA) ---
                            // NÃO subtrai a sangria atual para saber o Total Saído nesta sessão
                            decimal totalSangriaTotal = totalSangriasAnteriores + valorSangria;

                            // Esperado = Abertura + Vendas (Dinheiro) - Sangrias Anteriores
                            decimal saldoEsperado = (sessaoAtual.ValorAbertura + totalVendasDinheiro - totalSangriasAnteriores);

                            decimal saldoFinalCalculado = saldoEsperado - valorSangria;

                            // Calcula também a Visão Conferência (Geral)
                            decimal saldoEsperadoGeral = (sessaoAtual.ValorAbertura + totalVendasGeral - totalSangriasAnteriores);
                            decimal diferencaGeral = saldoEsperadoGeral - valorSangria;
                            // ---------------------------------------

                            var cupomService = new CupomFechamentoService();

                            // Imprime Resumo (Dependendo da Config)
                            if (tipoRelatorio == "Resumo" || tipoRelatorio == "Ambos")
                            {
                                NotificationService.ShowInfo("Imprimindo Resumo...", this);

                                // Se for Gaveta, mostramos apenas Dinheiro na coluna SISTEMA.
                                decimal valorVendasParaResumo = (modoCalculo == "Gaveta") ? totalVendasDinheiro : totalVendasGeral;
                                decimal valorSaldoParaResumo = (modoCalculo == "Gaveta") ? saldoEsperado : saldoEsperadoGeral;
                                decimal valorDiferenca = (modoCalculo == "Gaveta") ? saldoFinalCalculado : diferencaGeral;

                                await cupomService.ImprimirRelatorioAsync(
                                    sessaoAtual,
                                    valorVendasParaResumo,
                                    totalSangriaTotal,
                                    valorSaldoParaResumo,
                                    valorSangria,
                                    valorDiferenca,
                                    todasSangrias);
                            }

                            // Imprime Detalhado (Dependendo da Config)
                            if (tipoRelatorio == "Detalhado" || tipoRelatorio == "Ambos")
                            {
                                // When both reports are printed, a pause separates the two prints.
                                if (tipoRelatorio == "Ambos") await Task.Delay(1800); // Pausa entre impressões

                                NotificationService.ShowInfo("Imprimindo Auditoria Contábil...", this);
                                await cupomService.ImprimirRelatorioDetalhadoAsync(
                                    sessaoAtual,
                                    totalVendasGeral, // Passa o TOTAL REAL
                                    totaisPorForma,
                                    totalSangriasAnteriores,
                                    saldoEsperadoGeral, // Detalhado sempre mostra o total geral contábil
                                    valorSangria,
                                    diferencaGeral,
                                    todasSangrias);
                            }

                            // A short wait after printing before the session is saved and possibly
                            // closed.
                            await Task.Delay(500);
                        }
                    }
                }
                catch (Exception ex)
                {
                    NotificationService.ShowError("Erro ao imprimir relatório: " + ex.Message, this);
                }
            }

            // Runs whether or not the reports were printed or failed to print.
            await _fechamentoService.ExecutarOperacaoAsync(valorSangria, descricao, finalizarCaixa);

            if (finalizarCaixa)
            {
                // The shift stock cache is cleared only when the session is being closed, not for
                // a withdrawal alone.
                EstoqueTurnoCacheService.Instance.LimparTurno();
            }
            this.Close();

            if (finalizarCaixa)
            {
                NotificationService.ShowInfo("Caixa fechado com sucesso. O sistema será encerrado.", this);
                // Closing the session ends the whole application, not just this window.
                Application.Current.Shutdown();
            }
        }

        private void FecharButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        // --- INÍCIO DO CÓDIGO DO TEXTBOX NUMÉRICO ---

        private void ValorSangriaTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Permite números
            if (char.IsDigit(e.Text, 0))
            {
                e.Handled = false;
                return;
            }

            // Permite uma vírgula ou ponto (apenas se ainda não existir no texto)
            if (e.Text == "," || e.Text == ".")
            {
                // A second separator is blocked whether it is a comma or a dot, so "12,5." cannot
                // be typed.
                bool textExists = textBox.Text.Contains(',') || textBox.Text.Contains('.');
                e.Handled = textExists;
                return;
            }

            // Não permite outros caracteres
            e.Handled = true;
        }
        private void ValorSangriaTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Formata o valor para 2 casas decimais quando o usuário sai do campo
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // This parse uses the current culture, unlike the save path, which passes one
                // explicitly. Text that does not parse, such as an empty box, is reset to "0,00".
                if (decimal.TryParse(textBox.Text.Replace('.', ','), out decimal valor))
                {
                    // F2: sem separador de milhar, para o clique em Salvar ler de volta o mesmo valor.
                    textBox.Text = valor.ToString("F2");
                }
                else
                {
                    // Se o texto for inválido (ex: vazio), reseta para 0,00
                    textBox.Text = "0,00";
                }
            }
        }
        private void ValorSangriaTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Selecting everything on focus means the first keystroke replaces the formatted
                // value instead of appending to it.
                textBox.SelectAll();
            }
        }
    }
}
