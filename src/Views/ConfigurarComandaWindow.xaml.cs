using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PDV_Galdelia.Services.ComandaLan;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Configurar Comanda — o que o garçom encontra no tablet.
    ///
    /// Duas abas:
    ///   • Cardápio — Cardápios → Sessões → Produtos (CardapioPainel)
    ///   • Mesas    — cadastro das mesas (MesasPainel)
    ///
    /// O ponto de status diz o que os tablets recebem.
    /// </summary>
    public partial class ConfigurarComandaWindow : Window
    {
        private readonly ComandaLanCardapioService _cardapio;
        private readonly SetorService _setores;
        private readonly ComandaLanMesaCadastroService _mesas;

        /// <summary>
        /// true quando a janela deve abrir na aba de Mesas; false abre no Cardápio.
        /// </summary>
        private readonly bool _abrirEmMesas;

        public ConfigurarComandaWindow(
            ComandaLanCardapioService cardapio,
            SetorService setores,
            ComandaLanMesaCadastroService mesas,
            bool abrirEmMesas = false)
        {
            InitializeComponent();

            _cardapio = cardapio ?? throw new ArgumentNullException(nameof(cardapio));
            _setores = setores ?? throw new ArgumentNullException(nameof(setores));
            _mesas = mesas ?? throw new ArgumentNullException(nameof(mesas));
            _abrirEmMesas = abrirEmMesas;

            // Não maior que a área de trabalho: a janela sairia da área útil.
            double alturaMaxima = SystemParameters.WorkArea.Height - 10;
            if (Height > alturaMaxima)
                Height = Math.Max(MinHeight, alturaMaxima);

            double larguraMaxima = SystemParameters.WorkArea.Width - 10;
            if (Width > larguraMaxima)
                Width = Math.Max(MinWidth, larguraMaxima);
        }

        /// <summary>
        /// async void because it is an event handler; exceptions from the panel loads are caught
        /// below, so the status line is still drawn even when loading fails.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Ligado antes de iniciar os painéis, para que nenhuma alteração deles se perca.
            PnlCardapio.Alterou += OnAlterou;
            PnlMesas.Alterou += OnAlterou;

            PnlCardapio.Iniciar(_cardapio, _setores);
            PnlMesas.Iniciar(_mesas);

            if (_abrirEmMesas)
                MostrarAba(mesas: true);

            try
            {
                // Both panels load at the same time; if either one throws, the failure is logged
                // once and the window stays open with whatever did load.
                await Task.WhenAll(PnlCardapio.CarregarAsync(), PnlMesas.CarregarAsync());
            }
            catch (Exception ex)
            {
                LogService.Registrar("ComandaLAN/Cardapio", $"Falha ao abrir Configurar Comanda: {ex}");
            }

            // Runs after loading, whether it succeeded or not, so the dot and text never stay
            // blank.
            await AtualizarStatusAsync();
        }

        /// <summary>
        /// Every change in either panel re-reads the service, so the status shows what the tablets
        /// receive, not what the panel holds in memory.
        /// </summary>
        private async void OnAlterou() => await AtualizarStatusAsync();

        // ─────────────────────────────────────────────────────────────────
        // Status do que os tablets recebem
        // ─────────────────────────────────────────────────────────────────

        private async Task AtualizarStatusAsync()
        {
            try
            {
                ComandaLanCardapioResponse arvore = await _cardapio.ObterCardapioAsync();
                ComandaLanMesasResponse mesas = await _mesas.ListarRosterAsync();

                // Only active menus and, within them, only active sections count; an inactive menu
                // hides all its sections even when they are active. A null menu list counts as
                // zero.
                var sessoes = (arvore.Cardapios ?? new List<ComandaLanCardapio>())
                    .Where(c => c.Ativo)
                    .SelectMany(c => c.Sessoes)
                    .Where(s => s.Ativo)
                    .ToList();

                // Products are counted per active section. A product listed in two sections counts
                // twice, e.g. 3 + 2 items gives "5 produtos".
                int produtos = sessoes.Sum(s => s.Itens.Count);
                int mesasAtivas = mesas.Mesas.Count(m => m.Ativa);

                string textoProdutos = produtos == 1 ? "1 produto" : $"{produtos:N0} produtos";
                string textoSessoes = sessoes.Count == 1 ? "1 sessão" : $"{sessoes.Count} sessões";
                string textoMesas = mesasAtivas == 1 ? "1 mesa" : $"{mesasAtivas} mesas";

                // Verde: o tablet consegue pedir. Âmbar: falta alguma coisa começar — e a frase diz o quê.
                bool pronto = produtos > 0 && mesasAtivas > 0;
                // Green needs both products and tables. Amber means only one is present. The
                // tertiary colour means neither. All three keys must exist as resources, or
                // FindResource throws into the catch below.
                PontoStatus.Background = (Brush)FindResource(pronto ? "PdvSucessoBrush"
                    : (produtos > 0 || mesasAtivas > 0 ? "PdvAvisoBrush" : "PdvTextoTerciarioBrush"));
                // The order of the checks matters: the "nothing" case must be tested before the
                // two single-missing cases, otherwise it would read as "no products" only.
                TxtStatus.Text = (produtos == 0 && mesasAtivas == 0)
                    ? "Os tablets ainda não recebem nada: monte o cardápio e cadastre as mesas"
                    : produtos == 0
                        ? $"Os tablets recebem {textoMesas}, mas ainda nenhum produto"
                        : mesasAtivas == 0
                            ? $"Os tablets recebem {textoProdutos} em {textoSessoes}, mas ainda nenhuma mesa"
                            : $"Os tablets recebem: {textoProdutos} em {textoSessoes} · {textoMesas}";
            }
            catch (Exception ex)
            {
                // O painel segue funcional mesmo sem conseguir ler o roster.
                LogService.Registrar("ComandaLAN/Cardapio", $"Falha ao ler a situação de publicação: {ex.Message}");
                // A failed read shows amber with its own message, so it is never mistaken for the
                // green "ready" state.
                PontoStatus.Background = (Brush)FindResource("PdvAvisoBrush");
                TxtStatus.Text = "Não foi possível ler o que os tablets recebem";
            }
        }

        // ─────────────────────────────────────────────────────────────────
        // Abas
        // ─────────────────────────────────────────────────────────────────

        private void AbaCardapio_Click(object sender, RoutedEventArgs e) => MostrarAba(mesas: false);
        private void AbaMesas_Click(object sender, RoutedEventArgs e) => MostrarAba(mesas: true);

        /// <summary>
        /// Sets the radio buttons too, so opening straight on Mesas from code keeps the tab
        /// highlight in step with the visible panel.
        /// </summary>
        private void MostrarAba(bool mesas)
        {
            AbaMesas.IsChecked = mesas;
            AbaCardapio.IsChecked = !mesas;
            PnlMesas.Visibility = mesas ? Visibility.Visible : Visibility.Collapsed;
            PnlCardapio.Visibility = mesas ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Based on visibility, so it must stay in step with MostrarAba; exactly one panel is
        /// visible at any time.
        /// </summary>
        private IPainelComanda PainelAtivo => PnlMesas.Visibility == Visibility.Visible
            ? PnlMesas
            : PnlCardapio;

        // ─────────────────────────────────────────────────────────────────
        // Fechar com Esc — o Esc de dentro de um painel tem prioridade sobre o de
        // fechar a janela.
        // ─────────────────────────────────────────────────────────────────

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // A panel that uses Esc (for example to close its own editor) returns true, and
                // the window stays open. Esc is marked handled in both cases.
                if (!PainelAtivo.ConsumirEsc())
                    Close();
                e.Handled = true;
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Arrastar nunca por cima de um campo, de um item da lista, de uma aba ou de um botão.
            bool arrastavel = e.ButtonState == MouseButtonState.Pressed
                              && e.OriginalSource is not (System.Windows.Controls.TextBox
                                                       or System.Windows.Controls.Primitives.ToggleButton
                                                       or System.Windows.Controls.ListBoxItem
                                                       or System.Windows.Controls.DataGridCell);
            // The event bubbles up from the children, so without the type check, pressing inside a
            // field or tab would start a drag and swallow the click.
            if (arrastavel)
                DragMove();
        }
    }
}
