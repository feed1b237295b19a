/*
 * Settings window for printing, scale and appearance options, backed by a key/value configuration
 * store. On first open it reads printer names, serial ports and a fixed set of configuration keys
 * into static caches, fills the controls from them, and on later opens refreshes only the port
 * list. Edits are written back through the database service, with the cache kept in step. A live
 * receipt preview is rebuilt as an in-memory XPS document whenever layout controls change.
 * Keyboard handling moves between the side tab menu and the selected tab's controls, and hardware
 * buttons test the drawer, read or auto-detect the scale, or send test receipts.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing; // Necessário para listar impressoras
using System.IO.Ports;         // Necessário para listar portas COM
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;   // Necessário para atalhos de teclado
using System.Windows.Media;
using PDV_Galdelia.Interfaces;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.Hardware;
using PDV_Galdelia.Services.Layouts;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views
{
    public partial class ConfiguracaoWindow : Window
    {
        // --- MEMÓRIA RÁPIDA (CACHE) ---
        private static Dictionary<string, string> _configCache = new Dictionary<string, string>();
        /// <summary>
        /// Static, so the values outlive this window: a later instance reuses printers and
        /// configuration values instead of querying again. Both lists stay null until the first
        /// full load finishes.
        /// </summary>
        private static List<string> _impressorasCache = null;
        private static List<string> _portasCOMCache = null;
        /// <summary>
        /// Set after the first full load; from then on InicializarCacheAsync refreshes only the
        /// port list, so printers installed later are not listed again while the process runs.
        /// </summary>
        private static bool _cacheCarregado = false;

        // --- VARIÁVEIS E CONSTRUTOR PADRÃO ---
        private readonly ItemVendaPagamento _itemVendaPagamento;
        private readonly IDialogService _dialogService;
        private readonly DatabaseService _dbService;
        private readonly ConfigBalancaService _configBalancaService;
        private readonly VendaService _vendaService;

        /// <summary>
        /// Services are passed in rather than created here; the database service is first used in
        /// Loaded, where it fills the cache.
        /// </summary>
        public ConfiguracaoWindow(
            ItemVendaPagamento itemVendaPagamento,
            IDialogService dialogService,
            DatabaseService dbService,
            ConfigBalancaService configBalancaService,
            VendaService vendaService)
        {
            InitializeComponent();

            // Starts invisible so the window is not seen at its default size with empty controls;
            // Loaded restores Opacity to 1 after sizing and filling everything.
            this.Opacity = 0;
            _itemVendaPagamento = itemVendaPagamento;
            _dialogService = dialogService;
            _dbService = dbService;
            _configBalancaService = configBalancaService;
            _vendaService = vendaService;
        }

        // --- LÓGICA DE CARREGAMENTO E CACHE ---
        private async void ConfiguracaoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // With an owner, the window takes 90% of its size and is centred over it. Example:
            // owner at Left 100 with ActualWidth 1000 gives Width 900 and Left 100 + (1000 - 900)
            // / 2 = 150.
            if (this.Owner != null)
            {
                this.Width = this.Owner.ActualWidth * 0.90;
                this.Height = this.Owner.ActualHeight * 0.90;
                this.Left = this.Owner.Left + (this.Owner.ActualWidth - this.Width) / 2;
                this.Top = this.Owner.Top + (this.Owner.ActualHeight - this.Height) / 2;
            }

            // The cache must be filled before the three loaders run, because they read values only
            // through ObterConfig and the cached lists.
            await InicializarCacheAsync();

            CarregarConfiguracoesImpressao();
            await CarregarConfiguracoesBalancaAsync();
            CarregarConfiguracoesAparencia();

            // Preview ao vivo quando trocar a impressora
            ImpressorasComboBox.SelectionChanged += (s, ev) => RenderizarPreviewDinamico();

            // First preview, drawn once the controls hold saved values; the subscription above
            // only covers later printer changes.
            RenderizarPreviewDinamico();

            // Forces layout before showing so the window appears already arranged, then gives
            // keyboard focus to the selected tab header.
            this.UpdateLayout();
            this.Opacity = 1;

            FocarMenuLateral();
        }

        /// <summary>
        /// Printer and port enumeration run on the thread pool so the UI thread stays free. On the
        /// first load both run at once and WhenAll waits for both, so reading Result below does not
        /// block. Configuration keys are then read one after another, each awaited.
        /// </summary>
        private async Task InicializarCacheAsync()
        {
            if (_cacheCarregado)
            {
                _portasCOMCache = await Task.Run(() => SerialPort.GetPortNames().ToList());
            }
            else
            {
                // Busca impressoras e portas COM simultaneamente
                var taskImpressoras = Task.Run(() => PrinterSettings.InstalledPrinters.Cast<string>().ToList());
                var taskPortas = Task.Run(() => SerialPort.GetPortNames().ToList());

                await Task.WhenAll(taskImpressoras, taskPortas);

                _impressorasCache = taskImpressoras.Result;
                _portasCOMCache = taskPortas.Result;

                // Only these keys are cached; ObterConfig returns null for any other key, and each
                // loader falls back to its own default on null. A key saved later through
                // SalvarConfigNoBancoECacheAsync is added to the cache even if it is not listed
                // here.
                var chavesConfig = new[] { "ImpressoraTermica", "ImpressoraCortarPapel", "ImpressoraAbrirGaveta",
                                           "PermitirVendaEstoqueZero", "MostrarControleEstoqueTurno", "MargemTopoImpressao",
                                           "LarguraPapelImpressao", "TipoPapelImpressora", "ImpressoraLinhasAvanco",
                                           "ModoTela", "LogoPath", "TipoEmissaoPadrao",
                                           "ImprimirRelatorioFechamento", "ModoCalculoCaixa", "TipoRelatorioFechamento", "LembrarLogin", "PularAberturaCaixa", "PularFechamentoCaixa",
                                           "MargemEsquerdaImpressao", "IdUsuarioLocal" };

                foreach (var chave in chavesConfig)
                {
                    // Whatever the database returns, null included, is stored as is, so a missing
                    // value later reads as null and the loader's default applies.
                    _configCache[chave] = await _dbService.LerConfigAsync(chave);
                }

                // Set only after every read completes; if one throws, the flag stays false and the
                // next window retries the full load.
                _cacheCarregado = true;
            }
        }

        /// <summary>
        /// Reads only the in-memory cache and never goes to the database; missing keys give null.
        /// </summary>
        private string ObterConfig(string chave)
        {
            return _configCache.TryGetValue(chave, out var val) ? val : null;
        }

        /// <summary>
        /// Database first, then cache: if the save throws, the cache keeps the old value and still
        /// matches what is stored.
        /// </summary>
        private async Task SalvarConfigNoBancoECacheAsync(string chave, string valor)
        {
            await _dbService.SalvarConfigAsync(chave, valor);
            _configCache[chave] = valor; // Sincroniza a memória
        }

        // --- TECLADO, ZOOM E NAVEGAÇÃO ---
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 1. Atalhos Globais
            if (e.Key == Key.Escape) { CancelarButton_Click(null, null); e.Handled = true; return; }
            // Escape and F12 call the button handlers directly with null sender and args; those
            // handlers do not read either.
            if (e.Key == Key.F12) { SalvarButton_Click(null, null); e.Handled = true; return; }

            // The cast gives null when focus is on something that is not a UIElement, and then
            // only the shortcuts above apply.
            var focused = Keyboard.FocusedElement as UIElement;

            // 2. Menu Lateral
            if (MenuAbas.IsKeyboardFocusWithin && focused is TabItem)
            {
                // On a tab header, Right, Enter or Space move into the tab's content; every other
                // key is left unhandled so the TabControl's own arrow navigation between tabs
                // still works.
                if (e.Key == Key.Right || e.Key == Key.Enter || e.Key == Key.Space)
                {
                    e.Handled = true; MoverFocoParaConteudo();
                }
                return;
            }

            // 3. Conteúdo das Abas
            if (focused != null)
            {
                // Keys inside an open dropdown's item go untouched to the native ComboBox
                // handling.
                if (focused is ComboBoxItem) return; // Dentro de ComboBox nativo, ignora

                // Fecha a lista se estiver aberta
                if (focused is ComboBox comboFocada && comboFocada.IsDropDownOpen)
                {
                    // With the dropdown open, Enter or Space only closes it; arrows return
                    // unhandled so the list moves between its items.
                    if (e.Key == Key.Enter || e.Key == Key.Space)
                    {
                        comboFocada.IsDropDownOpen = false; e.Handled = true; 
                    }
                    return;
                }
                // Navegação Horizontal e Vertical Universal
                if (e.Key == Key.Right || e.Key == Key.Left || e.Key == Key.Up || e.Key == Key.Down)
                {
                    // In a TextBox, Left and Right keep moving the caret; only Left at caret
                    // position 0 leaves for the side menu. Up and Down fall through to focus
                    // navigation below.
                    if (focused is TextBox tb && (e.Key == Key.Left || e.Key == Key.Right))
                    {
                        if (e.Key == Key.Left && tb.CaretIndex == 0) { FocarMenuLateral(); e.Handled = true; }
                        return;
                    }

                    e.Handled = true;
                    // Next is only a starting value; inside this block one of the four arrows
                    // always replaces it.
                    FocusNavigationDirection dir = FocusNavigationDirection.Next;
                    if (e.Key == Key.Right) dir = FocusNavigationDirection.Right;
                    else if (e.Key == Key.Left) dir = FocusNavigationDirection.Left;
                    else if (e.Key == Key.Down) dir = FocusNavigationDirection.Down;
                    else if (e.Key == Key.Up) dir = FocusNavigationDirection.Up;

                    var oldFocus = Keyboard.FocusedElement;
                    focused.MoveFocus(new TraversalRequest(dir));

                    // If moving left found no target, focus has not changed, so the control is at
                    // the left edge and focus goes back to the side menu.
                    if (e.Key == Key.Left && oldFocus == Keyboard.FocusedElement)
                    {
                        FocarMenuLateral();
                    }
                    return;
                }
                // Ações do Componente
                if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    // Space in a TextBox types a space; Enter there reaches the last check below.
                    if (focused is TextBox && e.Key == Key.Space) return;
                    if (focused is ComboBox combo) { combo.IsDropDownOpen = true; e.Handled = true; return; }
                    // Toggling here replaces the CheckBox's own Space handling, since marking the
                    // preview event handled stops it.
                    if (focused is CheckBox check) { check.IsChecked = !check.IsChecked; e.Handled = true; return; }
                    if (focused is RadioButton radio) { radio.IsChecked = true; e.Handled = true; return; }
                    if (focused is Button btn) { SimularCliqueBotao(btn); e.Handled = true; return; }
                    // Enter on any other control is swallowed; Space on it is passed on unhandled.
                    if (e.Key == Key.Enter) { e.Handled = true; return; }
                }
            }
        }

        /// <summary>
        /// Focuses the first usable control inside the selected tab's content, selecting all text
        /// when it is a TextBox so typing replaces the value. Nothing happens when the tab has no
        /// content or no focusable control.
        /// </summary>
        private void MoverFocoParaConteudo()
        {
            DependencyObject container = MenuAbas.SelectedContent as DependencyObject;
            if (container != null)
            {
                Control primeiro = FindFirstFocusableChild(container);
                if (primeiro != null)
                {
                    primeiro.Focus();
                    if (primeiro is TextBox tb) tb.SelectAll();
                }
            }
        }

        private void SimularCliqueBotao(Button btn)
        {
            // The automation Invoke pattern runs the button as a real press would, including its
            // Click handlers and command; raising ClickEvent is the fallback when no invoke
            // provider comes back.
            IInvokeProvider? invoker = new ButtonAutomationPeer(btn).GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            if (invoker != null) invoker.Invoke();
            else btn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        private void FocarMenuLateral()
        {
            // The header is fetched through the item container generator because SelectedItem may
            // be a data item rather than the TabItem; if no container is found nothing is focused.
            if (MenuAbas.Items.Count > 0)
                (MenuAbas.ItemContainerGenerator.ContainerFromItem(MenuAbas.SelectedItem) as TabItem)?.Focus();
        }

        /// <summary>
        /// Breadth-first walk of the visual tree, so a control nearer the top wins over one nested
        /// deeper, and sibling order decides among equals. ScrollViewer and TabItem are skipped
        /// even when focusable. Returns null when nothing qualifies.
        /// </summary>
        private Control FindFirstFocusableChild(DependencyObject parent)
        {
            if (parent == null) return null;
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(parent);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is Control c && c.Focusable && c.IsVisible && c.IsEnabled && !(c is ScrollViewer) && !(c is TabItem))
                    return c;

                // Children of a matching control are never visited, since the method has already
                // returned.
                int childCount = VisualTreeHelper.GetChildrenCount(current);
                for (int i = 0; i < childCount; i++) queue.Enqueue(VisualTreeHelper.GetChild(current, i));
            }
            return null;
        }
        // --- LÓGICA DE IMPRESSÃO ---
        private void CarregarConfiguracoesImpressao()
        {
            // Bound to the shared cache list; the saved printer is selected only if it is still
            // installed, otherwise the box stays empty.
            ImpressorasComboBox.ItemsSource = _impressorasCache;
            string impSalva = ObterConfig("ImpressoraTermica");

            if (!string.IsNullOrEmpty(impSalva) && _impressorasCache != null && _impressorasCache.Contains(impSalva))
                ImpressorasComboBox.SelectedItem = impSalva;

            // A failed parse leaves false, so a missing or unreadable value shows the box
            // unchecked; the same holds for the three boxes below.
            bool.TryParse(ObterConfig("ImpressoraCortarPapel"), out bool cortar);
            CortarPapelCheckBox.IsChecked = cortar;

            bool.TryParse(ObterConfig("ImpressoraAbrirGaveta"), out bool abrir);
            AbrirGavetaCheckBox.IsChecked = abrir;

            bool.TryParse(ObterConfig("PermitirVendaEstoqueZero"), out bool permitirEstoqueZero);
            PermitirVendaEstoqueZeroCheckBox.IsChecked = permitirEstoqueZero;

            bool.TryParse(ObterConfig("MostrarControleEstoqueTurno"), out bool mostrarControleEstoqueTurno);
            MostrarControleEstoqueTurnoCheckBox.IsChecked = mostrarControleEstoqueTurno;

            // Carrega os Sliders dos Testes de Alinhamento
            double.TryParse(ObterConfig("MargemTopoImpressao"), out double margemTopo);
            // An unset, zero or negative top margin falls back to 30.
            if (SliderMargemTopo != null) SliderMargemTopo.Value = margemTopo > 0 ? margemTopo : 30;

            // The left margin has no fallback: unset or unreadable becomes 0.
            double.TryParse(ObterConfig("MargemEsquerdaImpressao"), out double margemEsquerda);
            SliderMargemPreview.Value = margemEsquerda;

            // Width falls back to 345 for unset or non-positive values.
            double.TryParse(ObterConfig("LarguraPapelImpressao"), out double largura);
            SliderLarguraPapel.Value = largura > 0 ? largura : 345;

            // Matched against each item's Tag; if none matches, the selection is left as it was.
            string tipoPapel = ObterConfig("TipoPapelImpressora") ?? "Termica";
            foreach (ComboBoxItem item in TipoPapelComboBox.Items)
            {
                if (item.Tag?.ToString() == tipoPapel) { TipoPapelComboBox.SelectedItem = item; break; }
            }

            // Stored as raw text and shown as is, with 5 when unset.
            LinhasAvancoTextBox.Text = ObterConfig("ImpressoraLinhasAvanco") ?? "5";
        }

        private async Task SalvarConfiguracoesImpressaoAsync()
        {
            // With no printer selected the stored printer is left unchanged rather than cleared.
            if (ImpressorasComboBox.SelectedItem != null)
                await SalvarConfigNoBancoECacheAsync("ImpressoraTermica", ImpressorasComboBox.SelectedItem.ToString());

            // Booleans are stored as their ToString text, which bool.TryParse reads back on load.
            await SalvarConfigNoBancoECacheAsync("ImpressoraCortarPapel", CortarPapelCheckBox.IsChecked.GetValueOrDefault().ToString());
            await SalvarConfigNoBancoECacheAsync("ImpressoraAbrirGaveta", AbrirGavetaCheckBox.IsChecked.GetValueOrDefault().ToString());

            var tipoSelecionado = TipoPapelComboBox.SelectedItem as ComboBoxItem;
            if (tipoSelecionado != null)
                await SalvarConfigNoBancoECacheAsync("TipoPapelImpressora", tipoSelecionado.Tag?.ToString() ?? "Termica");

            await SalvarConfigNoBancoECacheAsync("ImpressoraLinhasAvanco", LinhasAvancoTextBox.Text);

            await SalvarConfigNoBancoECacheAsync("PermitirVendaEstoqueZero", PermitirVendaEstoqueZeroCheckBox.IsChecked.GetValueOrDefault().ToString());
            await SalvarConfigNoBancoECacheAsync("MostrarControleEstoqueTurno", MostrarControleEstoqueTurnoCheckBox.IsChecked.GetValueOrDefault().ToString());

            // Slider values are written with double.ToString and read back with double.TryParse,
            // both under the current culture.
            if (SliderLarguraPapel != null)
                await SalvarConfigNoBancoECacheAsync("LarguraPapelImpressao", SliderLarguraPapel.Value.ToString());

            if (SliderMargemPreview != null)
                await SalvarConfigNoBancoECacheAsync("MargemEsquerdaImpressao", SliderMargemPreview.Value.ToString());

            if (SliderMargemTopo != null)
                await SalvarConfigNoBancoECacheAsync("MargemTopoImpressao", SliderMargemTopo.Value.ToString());
        }

        private async void TestarImpressoraButton_Click(object sender, RoutedEventArgs e)
        {
            // Saves print settings first so the stored values match the screen before the test;
            // the button is disabled during the test and restored in finally even on error.
            await SalvarConfiguracoesImpressaoAsync();
            TestarImpressoraButton.IsEnabled = false;
            TestarImpressoraButton.Content = "Testando...";

            try
            {
                // A false result carries a message that is shown; thrown exceptions are shown by
                // the catch.
                var (sucesso, mensagem) = await ImpressaoService.AbrirGavetaAsync();
                if (!sucesso) NotificationService.ShowError($"Falha: {mensagem}", this);
                else NotificationService.ShowSuccess("Sucesso!", this);
            }
            catch (Exception ex) { NotificationService.ShowError($"Erro: {ex.Message}", this); }
            finally { TestarImpressoraButton.IsEnabled = true; TestarImpressoraButton.Content = "Testar Gaveta"; }
        }

        // --- CONFIGURAÇÕES DE BALANÇA ---
        private async Task CarregarConfiguracoesBalancaAsync()
        {
            // The saved port is selected only if it is among the ports found this time.
            BalancaPortaComboBox.ItemsSource = _portasCOMCache;
            var config = await _configBalancaService.LerConfiguracaoAsync();

            if (_portasCOMCache != null && _portasCOMCache.Contains(config.PortaCOM))
                BalancaPortaComboBox.SelectedItem = config.PortaCOM;

            // Seleciona os itens correspondentes com LINQ, ou o primeiro da lista
            BalancaBaudRateComboBox.SelectedItem = BalancaBaudRateComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(c => c.Content?.ToString() == config.BaudRate.ToString()) ?? BalancaBaudRateComboBox.Items[0];
            // Baud rate and protocol are matched by the item's Content text; with no match the
            // first item is chosen, so these two boxes always end with a selection when they have
            // items.
            BalancaProtocoloComboBox.SelectedItem = BalancaProtocoloComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(c => c.Content?.ToString() == config.Protocolo) ?? BalancaProtocoloComboBox.Items[0];
        }

        private async Task SalvarConfiguracoesBalancaAsync()
        {
            // An unselected port is saved as COM1 and an unselected protocol as "Toledo (P05)";
            // baud rate is assigned only when the selected text parses as an integer, otherwise
            // ConfigBalanca's own value stays.
            var config = new ConfigBalanca
            {
                PortaCOM = BalancaPortaComboBox.SelectedItem?.ToString() ?? "COM1",
                Protocolo = (BalancaProtocoloComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Toledo (P05)"
            };

            var baudRateItem = BalancaBaudRateComboBox.SelectedItem as ComboBoxItem;
            if (int.TryParse(baudRateItem?.Content?.ToString(), out int baud)) config.BaudRate = baud;

            await _configBalancaService.SalvarConfiguracaoAsync(config);
        }

        private async void TestarBalancaButton_Click(object sender, RoutedEventArgs e)
        {
            // The wait cursor is reset on every exit: the empty-port return and the finally block.
            this.Cursor = Cursors.Wait;

            // Unlike saving, a missing port becomes an empty string here so the check below can
            // reject it.
            var config = new ConfigBalanca
            {
                PortaCOM = BalancaPortaComboBox.SelectedItem?.ToString() ?? "",
                Protocolo = (BalancaProtocoloComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Toledo (P05)"
            };

            var baudRateItem = BalancaBaudRateComboBox.SelectedItem as ComboBoxItem;
            if (int.TryParse(baudRateItem?.Content?.ToString(), out int baud)) config.BaudRate = baud;

            if (string.IsNullOrEmpty(config.PortaCOM))
            {
                NotificationService.ShowWarning("Selecione uma porta.", this);
                this.Cursor = Cursors.Arrow;
                return;
            }

            try
            {
                // Reads once with the on-screen settings, not the saved ones, and shows the weight
                // with three decimals.
                var leitor = new LeitorBalancaService();
                decimal peso = await leitor.LerPesoAsync(config);
                NotificationService.ShowSuccess($"Peso: {peso:F3} kg", this);
            }
            catch (Exception ex)
            {
                NotificationService.ShowError($"Erro: {ex.Message}", this);
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
        }

        // --- AUTO-DETECTAR BALANÇA ---
        private async void AutoDetectarBalancaButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole scan; RestaurarBotaoAutoDetectar undoes this
            // on the no-port path and after the scan.
            this.Cursor = Cursors.Wait;
            AutoDetectarBalancaButton.IsEnabled = false;
            AutoDetectarBalancaButton.Content = "Varrendo Hardware...";

            // Ports are listed again rather than taken from the cache, so a cable plugged in after
            // the window opened is included.
            var portas = SerialPort.GetPortNames();
            if (portas.Length == 0)
            {
                NotificationService.ShowWarning("Nenhuma porta serial detectada no Windows.\nVerifique se o cabo USB/Serial está conectado.", this);
                RestaurarBotaoAutoDetectar();
                return;
            }

            // Velocidades mais comuns primeiro
            var baudRates = new List<int> { 9600, 4800, 2400 };
            
            // Protocolos disponíveis na lista da tela
            var protocolos = BalancaProtocoloComboBox.Items.Cast<ComboBoxItem>().Select(c => c.Content?.ToString() ?? "").Where(s => !string.IsNullOrEmpty(s)).ToList();

            // Combinações físicas do cabo
            var configuracoesFisicas = new List<(Parity parity, int dataBits)>
            {
                (Parity.None, 8),  // Toledo U8 (Comum) / Filizola CS3 (Ph)
                (Parity.Even, 7),  // Toledo/Filizola antigas (Paridade Par)
                (Parity.Odd, 7)    // Paridade Ímpar
            };

            // Scan order is port, then baud rate 9600, 4800, 2400, then parity and data bits, then
            // each protocol in the combo box. With 2 ports and 4 protocols that is at most 2 × 3 ×
            // 3 × 4 = 72 attempts. The first reading above zero wins, and the break checks unwind
            // every loop.
            ConfigBalanca configEncontrada = null;
            var leitor = new LeitorBalancaService();

            foreach (var porta in portas)
            {
                foreach (var baud in baudRates)
                {
                    foreach (var configFisica in configuracoesFisicas)
                    {
                        // Atualiza a interface para mostrar o que está acontecendo
                        AutoDetectarBalancaButton.Content = $"{porta} | {baud} | {configFisica.parity}";
                        // The short delay yields to the dispatcher so the button text naming the
                        // current combination repaints between attempts.
                        await Task.Delay(10); // 10ms para a tela respirar
                                              // Testa todos os protocolos nessa configuração física (Paridade/Velocidade)
                        foreach (var prot in protocolos)
                        {
                            try
                            {
                                // Any exception from one attempt is swallowed so the scan moves
                                // on; a zero or negative weight also counts as no match.
                                decimal pesoLido = await leitor.TestarConexaoAvancadaAsync(porta, baud, configFisica.parity,
                                                                                        configFisica.dataBits, prot);

                                if (pesoLido > 0)
                                {
                                    configEncontrada = new ConfigBalanca
                                    {
                                        PortaCOM = porta,
                                        BaudRate = baud,
                                        Protocolo = prot,
                                        TimeoutMs = 500
                                    };
                                    break;
                                }
                            }
                            catch
                            {
                                // Ignora erros de abertura de porta ou timeout para avançar na varredura
                            }
                        }
                        if (configEncontrada != null) break;
                    }
                    if (configEncontrada != null) break;
                }
                if (configEncontrada != null) break;
            }

            RestaurarBotaoAutoDetectar();

            // Only port, baud rate and protocol are applied to the controls; nothing is stored
            // until Salvar is pressed.
            if (configEncontrada != null)
            {
                // Aplica na tela de configurações
                BalancaPortaComboBox.SelectedItem = configEncontrada.PortaCOM;

                // Every item is compared without stopping, so the last matching item is the one
                // left selected.
                foreach (ComboBoxItem item in BalancaBaudRateComboBox.Items)
                {
                    if (item.Content.ToString() == configEncontrada.BaudRate.ToString()) 
                        BalancaBaudRateComboBox.SelectedItem = item;
                }

                foreach (ComboBoxItem item in BalancaProtocoloComboBox.Items)
                {
                    if (item.Content.ToString() == configEncontrada.Protocolo) 
                        BalancaProtocoloComboBox.SelectedItem = item;
                }

                SystemSounds.Asterisk.Play();
                NotificationService.ShowSuccess($"Balança Detectada com Sucesso!\n\n" +
                    $"Configuração: {configEncontrada.PortaCOM} ({configEncontrada.BaudRate} bps)", this);
            }
            else
            {
                NotificationService.ShowError("Não foi possível identificar a balança automaticamente.\n\n" +
                    "Tente:\n1. Usar um cabo 'Null Modem' (Crossover).\n2. Verificar se a balança está ligada.", this);
            }
        }

        private void RestaurarBotaoAutoDetectar()
        {
            this.Cursor = Cursors.Arrow;
            AutoDetectarBalancaButton.IsEnabled = true;
            AutoDetectarBalancaButton.Content = "Auto-Detectar";
        }

        /// <summary>
        /// Fills appearance and cash options from the cache only, with defaults full screen,
        /// "Perguntar" emission, "Gaveta" calculation and "Resumo" report.
        /// </summary>
        private void CarregarConfiguracoesAparencia()
        {
            // Carrega tudo de uma vez sem ir ao banco
            string modoTela = ObterConfig("ModoTela") ?? "Cheia";
            // Any stored value other than "Janela" selects full screen.
            if (modoTela == "Janela") ModoJanelaRadioButton.IsChecked = true;
            else ModoTelaCheiaRadioButton.IsChecked = true;

            // The placeholder text also marks "no logo"; the save method checks for it.
            CaminhoLogoTextBox.Text = ObterConfig("LogoPath") ?? "Nenhuma imagem selecionada";

            string tipoEmissao = ObterConfig("TipoEmissaoPadrao") ?? "Perguntar";
            foreach (ComboBoxItem item in TipoEmissaoComboBox.Items)
            {
                if (item.Tag.ToString() == tipoEmissao) { TipoEmissaoComboBox.SelectedItem = item; break; }
            }

            bool.TryParse(ObterConfig("ImprimirRelatorioFechamento"), out bool imprimirRelatorio);
            ImprimirRelatorioFechamentoCheckBox.IsChecked = imprimirRelatorio;

            string modoCalculo = ObterConfig("ModoCalculoCaixa") ?? "Gaveta";
            foreach (ComboBoxItem item in ModoCalculoCaixaComboBox.Items)
            {
                if (item.Tag?.ToString() == modoCalculo) { ModoCalculoCaixaComboBox.SelectedItem = item; break; }
            }

            string tipoRelatorio = ObterConfig("TipoRelatorioFechamento") ?? "Resumo";
            foreach (ComboBoxItem item in TipoRelatorioFechamentoComboBox.Items)
            {
                if (item.Tag?.ToString() == tipoRelatorio) { TipoRelatorioFechamentoComboBox.SelectedItem = item; break; }
            }

            // Two stored flags collapse into one combo choice: PularAberturaCaixa true gives
            // "Pular" whatever LembrarLogin holds; otherwise LembrarLogin true gives "Lembrar";
            // both false give "Normal".
            bool.TryParse(ObterConfig("LembrarLogin"), out bool lembrarLogin);
            bool.TryParse(ObterConfig("PularAberturaCaixa"), out bool pularCaixa);

            string modoAbertura = "Normal";
            if (pularCaixa) modoAbertura = "Pular";
            else if (lembrarLogin) modoAbertura = "Lembrar";

            foreach (ComboBoxItem item in ModoAberturaComboBox.Items)
            {
                if (item.Tag?.ToString() == modoAbertura) { ModoAberturaComboBox.SelectedItem = item; break; }
            }

            bool.TryParse(ObterConfig("PularFechamentoCaixa"), out bool pularFechamento);
            PularFechamentoCaixaCheckBox.IsChecked = pularFechamento;
        }

        private async Task SalvarConfiguracoesAparenciaAsync()
        {
            // Only full screen is tested, so an unchecked full-screen button saves "Janela".
            await SalvarConfigNoBancoECacheAsync("ModoTela", ModoTelaCheiaRadioButton.IsChecked == true ? "Cheia" : "Janela");

            // The placeholder is never written as a path, so leaving it keeps the previously
            // stored LogoPath.
            if (CaminhoLogoTextBox.Text != "Nenhuma imagem selecionada")
                await SalvarConfigNoBancoECacheAsync("LogoPath", CaminhoLogoTextBox.Text);

            if (TipoEmissaoComboBox.SelectedItem is ComboBoxItem tipoEmissaoItem)
                await SalvarConfigNoBancoECacheAsync("TipoEmissaoPadrao", tipoEmissaoItem.Tag.ToString());

            await SalvarConfigNoBancoECacheAsync("ImprimirRelatorioFechamento", ImprimirRelatorioFechamentoCheckBox.IsChecked.GetValueOrDefault().ToString());

            if (ModoCalculoCaixaComboBox.SelectedItem is ComboBoxItem calculoItem)
                await SalvarConfigNoBancoECacheAsync("ModoCalculoCaixa", calculoItem.Tag?.ToString() ?? "Gaveta");

            if (TipoRelatorioFechamentoComboBox.SelectedItem is ComboBoxItem relatorioItem)
                await SalvarConfigNoBancoECacheAsync("TipoRelatorioFechamento", relatorioItem.Tag?.ToString() ?? "Resumo");

            if (ModoAberturaComboBox.SelectedItem is ComboBoxItem aberturaItem)
            {
                string modo = aberturaItem.Tag?.ToString() ?? "Normal";
                // Reverse of the load mapping: "Pular" stores both flags true, "Lembrar" only
                // LembrarLogin true, anything else both false. Example: saving "Pular" and
                // reopening shows "Pular" again because PularAberturaCaixa is checked first.
                bool lembrarLogin = modo == "Lembrar" || modo == "Pular";
                bool pularCaixa = modo == "Pular";

                await SalvarConfigNoBancoECacheAsync("LembrarLogin", lembrarLogin.ToString());
                await SalvarConfigNoBancoECacheAsync("PularAberturaCaixa", pularCaixa.ToString());
            }

            await SalvarConfigNoBancoECacheAsync("PularFechamentoCaixa", PularFechamentoCaixaCheckBox.IsChecked.GetValueOrDefault().ToString());
        }

        /// <summary>
        /// Two overloads let one handler name serve plain routed events and the slider's double
        /// ValueChanged signature.
        /// </summary>
        private void AtualizarPreview_Event(object sender, RoutedEventArgs e) => RenderizarPreviewDinamico();

        // Especializando o método de eventos de mudança de valor do Slider
        private void AtualizarPreview_Event(object sender, RoutedPropertyChangedEventArgs<double> e) => RenderizarPreviewDinamico();

        /// <summary>
        /// async void with its own catch, since nothing awaits these calls from event handlers.
        /// </summary>
        private async void RenderizarPreviewDinamico()
        {
            // Calls that arrive before the window is loaded, or when the viewer is absent, do
            // nothing.
            if (!this.IsLoaded || PreviewInterno == null) return;

            try
            {
                // Sample sale built on every call only to feed the layout: items 1 × 50 and 2 × 50
                // totalling 150, with one payment of 150.
                Venda dadosTeste = new Venda { Id = 123456, DataVenda = DateTime.Now, ValorTotal = 150.00m };
                var itensTeste = new List<ItemVenda>
                {
                    new ItemVenda { Produto = new Produto { Id = "101" }, Descricao = "PRODUTO TESTE 1", Quantidade = 1, ValorUnitario = 50.00m },
                    new ItemVenda { Produto = new Produto { Id = "102" }, Descricao = "PRODUTO TESTE 2", Quantidade = 2, ValorUnitario = 50.00m }
                };
                var pagamentosTeste = new List<ItemVendaPagamento> { new ItemVendaPagamento { FormaPagamento = "01", Valor = 150.00m } };

                // Only the Tag "F" selects the fiscal layout; any other tag or no selection uses
                // the gerencial one.
                string formatoEmissao = (TipoEmissaoComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "F" ? "F" : "G";
                string textoDoLayout;

                if (formatoEmissao == "G")
                    textoDoLayout = await new CupomGerencialService().GerarCupomAsync(dadosTeste, itensTeste, pagamentosTeste);
                else
                    textoDoLayout = await new CupomFiscalService().GerarCupomAsync(dadosTeste, itensTeste, pagamentosTeste, true);

                // The fallbacks here match the load defaults: left margin 0, top 30, width 345.
                double margemEsq = SliderMargemPreview?.Value ?? 0;
                double margemTopo = SliderMargemTopo?.Value ?? 30;
                double larguraMm = SliderLarguraPapel?.Value ?? 345;
                bool ehA4 = (TipoPapelComboBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "A4";

                var flowDoc = ImpressaoService.ConverterTextoParaFlowDocument(textoDoLayout, margemEsq, margemTopo, larguraMm, ehA4, modoPreview: true);

                // A4 uses 793 × 1122, the A4 sheet in WPF units of 96 per inch; a roll uses width
                // plus left margin plus 50, with a fixed height of 800. Example: width 345 and
                // margin 10 give a 405-wide page.
                double pageWidth = ehA4 ? 793 : (larguraMm + margemEsq + 50);
                double pageHeight = ehA4 ? 1122 : 800;

                // Column width equals the paper width with no gap, so the text flows as a single
                // column.
                flowDoc.PageWidth = pageWidth;
                flowDoc.PageHeight = pageHeight;
                flowDoc.ColumnWidth = larguraMm;
                flowDoc.ColumnGap = 0;

                // Memory Stream em vez de HD no WPF
                var ms = new System.IO.MemoryStream();
                // The XPS package lives in a memory stream and is registered in PackageStore under
                // a fixed pack URI so XpsDocument can resolve it; the previous registration under
                // that URI is removed first, since AddPackage refuses a URI already in use.
                var package = System.IO.Packaging.Package.Open(ms, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
                var packUri = new Uri("pack://PreviewEmMemoria.xps");

                if (System.IO.Packaging.PackageStore.GetPackage(packUri) != null)
                    System.IO.Packaging.PackageStore.RemovePackage(packUri);

                System.IO.Packaging.PackageStore.AddPackage(packUri, package);

                using (var xpsDoc = new System.Windows.Xps.Packaging.XpsDocument(package, System.IO.Packaging.CompressionOption.SuperFast, packUri.AbsoluteUri))
                {
                    var writer = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(xpsDoc);

                    // Paginates the FlowDocument into fixed pages written into the package.
                    writer.Write(((System.Windows.Documents.IDocumentPaginatorSource)flowDoc).DocumentPaginator);

                    PreviewInterno.Document = xpsDoc.GetFixedDocumentSequence();
                }

                // Zoom is reapplied after each new document so the slider's value holds across
                // rebuilds.
                if (SliderZoomPreview != null) PreviewInterno.Zoom = SliderZoomPreview.Value;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao gerar o preview: {ex.Message}", "Ops!", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // --- CALLBACKS DE BOTÕES ---
        private void SelecionarLogoButton_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty result keeps the current path.
            string caminhoNovaLogo = _dialogService.SelecionarImagem();
            if (!string.IsNullOrEmpty(caminhoNovaLogo)) CaminhoLogoTextBox.Text = caminhoNovaLogo;
        }

        private async void SalvarButton_Click(object sender, RoutedEventArgs e)
        {
            // The three sections are saved in order, each awaited, and the refresh and close below
            // run only after all complete.
            await SalvarConfiguracoesImpressaoAsync();
            await SalvarConfiguracoesBalancaAsync();
            await SalvarConfiguracoesAparenciaAsync();

            // ATUALIZA O CACHE NA HORA E RECARREGA A TELA PRINCIPAL SEM DELAY
            ConsultaProdutosWindow.LimparCacheConfiguracoes();
            // The ConsultaProdutosWindow cache is cleared first; then, when the owner is the main
            // window, it reloads visual settings before the success message and close.
            if (this.Owner is MainWindow main)
            {
                await main.RecarregarConfiguracoesVisuaisAsync();
            }

            NotificationService.ShowSuccess("Salvo!", this);
            this.Close();
        }

        private void CancelarButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult false tells the caller nothing was confirmed; nothing is saved, and the
            // static cache keeps its last saved values.
            this.DialogResult = false;
            this.Close();
        }

        private async void GerenciarVendasPendentesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null or empty list means nothing to manage, so no window opens.
                var pendentes = await _vendaService.GetVendasPendentesAsync();
                if (pendentes == null || pendentes.Count == 0)
                {
                    NotificationService.ShowInfo("Não há nenhuma venda pendente.", this);
                    return;
                }

                // Falls back to "0" when no local user id is cached.
                string? idUsuarioLogadoStr = ObterConfig("IdUsuarioLocal");
                VendasPendentesWindow janelaPendentes = new VendasPendentesWindow(idUsuarioLogadoStr ?? "0", _vendaService);

                janelaPendentes.Owner = this;
                // This window is hidden by opacity while the modal child is open and shown again
                // after it closes; the catch also restores opacity if an error occurs before that.
                this.Opacity = 0;
                janelaPendentes.ShowDialog();
                this.Opacity = 1;

                if (janelaPendentes.SolicitouRefazer && janelaPendentes.VendaParaRefazer != null)
                {
                    if (this.Owner is MainWindow main)
                    {
                        // Closes this window with DialogResult true before the main window reloads
                        // the chosen sale; when the owner is not the main window nothing further
                        // happens.
                        this.DialogResult = true;
                        this.Close();
                        await main.RecarregarVendaParaEdicaoAsync(janelaPendentes.VendaParaRefazer);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Opacity = 1;
                NotificationService.ShowError("Erro: " + ex.Message, this);
            }
        }

        /// <summary>
        /// The letters match the preview's tags: "G" gerencial, "F" fiscal.
        /// </summary>
        private async void BtnTestarGerencial_Click(object sender, RoutedEventArgs e) => await ExecutarTesteImpressao("G");
        private async void BtnTestarFiscal_Click(object sender, RoutedEventArgs e) => await ExecutarTesteImpressao("F");

        private async Task ExecutarTesteImpressao(string tipo)
        {
            try
            {
                // Saves print settings first so the stored values match the screen before the test
                // job is routed.
                await SalvarConfiguracoesImpressaoAsync();
                // Fixed sample data: one item at 12.00 paid with 12.00; ValorTotal 50 and discount
                // 5 are set directly and not derived from the item.
                Venda vendaTeste = new Venda { Id = 999999, DataVenda = DateTime.Now, ValorTotal = 50.00m, ValorTotalDesconto = 5.00m, CpfNota = "123.456.789-00" };
                var itensTeste = new List<ItemVenda>
                {
                    new ItemVenda { Produto = new Produto { Id = "101", Descricao = "COCA COLA 2L" }, Descricao = "COCA COLA 2L", Quantidade = 1, ValorUnitario = 12.00m }
                };
                var pagamentosTeste = new List<ItemVendaPagamento> { new ItemVendaPagamento { FormaPagamento = "01", Valor = 12.00m } };

                // The router returns once the job is queued: success means queued, not printed.
                // A failure comes back in its result and is shown by the catch below.
                var (sucesso, erro) = await ImpressaoService.RoteadorDeImpressaoAsync(vendaTeste, itensTeste, pagamentosTeste, tipo);
                if (!sucesso) throw new InvalidOperationException(erro);
                NotificationService.ShowSuccess("Comando enviado para o motor de impressão em background!", this);
            }
            catch (Exception ex)
            {
                // Both thrown errors and the converted false result end up in this one message
                // box.
                MessageBox.Show("Erro ao testar hardware de impressão: " + ex.Message, "Erro Físico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
