/*
 * A WPF panel where the owner builds the menus the tablets show: each menu (CardapioExibicao)
 * holds sessions (SessaoExibicao), and each session holds products taken from the ERP catalog.
 * Iniciar must receive the two services before CarregarAsync runs; CarregarAsync loads the sector
 * options and then RecarregarAsync, which rebuilds the menu combo, the session list, the product
 * grid and the step guide. After that, each button or menu action runs inside ComTratamentoAsync,
 * calls one service method, reports through Mostrar, raises Alterou on success and calls
 * RecarregarAsync with the current menu and session ids so the same place stays selected. The
 * handlers share the selected ids, the loaded rows and the _carregando flag, which mutes selection
 * and search events while a reload rewrites the controls.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PDV_Galdelia.Services.ComandaLan;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views;

public partial class CardapioPainel : UserControl, IPainelComanda
{
    /// <summary>
    /// Both services stay null until Iniciar runs, and the methods below dereference them with the
    /// null-forgiving operator, so any action taken before Iniciar throws.
    /// </summary>
    private ComandaLanCardapioService? _cardapio;
    private SetorService? _setores;
    /// <summary>
    /// Starts true, so search typing between Iniciar and the first load does not filter. The first
    /// RecarregarAsync finally block is what clears it.
    /// </summary>
    private bool _carregando = true;

    /// Revisão do cardápio mudou (qualquer criação, exclusão ou movimento).
    public event Action? Alterou;

    // Cardápio e sessão atualmente abertos na tela
    private int _cardapioId;
    /// <summary>
    /// Mirrors the combo selection. _cardapioId is 0 when no menu exists, and AplicarEstado,
    /// CriarSessaoRapidaAsync and BtnNovaSessao_Click all test for that 0.
    /// </summary>
    private CardapioExibicao? _cardapioAtual;
    private List<SessaoExibicao> _sessoes = [];
    private SessaoExibicao? _sessaoAtual;
    private List<ProdutoCardapioLinha> _linhas = [];
    /// <summary>
    /// When the search box is empty this is the same list instance as _linhas, otherwise a filtered
    /// copy. The grid is bound to it, and MoverItemAsync searches it to reselect the moved row.
    /// </summary>
    private List<ProdutoCardapioLinha> _visiveis = [];
    private int _totalForaDoCardapio;

    /// <summary>
    /// Sessions and items use different meanings for the null entry (house default versus inherit
    /// from the session). Both lists are filled only in CarregarAsync, so a sector created later
    /// appears here only after the next CarregarAsync.
    /// </summary>
    private List<OpcaoSetor> _opcoesSessao = [];
    private List<OpcaoSetor> _opcoesItem = [];

    public CardapioPainel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Call this once. The handlers are subscribed here, so a second call would attach them twice
    /// and every selection change would trigger two reloads.
    /// </summary>
    public void Iniciar(ComandaLanCardapioService cardapio, SetorService setores)
    {
        _cardapio = cardapio ?? throw new ArgumentNullException(nameof(cardapio));
        _setores = setores ?? throw new ArgumentNullException(nameof(setores));

        CmbCardapio.SelectionChanged += CmbCardapio_SelectionChanged;
        LstSessoes.SelectionChanged += LstSessoes_SelectionChanged;
        // Skipped during a reload because CarregarSessaoAsync calls AplicarFiltro itself once the new
        // rows are in place.
        TxtBusca.TextChanged += (_, _) => { if (!_carregando) AplicarFiltro(); };
        // Keeps the batch buttons' enabled state in step with how many grid rows are selected.
        GridProdutos.SelectionChanged += (_, _) => AtualizarBarraLote();
        // PreviewKeyDown tunnels, so Enter is seen here before the focused text box handles it
        // (see Painel_PreviewKeyDown).
        PreviewKeyDown += Painel_PreviewKeyDown;
    }

    /// Carrega tudo. Chamado pela janela quando a aba de cardápio é aberta.
    public async Task CarregarAsync()
    {
        // Sector options load first so the "..." menus have their choices. Any failure in either
        // step is logged and shown instead of escaping to the window.
        try
        {
            await CarregarOpcoesSetorAsync();
            await RecarregarAsync(null, null);
        }
        catch (Exception ex)
        {
            LogService.Registrar("ComandaLAN/Cardapio", $"Falha ao abrir o cardápio: {ex}");
            Mostrar("Não foi possível abrir o cardápio: " + ex.Message, Tom.Erro);
        }
    }

    // ------------------------------------------------------------------
    // Carga
    // ------------------------------------------------------------------

    private async Task CarregarOpcoesSetorAsync()
    {
        // Only active sectors become options, so an item already assigned to an inactive sector
        // has no matching entry in the menus.
        var setores = await _setores!.ListarAsync(somenteAtivos: true);
        _opcoesSessao = MontarOpcoes("Setor padrão da casa", setores);
        _opcoesItem = MontarOpcoes("Herda da sessão", setores);
    }

    private static List<OpcaoSetor> MontarOpcoes(string textoNulo, List<Setor> ativos)
    {
        // Ids null and 0 are reserved for the two fixed entries. Example: active sectors with ids
        // 5 and 7 give four options in the order null, 0, 5, 7.
        var lista = new List<OpcaoSetor>
        {
            new() { Id = null, Texto = textoNulo },
            new() { Id = 0, Texto = "Não imprime" }
        };
        lista.AddRange(ativos.Select(s => new OpcaoSetor { Id = s.Id, Texto = s.Nome }));
        return lista;
    }

    /// Recarrega cardápios, sessões e o conteúdo da sessão escolhida.
    /// `manter*` preservam o cardápio e a sessão depois de criar ou mover produtos.
    private async Task RecarregarAsync(int? manterCardapioId, int? manterSessaoId)
    {
        // Set before any ItemsSource or SelectedItem assignment so the selection handlers ignore
        // the changes this method makes. The finally block clears it even when a service call
        // throws.
        _carregando = true;
        try
        {
            var cardapios = await _cardapio!.ListarCardapiosAsync();
            CmbCardapio.ItemsSource = cardapios;
            // Picks the requested id, or else the current one, or else the first active menu, or
            // else the first menu. Example: if current id 4 was just deleted and nothing was
            // requested, no row has Id 4, so the first active menu is chosen.
            var atual = cardapios.FirstOrDefault(c => c.Id == (manterCardapioId ?? _cardapioId))
                        ?? cardapios.FirstOrDefault(c => c.Ativo)
                        ?? cardapios.FirstOrDefault();
            CmbCardapio.SelectedItem = atual;
            _cardapioAtual = atual;
            // Falls back to 0 when the list is empty, which AplicarEstado reads as "no menu yet".
            _cardapioId = atual?.Id ?? 0;

            // Counted on every reload because any action can move products in or out of sessions.
            // The count feeds the shortcut text and the footer in AplicarEstado.
            var foraDoCardapio = await _cardapio.ListarSemSessaoAsync();
            _totalForaDoCardapio = foraDoCardapio.Count;

            // With no menu, no query is made and the session list is empty.
            _sessoes = _cardapioId == 0 ? [] : await _cardapio.ListarSessoesAsync(_cardapioId);
            LstSessoes.ItemsSource = _sessoes;
            // Uses the requested session only if it still belongs to this menu, otherwise the
            // first session. Example: after session 9 is deleted, passing null selects whichever
            // session comes first.
            var escolha = manterSessaoId is { } quer
                ? _sessoes.FirstOrDefault(s => s.Id == quer)
                : null;
            escolha ??= _sessoes.FirstOrDefault();
            LstSessoes.SelectedItem = escolha;
            _sessaoAtual = escolha;

            // The rows load before AplicarEstado, which sets the focus and panel visibility last.
            // The orphan banner is refreshed after the main state.
            await CarregarSessaoAsync();
            AplicarEstado(foraDoCardapio.Count);
            await AtualizarOrfaosAsync();
        }
        finally
        {
            _carregando = false;
        }
    }

    private async Task CarregarSessaoAsync()
    {
        // With no session selected the grid gets an empty list instead of a query.
        _linhas = _sessaoAtual is { } n
            ? await _cardapio!.ListarItensDaSessaoAsync(n.Id)
            : [];
        // The header texts are left as they were when no session is selected. AplicarEstado hides
        // PnlSessao in that case, so the stale text is not visible.
        if (_sessaoAtual is { } sessao)
        {
            TxtSessaoTitulo.Text = sessao.Titulo;
            TxtSessaoDetalhe.Text = sessao.Detalhe;
            TxtSessaoVazia.Text = "A sessão \"" + sessao.Nome
                                + "\" ainda não tem produtos. Adicione os que o garçom pode lançar nela.";
        }

        // An empty session hides the search, batch bar, grid and add button, and shows the
        // empty-session panel with its own call to action.
        var temProdutos = _linhas.Count > 0;
        BarraBusca.Visibility = temProdutos ? Visibility.Visible : Visibility.Collapsed;
        BarraLote.Visibility = temProdutos ? Visibility.Visible : Visibility.Collapsed;
        GridProdutos.Visibility = temProdutos ? Visibility.Visible : Visibility.Collapsed;
        PnlSessaoVazia.Visibility = temProdutos ? Visibility.Collapsed : Visibility.Visible;
        BtnAdicionarProdutos.Visibility = temProdutos ? Visibility.Visible : Visibility.Collapsed;
        // Reapplies whatever is in the search box to the new rows and refreshes the count and the
        // batch bar.
        AplicarFiltro();
    }

    /// Decide qual estado de tela mostrar. O cardápio é uma sequência de passos:
    /// criar o cardápio → criar uma sessão → pôr produtos nela. Cada uma das três
    /// telas-vazias explica só o que aquele passo resolve, e diz para onde ir depois.
    /// `foraDoCardapio` são produtos do ERP que ainda não estão em sessão nenhuma —
    /// o atalho de criar tudo de uma vez só aparece quando há alguma coisa a trazer.
    private void AplicarEstado(int foraDoCardapio)
    {
        // A menu exists when _cardapioId is nonzero. temProdutos adds up QtdItens over every
        // session of the current menu, not only the one selected.
        var existeCardapio = _cardapioId != 0;
        var existeSessao = _sessoes.Count > 0;
        var temProdutos = _sessoes.Sum(s => s.QtdItens) > 0;

        PnlSemCardapio.Visibility = existeCardapio ? Visibility.Collapsed : Visibility.Visible;
        PnlPrincipal.Visibility = existeCardapio ? Visibility.Visible : Visibility.Collapsed;
        PnlSemSessoes.Visibility = existeCardapio && !existeSessao ? Visibility.Visible : Visibility.Collapsed;
        PnlSessao.Visibility = existeCardapio && existeSessao ? Visibility.Visible : Visibility.Collapsed;
        // The step guide is hidden only when all three steps are done. A menu whose sessions are
        // all empty keeps showing it.
        PnlPassos.Visibility = existeCardapio && existeSessao && temProdutos ? Visibility.Collapsed : Visibility.Visible;

        // Barra de passos: concluídos com ✓, o atual colorido, os próximos apagados.
        PintarPasso(Passo1Marca, Passo1Num, Passo1Txt, "1", feito: existeCardapio, atual: !existeCardapio);
        PintarPasso(Passo2Marca, Passo2Num, Passo2Txt, "2", feito: existeSessao, atual: existeCardapio && !existeSessao);
        PintarPasso(Passo3Marca, Passo3Num, Passo3Txt, "3", feito: temProdutos, atual: existeCardapio && existeSessao && !temProdutos);

        // Without a menu only the creation panel matters, so the method returns early and skips
        // the footer and session focus.
        if (!existeCardapio)
        {
            // The shortcut button appears only when some ERP products are outside every session.
            // Its caption is set even while it is hidden.
            var atalho = foraDoCardapio > 0;
            BtnCriarComTodos.Visibility = atalho ? Visibility.Visible : Visibility.Collapsed;
            BtnCriarComTodos.Content = $"Criar já com os {foraDoCardapio:N0} produtos do ERP";
            // The 200 limit matches the confirmation threshold in BtnCriarComTodos_Click. Example:
            // 150 loose products gives the "few products" text, 350 gives the warning that
            // recommends an empty menu.
            TxtAtalhoTodos.Text = !atalho
                ? "O cadastro do ERP ainda não trouxe nenhum produto. Quando trouxer, eles aparecem para você escolher."
                : foraDoCardapio <= 200
                    ? $"Cria o cardápio com uma sessão \"Geral\" que já traz os {foraDoCardapio:N0} produtos do ERP. Depois você separa em sessões. Serve para quem tem poucos produtos."
                    : $"Cria o cardápio com uma sessão \"Geral\" que já traz os {foraDoCardapio:N0} produtos do ERP. Atenção: são muitos — o garçom teria que procurar entre todos no tablet. "
                      + "Na maioria das casas é melhor criar o cardápio vazio (acima) e escolher só o que a comanda vende.";
            TxtRodape.Text = string.Empty;
            // Focusing and selecting the name lets the user type at once and press Enter, which
            // Painel_PreviewKeyDown turns into a click on create.
            TxtNomeNovoCardapio.Focus();
            TxtNomeNovoCardapio.SelectAll();
            return;
        }

        // The footer reports products not yet placed in any session, which the tablet does not
        // show.
        TxtRodape.Text = foraDoCardapio == 0
            ? "Todos os produtos do ERP já estão em alguma sessão."
            : $"{foraDoCardapio:N0} produto(s) do ERP ainda estão fora do cardápio — e por isso não aparecem no tablet. "
              + "Para colocar um produto numa sessão, use \"Adicionar produtos\".";
        // With a menu but no sessions, focus goes to the first-session name box, where Enter
        // creates the session.
        if (!existeSessao)
        {
            TxtNomePrimeiraSessao.Focus();
        }
    }

    /// <summary>
    /// Each step uses three looks: done, current and pending. "feito" wins for the background and
    /// number, "atual" wins for the label weight and colour, and only pending steps get a 1-pixel
    /// border.
    /// </summary>
    private void PintarPasso(Border marca, TextBlock numero, TextBlock texto, string rotulo, bool feito, bool atual)
    {
        // FindResource throws if a brush key is missing from the resources, so these keys must
        // stay defined in the theme.
        marca.Background = (System.Windows.Media.Brush)FindResource(feito ? "PdvSucessoBrush" : atual ? "PdvAcentoBrush" : "PdvSuperficieAltaBrush");
        marca.BorderBrush = (System.Windows.Media.Brush)FindResource("PdvBordaBrush");
        marca.BorderThickness = new Thickness(feito || atual ? 0 : 1);
        numero.Text = feito ? "✓" : rotulo;
        numero.Foreground = (System.Windows.Media.Brush)FindResource(feito || atual ? "PdvTextoBrush" : "PdvTextoSecundarioBrush");
        texto.Foreground = (System.Windows.Media.Brush)FindResource(atual ? "PdvTextoBrush" : feito ? "PdvTextoSecundarioBrush" : "PdvTextoTerciarioBrush");
        texto.FontWeight = atual ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private async Task AtualizarOrfaosAsync()
    {
        // Orphans are counted across the whole catalog, not per menu. The text is filled in even
        // when the banner is collapsed.
        var orfaos = await _cardapio!.ContarOrfaosAsync();
        PnlOrfaos.Visibility = orfaos > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtOrfaos.Text = $"{orfaos} item(ns) do cardápio apontam para produto que saiu do catálogo. "
                         + "Eles não aparecem no tablet; se o produto voltar, voltam na mesma sessão.";
    }

    private void AplicarFiltro()
    {
        // Splits on spaces and drops empty pieces. Example: "  cafe   leite " becomes ["cafe",
        // "leite"].
        var termos = (TxtBusca.Text ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A row stays only if every term appears somewhere in Descricao, in any order. The pt-BR
        // comparison ignores case and diacritics, so "cafe" matches "Café".
        var compare = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;
        // With no terms the unfiltered list itself is shown, so no copy is made.
        _visiveis = termos.Length == 0
            ? _linhas
            : _linhas.Where(l => termos.All(t =>
                    compare.IndexOf(l.Descricao, t,
                        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
                .ToList();

        GridProdutos.ItemsSource = _visiveis;
        // Shows "N de M" only while a search is active, so the user can see that rows are hidden.
        TxtContagem.Text = termos.Length == 0
            ? $"{_linhas.Count} produto(s)"
            : $"{_visiveis.Count} de {_linhas.Count} produto(s)";
        // Rebinding the grid can change its selection, so the batch bar is recalculated here.
        AtualizarBarraLote();
    }

    /// <summary>
    /// Takes a snapshot of the selection into a list, so a reload started afterwards does not
    /// change which ids an action acts on.
    /// </summary>
    private List<ProdutoCardapioLinha> Selecionados() =>
        GridProdutos.SelectedItems.OfType<ProdutoCardapioLinha>().ToList();

    private void AtualizarBarraLote()
    {
        // Batch actions need at least one selected row. Moving up and down needs exactly one, the
        // same rule MoverItemAsync checks again.
        var qtd = GridProdutos.SelectedItems.Count;
        TxtSelecao.Text = qtd == 0
            ? "Marque produtos na lista para agir sobre eles"
            : $"{qtd} produto(s) marcado(s)";
        BtnMoverPara.IsEnabled = qtd > 0;
        BtnTirarDaSessao.IsEnabled = qtd > 0;
        BtnMaisLote.IsEnabled = qtd > 0;
        BtnItemSobe.IsEnabled = qtd == 1;
        BtnItemDesce.IsEnabled = qtd == 1;
    }

    // ------------------------------------------------------------------
    // Seleção de cardápio e sessão
    // ------------------------------------------------------------------

    private async void CmbCardapio_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // RecarregarAsync sets SelectedItem itself. Without this guard each reload would start
        // another reload.
        if (_carregando)
        {
            return;
        }
        if (CmbCardapio.SelectedItem is not CardapioExibicao cardapio)
        {
            return;
        }
        // Passing null for the session makes RecarregarAsync open the first session of the chosen
        // menu.
        await ComTratamentoAsync(() => RecarregarAsync(cardapio.Id, null));
    }

    private async void LstSessoes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_carregando)
        {
            return;
        }
        // Changing the session reloads only its items. The menu, session list and step state stay
        // as they are, so AplicarEstado is not rerun.
        _sessaoAtual = LstSessoes.SelectedItem as SessaoExibicao;
        // Clearing the search filters the old rows once, before CarregarSessaoAsync applies the filter
        // again to the new ones.
        TxtBusca.Clear();
        await ComTratamentoAsync(CarregarSessaoAsync);
    }

    // ------------------------------------------------------------------
    // Cardápio: criar / renomear / desativar / excluir / ordenar
    // ------------------------------------------------------------------

    private async void BtnCriarCardapio_Click(object sender, RoutedEventArgs e)
    {
        // The typed name goes to the service unchanged. Any validation message comes back in
        // resultado.Erro, and resultado.Valor is the new menu's id.
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.CriarCardapioAsync(TxtNomeNovoCardapio.Text);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível criar o cardápio.", Tom.Erro);
                return;
            }

            Mostrar("Cardápio criado. Agora crie a primeira sessão.", Tom.Ok);
            Alterou?.Invoke();
            // Reloading with the new id selects the new menu even when other menus exist and are
            // active.
            await RecarregarAsync(resultado.Valor, null);
        });
    }

    /// Cria o cardápio já com uma sessão "Geral" que traz todos os produtos
    /// que ainda estão fora do cardápio.
    private async void BtnCriarComTodos_Click(object sender, RoutedEventArgs e)
    {
        await ComTratamentoAsync(async () =>
        {
            // The list is fetched again here rather than reusing the count on the button, so the
            // confirmation and the placement use the current catalog.
            var produtos = await _cardapio!.ListarSemSessaoAsync();
            if (produtos.Count == 0)
            {
                Mostrar("Não há produtos no cadastro do ERP para colocar no cardápio.", Tom.Erro);
                return;
            }

            // Confirmation is asked only above 200 products. Smaller catalogs are created without
            // a prompt.
            if (produtos.Count > 200 && !Confirmar(
                    $"Colocar os {produtos.Count:N0} produtos do ERP numa sessão só? O garçom terá que procurar entre todos eles no tablet. "
                    + "Na maioria das casas é melhor criar o cardápio vazio e escolher só o que a comanda vende.",
                    "Criar com todos os produtos", "Criar com todos"))
            {
                return;
            }

            // Disabled during the three service calls so a second click cannot start a second
            // creation. The finally block re-enables it on every exit path.
            BtnCriarComTodos.IsEnabled = false;
            try
            {
                // The steps run one after another. If a later step fails, what the earlier steps
                // created remains, and the reload selects it so the user sees the partial result.
                var cardapio = await _cardapio.CriarCardapioAsync(TxtNomeNovoCardapio.Text);
                if (!cardapio.Sucesso)
                {
                    Mostrar(cardapio.Erro ?? "Não foi possível criar o cardápio.", Tom.Erro);
                    return;
                }

                var sessao = await _cardapio.CriarSessaoAsync(cardapio.Valor, "Geral", null, null);
                if (!sessao.Sucesso)
                {
                    Mostrar(sessao.Erro ?? "Não foi possível criar a sessão.", Tom.Erro);
                    await RecarregarAsync(cardapio.Valor, null);
                    return;
                }

                // resultado.Valor is the number of products the service placed, which the success
                // message reports.
                var posicionados = await _cardapio.PosicionarProdutosAsync(
                    sessao.Valor, produtos.Select(p => p.ProdutoId));
                if (!posicionados.Sucesso)
                {
                    Mostrar(posicionados.Erro ?? "Não foi possível posicionar os produtos.", Tom.Erro);
                    await RecarregarAsync(cardapio.Valor, sessao.Valor);
                    return;
                }

                Mostrar($"Cardápio criado com a sessão \"Geral\" e {posicionados.Valor:N0} produto(s). "
                        + "Os tablets já podem receber. Agora crie outras sessões (Bebidas, Pratos...) e mova os produtos para elas.",
                    Tom.Ok);
                Alterou?.Invoke();
                await RecarregarAsync(cardapio.Valor, sessao.Valor);
            }
            finally
            {
                BtnCriarComTodos.IsEnabled = true;
            }
        });
    }

    private void BtnMaisCardapio_Click(object sender, RoutedEventArgs e)
    {
        // Every entry except "Novo cardápio" needs a selected menu. The toggle's label depends on
        // whether the current menu is active, and the (null, null, false) tuple becomes a
        // separator.
        var temAlvo = _cardapioAtual is not null;
        AbrirMenu(BtnMaisCardapio,
            ("Novo cardápio...", NovoCardapio, true),
            ("Renomear este cardápio...", RenomearCardapio, temAlvo),
            (_cardapioAtual is { Ativo: false } ? "Ativar este cardápio" : "Desativar este cardápio (some do tablet, nada se perde)", AlternarAtivoCardapio, temAlvo),
            ("Excluir este cardápio...", ExcluirCardapio, temAlvo),
            (null, null, false),
            ("Mover para cima na lista", () => MoverCardapioAsync(-1), temAlvo),
            ("Mover para baixo na lista", () => MoverCardapioAsync(1), temAlvo));
    }

    private async void NovoCardapio()
    {
        // The dialog's callback stores the new id here. The callback returns null on success or an
        // error message on failure, and the id is read only after ShowDialog returns true.
        int? criado = null;
        // false and the empty option list mean a menu has only a name, with no icon or sector
        // fields.
        var dlg = new EdicaoCardapioWindow("Novo cardápio", string.Empty, false, string.Empty, null, [],
            async (nome, _, _) =>
            {
                var resultado = await _cardapio!.CriarCardapioAsync(nome);
                if (!resultado.Sucesso)
                {
                    return resultado.Erro ?? "Não foi possível criar o cardápio.";
                }
                criado = resultado.Valor;
                return null;
            })
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        Mostrar("Cardápio criado. Crie as sessões e adicione os produtos.", Tom.Ok);
        Alterou?.Invoke();
        // The service call already ran inside the dialog, so only the reload goes through
        // ComTratamentoAsync.
        await ComTratamentoAsync(() => RecarregarAsync(criado, null));
    }

    private async void RenomearCardapio()
    {
        if (_cardapioAtual is not { } alvo)
        {
            return;
        }
        // The dialog opens with the current name, and the callback renames by id, so the target
        // stays the menu that was selected when the dialog opened.
        var dlg = new EdicaoCardapioWindow("Renomear cardápio", alvo.Nome, false, string.Empty, null, [],
            async (nome, _, _) =>
            {
                var resultado = await _cardapio!.RenomearCardapioAsync(alvo.Id, nome);
                return resultado.Sucesso ? null : (resultado.Erro ?? "Não foi possível renomear.");
            })
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        Mostrar("Cardápio renomeado. Os tablets recebem o novo nome em alguns segundos.", Tom.Ok);
        Alterou?.Invoke();
        // Keeps both the menu and the session that were open.
        await ComTratamentoAsync(() => RecarregarAsync(alvo.Id, _sessaoAtual?.Id));
    }

    private async void AlternarAtivoCardapio()
    {
        if (_cardapioAtual is not { } alvo)
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            // Flips the flag read before the call. The message is chosen from the old value, so
            // "desativado" is shown when the menu was active.
            var resultado = await _cardapio!.DefinirAtivoCardapioAsync(alvo.Id, !alvo.Ativo);
            Mostrar(resultado.Sucesso
                ? (alvo.Ativo
                    ? "Cardápio \"" + alvo.Nome + "\" desativado: some do tablet, mas nada se perde."
                    : "Cardápio \"" + alvo.Nome + "\" ativado.")
                : (resultado.Erro ?? "Não foi possível alterar o cardápio."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            // Reloads on failure as well, so the screen shows the stored state instead of the
            // assumed one.
            await RecarregarAsync(alvo.Id, _sessaoAtual?.Id);
        });
    }

    private async void ExcluirCardapio()
    {
        if (_cardapioAtual is not { } alvo)
        {
            return;
        }
        // The prompt states the service's condition (no sessions), but the refusal itself comes
        // back as resultado.Erro.
        if (!Confirmar($"Excluir o cardápio \"{alvo.Nome}\"? Só é possível se ele não tiver sessões.", "Excluir cardápio", "Excluir"))
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.ExcluirCardapioAsync(alvo.Id);
            Mostrar(resultado.Sucesso ? $"Cardápio \"{alvo.Nome}\" excluído." : (resultado.Erro ?? "Não foi possível excluir."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            // Null ids make RecarregarAsync fall back to the current id. After a successful delete
            // that id is gone, so the first active menu is selected. After a failure it is still
            // present and stays selected.
            await RecarregarAsync(null, null);
        });
    }

    /// <summary>
    /// Despite the name this is async void so it fits the Action type used by the menu tuples. A
    /// delta of -1 moves the menu up and +1 moves it down.
    /// </summary>
    private async void MoverCardapioAsync(int delta)
    {
        if (_cardapioAtual is not { } alvo)
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.MoverCardapioAsync(alvo.Id, delta);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível reordenar.", Tom.Erro);
            }
            else
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(alvo.Id, _sessaoAtual?.Id);
        });
    }

    // ------------------------------------------------------------------
    // Sessão: criar / editar / desativar / excluir / ordenar
    // ------------------------------------------------------------------

    private async void BtnCriarPrimeiraSessao_Click(object sender, RoutedEventArgs e)
    {
        await CriarSessaoRapidaAsync(TxtNomePrimeiraSessao.Text);
    }

    private async void BtnSugestaoSessao_Click(object sender, RoutedEventArgs e)
    {
        // The suggestion buttons use their own caption as the session name. A button whose Content
        // is not a string does nothing.
        if (sender is Button { Content: string nome })
        {
            await CriarSessaoRapidaAsync(nome);
        }
    }

    private async Task CriarSessaoRapidaAsync(string? nome)
    {
        // Without a menu there is nowhere to add a session, so the call silently does nothing.
        if (_cardapioId == 0)
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.CriarSessaoAsync(_cardapioId, nome, null, null);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível criar a sessão.", Tom.Erro);
                return;
            }
            TxtNomePrimeiraSessao.Clear();
            // The name is trimmed only for the message, after the service accepted it, so a null
            // name can only reach here if the service accepted null.
            Mostrar($"Sessão \"{nome!.Trim()}\" criada. Agora adicione os produtos que o garçom pode lançar nela.", Tom.Ok);
            Alterou?.Invoke();
            // Selecting the new session lands the user on its empty panel with the "Adicionar
            // produtos" prompt.
            await RecarregarAsync(_cardapioId, resultado.Valor);
        });
    }

    private async void BtnNovaSessao_Click(object sender, RoutedEventArgs e)
    {
        if (_cardapioId == 0)
        {
            return;
        }
        int? criada = null;
        // true enables the icon and sector fields. _opcoesSessao supplies the choices, where null
        // means the house's default sector.
        var dlg = new EdicaoCardapioWindow("Nova sessão", string.Empty, true, string.Empty, null, _opcoesSessao,
            async (nome, icone, setor) =>
            {
                var resultado = await _cardapio!.CriarSessaoAsync(_cardapioId, nome, icone, setor);
                if (!resultado.Sucesso)
                {
                    return resultado.Erro ?? "Não foi possível criar a sessão.";
                }
                criada = resultado.Valor;
                return null;
            })
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        Mostrar("Sessão criada. Clique em \"Adicionar produtos\" para colocar produtos nela.", Tom.Ok);
        Alterou?.Invoke();
        await ComTratamentoAsync(() => RecarregarAsync(_cardapioId, criada));
    }

    private void BtnMaisSessao_Click(object sender, RoutedEventArgs e)
    {
        // Every entry needs a selected session. The activate or deactivate label follows the
        // session's current flag.
        var temAlvo = _sessaoAtual is not null;
        AbrirMenu(BtnMaisSessao,
            ("Editar nome, ícone e setor...", EditarSessao, temAlvo),
            (_sessaoAtual is { Ativo: false } ? "Ativar esta sessão" : "Desativar esta sessão (some do tablet, os produtos ficam)", AlternarAtivoSessao, temAlvo),
            ("Excluir esta sessão...", ExcluirSessao, temAlvo),
            (null, null, false),
            ("Mover para cima na lista", () => MoverSessaoAsync(-1), temAlvo),
            ("Mover para baixo na lista", () => MoverSessaoAsync(1), temAlvo));
    }

    private async void EditarSessao()
    {
        if (_sessaoAtual is not { } sessao)
        {
            return;
        }
        // The dialog opens with the session's current name, icon and sector so saving unchanged
        // values keeps them.
        var dlg = new EdicaoCardapioWindow("Editar sessão", sessao.Nome, true, sessao.Icone, sessao.SetorId, _opcoesSessao,
            async (nome, icone, setor) =>
            {
                var resultado = await _cardapio!.AtualizarSessaoAsync(sessao.Id, nome, icone, setor);
                return resultado.Sucesso ? null : (resultado.Erro ?? "Não foi possível salvar a sessão.");
            })
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }
        Mostrar("Sessão atualizada. Os tablets recebem em alguns segundos.", Tom.Ok);
        Alterou?.Invoke();
        await ComTratamentoAsync(() => RecarregarAsync(_cardapioId, sessao.Id));
    }

    private async void AlternarAtivoSessao()
    {
        if (_sessaoAtual is not { } sessao)
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            // The message is chosen from the value before the flip. Success and failure both
            // reload so the list shows the stored flag.
            var resultado = await _cardapio!.DefinirAtivoSessaoAsync(sessao.Id, !sessao.Ativo);
            Mostrar(resultado.Sucesso
                ? (sessao.Ativo
                    ? "Sessão \"" + sessao.Nome + "\" desativada: some do tablet, os produtos continuam nela."
                    : "Sessão \"" + sessao.Nome + "\" ativada.")
                : (resultado.Erro ?? "Não foi possível alterar a sessão."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, sessao.Id);
        });
    }

    private async void ExcluirSessao()
    {
        if (_sessaoAtual is not { } sessao)
        {
            return;
        }
        // The prompt says only an empty session can be deleted, but the refusal itself comes from
        // the service.
        if (!Confirmar($"Excluir a sessão \"{sessao.Nome}\"? Só é possível se ela estiver vazia.", "Excluir sessão", "Excluir"))
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.ExcluirSessaoAsync(sessao.Id);
            Mostrar(resultado.Sucesso ? $"Sessão \"{sessao.Nome}\" excluída." : (resultado.Erro ?? "Não foi possível excluir."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            // After a successful delete, null selects the first remaining session. After a failure
            // the same session stays open.
            await RecarregarAsync(_cardapioId, resultado.Sucesso ? null : sessao.Id);
        });
    }

    private async void MoverSessaoAsync(int delta)
    {
        if (_sessaoAtual is not { } sessao)
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            // Moves the session by delta positions within its menu, with -1 meaning up. The reload
            // keeps it selected so repeated clicks keep moving the same session.
            var resultado = await _cardapio!.MoverSessaoAsync(sessao.Id, delta);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível reordenar.", Tom.Erro);
            }
            else
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, sessao.Id);
        });
    }

    // ------------------------------------------------------------------
    // Adicionar produtos / mover / tirar / ícones / disponível
    // ------------------------------------------------------------------

    private async void BtnAdicionarProdutos_Click(object sender, RoutedEventArgs e)
    {
        if (_sessaoAtual is not { } destino)
        {
            return;
        }

        await ComTratamentoAsync(async () =>
        {
            // The selector lists loose products and products from other sessions. Loading it can
            // throw, which is why it sits inside ComTratamentoAsync.
            var linhas = await MontarLinhasDoSeletorAsync(destino.Id);
            var dlg = new AdicionarProdutosWindow(destino.Nome, linhas)
            {
                Owner = Window.GetWindow(this)
            };
            // Cancelling or confirming with nothing chosen leaves everything untouched.
            if (dlg.ShowDialog() != true || dlg.Escolhidos.Count == 0)
            {
                return;
            }

            // Counted before placing, from the selector rows that carried a location. Example:
            // choosing 5 products, 2 of them already in other sessions, adds " (2 vieram de outra
            // sessão)" to the message.
            var vindosDeOutra = linhas.Count(l => l.EstaEmSessao && dlg.Escolhidos.Contains(l.ProdutoId));
            var resultado = await _cardapio!.PosicionarProdutosAsync(destino.Id, dlg.Escolhidos);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível adicionar os produtos.", Tom.Erro);
                return;
            }
            Mostrar($"{resultado.Valor:N0} produto(s) adicionados à sessão \"{destino.Nome}\""
                    + (vindosDeOutra == 0 ? string.Empty
                        : vindosDeOutra == 1 ? " (1 veio de outra sessão)"
                        : $" ({vindosDeOutra} vieram de outra sessão)")
                    + ". Os tablets recebem em alguns segundos.",
                Tom.Ok);
            Alterou?.Invoke();
            await RecarregarAsync(_cardapioId, destino.Id);
        });
    }

    /// Lista completa do seletor: primeiro o que ainda não tem cardápio, depois o que
    /// já está em outra sessão — nomeada, para o dono saber que mover é esperado.
    private async Task<List<ProdutoParaAdicionar>> MontarLinhasDoSeletorAsync(int sessaoDestinoId)
    {
        // Makes one ListarSessoesAsync call per menu and one ListarItensDaSessaoAsync call per
        // session, so the time to open the selector grows with the number of sessions.
        var linhas = new List<ProdutoParaAdicionar>();

        // Loose products get no Local, which marks them as not yet in any session.
        var fora = await _cardapio!.ListarSemSessaoAsync();
        linhas.AddRange(fora.Select(l => new ProdutoParaAdicionar
        {
            ProdutoId = l.ProdutoId,
            Descricao = l.Descricao,
            Preco = l.Preco
        }));

        // Percorre todos os cardápios, inclusive os desativados.
        var cardapios = await _cardapio.ListarCardapiosAsync();
        foreach (var cardapio in cardapios)
        {
            foreach (var sessao in await _cardapio.ListarSessoesAsync(cardapio.Id))
            {
                // Skips the destination session so its own products are not offered again.
                if (sessao.Id == sessaoDestinoId)
                {
                    continue;
                }
                // The menu name is added only when more than one menu exists. Example: "Bebidas
                // (Jantar)" with two menus, plain "Bebidas" with one.
                var onde = cardapios.Count > 1 ? $"{sessao.Nome} ({cardapio.Nome})" : sessao.Nome;
                foreach (var item in await _cardapio.ListarItensDaSessaoAsync(sessao.Id))
                {
                    linhas.Add(new ProdutoParaAdicionar
                    {
                        ProdutoId = item.ProdutoId,
                        Descricao = item.Descricao,
                        Preco = item.Preco,
                        Local = onde
                    });
                }
            }
        }

        // Ordena pelo nome e pelo código: a ordem do catálogo na janela depende da ordem
        // em que as linhas chegam.
        return linhas
            .OrderBy(l => l.Descricao, StringComparer.Create(CultureInfo.GetCultureInfo("pt-BR"), ignoreCase: true))
            .ThenBy(l => l.ProdutoId, StringComparer.Ordinal)
            .ToList();
    }

    private void BtnMoverPara_Click(object sender, RoutedEventArgs e)
    {
        // Destinations are only the other sessions of the currently open menu. Products cannot be
        // moved to another menu from here.
        var destinos = _sessoes.Where(s => _sessaoAtual is null || s.Id != _sessaoAtual.Id).ToList();
        if (destinos.Count == 0)
        {
            // With no other session the menu holds a single disabled hint instead of staying
            // closed.
            AbrirMenu(BtnMoverPara, ("Crie outra sessão primeiro (botão Nova sessão)", null, false));
            return;
        }
        var itens = new List<(string? Header, Action? Action, bool Enabled)>();
        foreach (var destino in destinos)
        {
            // foreach gives each iteration its own destino, so each menu entry moves the products
            // to its own session.
            itens.Add((destino.Titulo, () => MoverSelecionados(destino), true));
        }
        AbrirMenu(BtnMoverPara, itens.ToArray());
    }

    private async void MoverSelecionados(SessaoExibicao destino)
    {
        // The selection is read when the menu entry is clicked, not when the menu was opened.
        var sel = Selecionados();
        if (sel.Count == 0)
        {
            Mostrar("Marque ao menos um produto na lista.", Tom.Erro);
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            // The same call used for adding products is used to move them; it takes a session id
            // and product ids.
            var resultado = await _cardapio!.PosicionarProdutosAsync(destino.Id, sel.Select(l => l.ProdutoId));
            Mostrar(resultado.Sucesso
                ? $"{resultado.Valor:N0} produto(s) movidos para a sessão \"{destino.Nome}\". Os tablets recebem em alguns segundos."
                : (resultado.Erro ?? "Não foi possível mover."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
        });
    }

    private async void BtnTirarDaSessao_Click(object sender, RoutedEventArgs e)
    {
        var sel = Selecionados();
        if (sel.Count == 0)
        {
            Mostrar("Marque ao menos um produto na lista.", Tom.Erro);
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            // Only product ids are sent. The message tells the user the products leave the menu
            // and become loose again.
            var resultado = await _cardapio!.RemoverDaSessaoAsync(sel.Select(s => s.ProdutoId));
            Mostrar(resultado.Sucesso
                ? $"{resultado.Valor:N0} produto(s) saíram do cardápio e não aparecem mais no tablet. Eles continuam no cadastro do ERP e podem voltar por \"Adicionar produtos\"."
                : (resultado.Erro ?? "Não foi possível tirar da sessão."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
        });
    }

    private void BtnMaisLote_Click(object sender, RoutedEventArgs e)
    {
        // Setor de impressão do item vira submenu no mesmo ContextMenu.
        var menu = new MenuItem { Header = "Setor de impressão" };
        foreach (var opcao in _opcoesItem)
        {
            var item = new MenuItem { Header = opcao.Texto };
            // The async lambda's errors are handled inside AplicarSetorAsync by
            // ComTratamentoAsync. An empty selection is reported there too.
            item.Click += async (_, _) => await AplicarSetorAsync(opcao);
            menu.Items.Add(item);
        }

        AbrirMenu(BtnMaisLote,
            new (string? Header, Action? Action, bool Enabled)[]
            {
                ("Marcar como disponível", () => DefinirLote(disponivel: true), true),
                ("Marcar como indisponível (fica na sessão, o garçom não lança)", () => DefinirLote(disponivel: false), true),
                (null, null, false),
                ("Marcar como favorito", () => DefinirLote(favorito: true), true),
                ("Tirar o favorito", () => DefinirLote(favorito: false), true)
            },
            new Control[] { new Separator(), menu });
    }

    /// <summary>
    /// Callers set exactly one of the two flags. When disponivel is null, favorito is assumed to be
    /// set, which all four menu entries respect.
    /// </summary>
    private async void DefinirLote(bool? disponivel = null, bool? favorito = null)
    {
        var sel = Selecionados();
        if (sel.Count == 0)
        {
            Mostrar("Marque ao menos um produto na lista.", Tom.Erro);
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            var ids = sel.Select(s => s.ProdutoId);
            // Both calls take the same id sequence, built from the selection snapshot.
            var resultado = disponivel is not null
                ? await _cardapio!.DefinirDisponivelAsync(ids, disponivel.Value)
                : await _cardapio!.DefinirFavoritoAsync(ids, favorito!.Value);
            // The unavailable state is shown in capitals because those products stay in the
            // session but the waiter cannot order them.
            var rotulo = disponivel is not null
                ? (disponivel.Value ? "disponíveis" : "INDISPONÍVEIS")
                : (favorito!.Value ? "favoritos" : "sem favorito");
            Mostrar(resultado.Sucesso ? $"{resultado.Valor:N0} produto(s) {rotulo}." : (resultado.Erro ?? "Não foi possível alterar."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
        });
    }

    /// <summary>
    /// Following the option labels, null means the item inherits its session's sector, 0 means it
    /// does not print, and any other id names an active sector.
    /// </summary>
    private async Task AplicarSetorAsync(OpcaoSetor opcao)
    {
        var sel = Selecionados();
        if (sel.Count == 0)
        {
            Mostrar("Marque ao menos um produto na lista.", Tom.Erro);
            return;
        }

        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.DefinirSetorOverrideAsync(sel.Select(s => s.ProdutoId), opcao.Id);
            Mostrar(resultado.Sucesso
                ? $"Setor \"{opcao.Texto}\" aplicado a {resultado.Valor:N0} produto(s)."
                : (resultado.Erro ?? "Não foi possível alterar o setor."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
        });
    }

    private async void BtnItemSobe_Click(object sender, RoutedEventArgs e)
    {
        await MoverItemAsync(-1);
    }

    private async void BtnItemDesce_Click(object sender, RoutedEventArgs e)
    {
        await MoverItemAsync(1);
    }

    /// <summary>
    /// Shared by the up and down buttons, where -1 moves the product up and +1 moves it down.
    /// </summary>
    private async Task MoverItemAsync(int delta)
    {
        var sel = Selecionados();
        // Reordering is defined for a single product. The button state already enforces this, and
        // the check here repeats it for safety on direct calls.
        if (sel.Count != 1)
        {
            Mostrar("Para reordenar, marque UM produto.", Tom.Erro);
            return;
        }
        // Kept by ProdutoId, because the reload replaces every row object and the old row cannot
        // be reselected.
        var id = sel[0].ProdutoId;
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.MoverItemAsync(id, delta);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível reordenar.", Tom.Erro);
            }
            else
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
            // Searching _visiveis respects the current search. If the moved product is filtered
            // out, nothing is selected.
            var nova = _visiveis.FirstOrDefault(l => l.ProdutoId == id);
            if (nova is not null)
            {
                // Reselecting lets the user press the button again to keep moving the same
                // product, and ScrollIntoView keeps it on screen.
                GridProdutos.SelectedItem = nova;
                GridProdutos.ScrollIntoView(nova);
            }
        });
    }

    private async void ChkDisponivel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: ProdutoCardapioLinha linha } check)
        {
            return;
        }
        // IsChecked already holds the new value when Click fires. An indeterminate state counts as
        // false.
        var valor = check.IsChecked ?? false;
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.DefinirDisponivelAsync(new[] { linha.ProdutoId }, valor);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível alterar.", Tom.Erro);
            }
            else
            {
                Alterou?.Invoke();
            }
            // Reloads even on failure, which resets the checkbox to the stored value.
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
        });
    }

    private async void ChkFavorito_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: ProdutoCardapioLinha linha } check)
        {
            return;
        }
        // Same pattern as availability: the clicked state is sent for this row only, and the
        // reload shows the stored value.
        var valor = check.IsChecked ?? false;
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.DefinirFavoritoAsync(new[] { linha.ProdutoId }, valor);
            if (!resultado.Sucesso)
            {
                Mostrar(resultado.Erro ?? "Não foi possível alterar.", Tom.Erro);
            }
            else
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
        });
    }

    private async void BtnRemoverOrfaos_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation warns that removal breaks the automatic return: a product that comes
        // back is no longer placed in its old session.
        if (!Confirmar("Remover do cardápio os itens de produtos que saíram do catálogo? "
                       + "Se um deles voltar, fica fora do cardápio até você adicioná-lo de novo.",
                "Remover itens órfãos", "Remover"))
        {
            return;
        }
        await ComTratamentoAsync(async () =>
        {
            var resultado = await _cardapio!.RemoverOrfaosAsync();
            Mostrar(resultado.Sucesso ? $"{resultado.Valor:N0} item(ns) removido(s)." : (resultado.Erro ?? "Não foi possível remover."),
                resultado.Sucesso ? Tom.Ok : Tom.Erro);
            if (resultado.Sucesso)
            {
                Alterou?.Invoke();
            }
            await RecarregarAsync(_cardapioId, _sessaoAtual?.Id);
        });
    }

    // ------------------------------------------------------------------
    // Infra da tela
    // ------------------------------------------------------------------

    /// Menu de contexto com itens que têm ação (ou null para separador).
    private static void AbrirMenu(Button ancora, params (string? Header, Action? Action, bool Enabled)[] itens)
    {
        // Forwards to the overload below with no extra controls.
        AbrirMenu(ancora, itens, null);
    }

    /// Variante que aceita extras (controles prontos, ex. Separator) entre os itens
    /// principais e o fim do menu. Usado pelo menu do lote, onde "Setor de impressão"
    /// tem MenuItems aninhados e não cabe no formato tupla.
    private static void AbrirMenu(Button ancora, (string? Header, Action? Action, bool Enabled)[] itens, Control[]? extras)
    {
        // A new ContextMenu is created on every call and opened under the button by setting
        // IsOpen. It is never assigned to the button's ContextMenu property.
        var menu = new ContextMenu { PlacementTarget = ancora, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (header, action, enabled) in itens)
        {
            // A null header makes a separator. Its action and enabled values are ignored.
            if (header is null)
            {
                menu.Items.Add(new Separator());
                continue;
            }
            // Entries with a null action can still be enabled, but then clicking them does
            // nothing.
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            if (action is not null)
            {
                item.Click += (_, _) => action();
            }
            menu.Items.Add(item);
        }
        // Extras go after all tuple entries, so the sector submenu always ends the batch menu.
        if (extras is not null)
        {
            foreach (var extra in extras)
            {
                menu.Items.Add(extra);
            }
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Every handler goes through this because they are async void. An exception left unhandled
    /// there would go to the dispatcher instead of reaching the user as a message. The full
    /// exception is logged and only its Message is shown.
    /// </summary>
    private async Task ComTratamentoAsync(Func<Task> acao)
    {
        try
        {
            await acao();
        }
        catch (Exception ex)
        {
            LogService.Registrar("ComandaLAN/Cardapio", $"Falha na tela de cardápio: {ex}");
            Mostrar("Erro: " + ex.Message, Tom.Erro);
        }
    }

    private bool Confirmar(string mensagem, string titulo, string textoSim)
    {
        // Always uses the danger style. The result comes from dlg.Confirmado rather than from
        // ShowDialog's return value.
        var dlg = new ConfirmacaoWindow(mensagem, TipoConfirmacao.Perigo, textoSim, "Cancelar", titulo)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
        return dlg.Confirmado;
    }

    private enum Tom { Info, Ok, Erro }

    /// <summary>
    /// One shared message area whose border colour shows the tone. Each call replaces the previous
    /// message.
    /// </summary>
    private void Mostrar(string mensagem, Tom tom)
    {
        TxtResultado.Text = mensagem;
        BrdMsg.BorderBrush = (System.Windows.Media.Brush)FindResource(tom switch
        {
            Tom.Ok => "PdvSucessoBrush",
            Tom.Erro => "PdvPerigoBrush",
            _ => "PdvAcentoBrush"
        });
        BrdMsg.Visibility = Visibility.Visible;
    }

    /// Esc limpa a busca em vez de fechar a janela.
    public bool ConsumirEsc()
    {
        // Returns true only when Esc was spent clearing a non-empty, focused search box. Clearing
        // it triggers TextChanged, which re-filters the rows unless a reload is running.
        if (TxtBusca.IsKeyboardFocusWithin && !string.IsNullOrEmpty(TxtBusca.Text))
        {
            TxtBusca.Clear();
            return true;
        }
        return false;
    }

    private void Painel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter is handled here. Every other key passes through untouched.
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Enter in either name box acts like clicking its create button. Handled stops the key
        // from going further. The async void handler is started without being awaited.
        if (TxtNomeNovoCardapio.IsKeyboardFocusWithin)
        {
            BtnCriarCardapio_Click(BtnCriarCardapio, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (TxtNomePrimeiraSessao.IsKeyboardFocusWithin)
        {
            BtnCriarPrimeiraSessao_Click(BtnCriarPrimeiraSessao, new RoutedEventArgs());
            e.Handled = true;
        }
    }
}
