using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PDV_Galdelia.Views;

/// <summary>
/// Escolhe em massa os produtos do catálogo que vão entrar numa sessão de
/// pedido. Produtos que já estão em outra sessão continuam na lista e podem
/// ser escondidos pelo filtro. Marcar vários é só marcar vários e confirmar;
/// a janela devolve os ids escolhidos em <see cref="Escolhidos"/>.
///
/// É uma janela sobre o catálogo já carregado: a filtragem roda só em cima
/// do que veio.
/// </summary>
public partial class AdicionarProdutosWindow : Window
{
    private readonly List<ProdutoParaAdicionar> _todos;

    /// <summary>
    /// Os ids dos produtos marcados, na ordem em que vieram no catálogo.
    /// Vazio até o OK.
    /// </summary>
    public List<string> Escolhidos { get; private set; } = new();

    /// <param name="nomeSessao">Nome da sessão, mostrado no título.</param>
    /// <param name="produtos">Catálogo a listar, na ordem de chegada.</param>
    public AdicionarProdutosWindow(string nomeSessao, List<ProdutoParaAdicionar> produtos)
    {
        InitializeComponent();
        _todos = produtos ?? throw new ArgumentNullException(nameof(produtos));
        TxtTitulo.Text = $"Adicionar produtos à sessão \"{nomeSessao}\"";
    }

    /// <summary>
    /// Liga as notificações por item (o rodapé se atualiza a cada marcação),
    /// liga a busca e monta a lista.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Every property change on any product refreshes the footer, including products the filter
        // hides, because the count covers the whole catalogue.
        foreach (var produto in _todos)
            produto.PropertyChanged += (_, _) => AtualizarRodape();

        // The handler is attached before _pronto becomes true, so nothing the search box raises
        // during setup runs the filter. Keep this order; the first filter runs explicitly right
        // after.
        TxtBusca.TextChanged += (_, _) => { if (_pronto) AplicarFiltro(); };
        _pronto = true;

        AplicarFiltro();
        TxtBusca.Focus();
    }

    private bool _pronto;

    /// <summary>
    /// A lista atual da tela, na ordem do catálogo — marcar um produto não o
    /// move. Vazio quando o catálogo não traz nada ou o filtro não acha.
    /// </summary>
    private List<ProdutoParaAdicionar> _listados = new();

    /// <summary>
    /// Aplica o filtro digitado sobre o catálogo e recompõe a lista, o aviso
    /// de lista vazia e o botão de marcar os listados. Cada termo da busca
    /// precisa aparecer na descrição, sem diferenciar maiúsculas nem acentos.
    /// </summary>
    private void AplicarFiltro()
    {
        // An empty or all-blank search gives zero terms, and All over zero terms is true, so every
        // product passes the text test.
        var termos = (TxtBusca.Text ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        bool esconder = ChkEsconder.IsChecked == true;
        // pt-BR comparison with IgnoreCase and IgnoreNonSpace, so the term "acao" matches the
        // description "Ação".
        var cmp = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

        // This is a snapshot in catalogue order. Marking a product never re-runs the filter, so
        // rows do not jump or disappear while ticking.
        _listados = _todos
            .Where(p =>
                (!esconder || !p.EstaEmSessao) &&
                termos.All(t =>
                    cmp.IndexOf(p.Descricao, t, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0))
            .ToList();

        GridProdutos.ItemsSource = _listados;

        if (_listados.Count == 0)
        {
            TxtVazio.Visibility = Visibility.Visible;
            // The checks run in order: an empty catalogue first, then a search that found nothing.
            // Otherwise only the hide filter can have emptied the list.
            TxtVazio.Text = _todos.Count == 0
                ? "O cadastro do ERP ainda não trouxe nenhum produto. Cadastre no ERP; ele aparece aqui na próxima sincronização."
                : termos.Length > 0
                    ? "Nenhum produto encontrado para essa busca. Produto novo? Cadastre no ERP; ele aparece aqui na próxima sincronização."
                    : "Todos os produtos já estão em alguma sessão. Desmarque o filtro acima para ver (e mover) os que já estão.";
        }
        else TxtVazio.Visibility = Visibility.Collapsed;

        BtnMarcarTodos.Content = $"Marcar os {_listados.Count} listados";
        BtnMarcarTodos.IsEnabled = _listados.Count > 0;

        AtualizarRodape();
    }

    /// <summary>
    /// A contagem de marcados conta <em>todo</em> o catálogo: o filtro na tela
    /// não muda o que está marcado. Quando o lote tem produto que já está em
    /// outra sessão, o rodapé diz que ele sai de lá.
    /// </summary>
    private void AtualizarRodape()
    {
        // Marked products hidden by the filter still count and are still returned on confirm.
        int qtd = _todos.Count(p => p.Marcado);
        // Products already in a session that are marked here are the ones that leave their current
        // session.
        int moves = _todos.Count(p => p.Marcado && p.EstaEmSessao);

        TxtContagem.Text = qtd == 0
            ? $"{_listados.Count} produto(s) na lista · nenhum marcado"
            : moves > 0
                ? $"{_listados.Count} produto(s) na lista · {qtd} marcado(s), {(moves == 1 ? "1 deles sai" : $"{moves} deles saem")} de outra sessão"
                : $"{_listados.Count} produto(s) na lista · {qtd} marcado(s)";

        BtnConfirmar.IsEnabled = qtd > 0;
        BtnConfirmar.Content = qtd switch
        {
            0 => "Marque produtos para adicionar",
            1 => "Adicionar 1 produto",
            _ => $"Adicionar {qtd:N0} produtos",
        };
    }

    private void ChkEsconder_Click(object sender, RoutedEventArgs e) => AplicarFiltro();

    /// <summary>Marca tudo o que a lista mostra (não o catálogo todo).</summary>
    private void BtnMarcarTodos_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in _listados)
            p.Marcado = true;
    }

    /// <summary>
    /// Desmarca tudo o que está marcado, listado ou não — um marcado escondido
    /// pelo filtro não pode ficar preso.
    /// </summary>
    private void BtnLimpar_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in _todos)
            p.Marcado = false;
    }

    private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
    {
        // Ids are returned in catalogue order, not in the order they were ticked.
        var escolhidos = _todos.Where(p => p.Marcado).Select(p => p.ProdutoId).ToList();
        // This keeps Escolhidos empty and leaves the dialog open when nothing is marked, whichever
        // path called this.
        if (escolhidos.Count == 0) return;
        Escolhidos = escolhidos;
        DialogResult = true;
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    /// <summary>
    /// <b>ESC</b>: com a busca focada e preenchida, primeiro limpa a busca;
    /// fora disso cancela. <b>Enter</b> confirma quando há produto marcado.
    /// <b>Seta para baixo</b> leva da busca para a lista, <b>Espaço</b> marca
    /// ou desmarca a linha selecionada e <b>Ctrl+A</b> (fora da busca) marca
    /// todos os listados.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // The first Escape only clears a non-empty search; a second one, or one pressed
            // outside the search box, cancels.
            if (TxtBusca.IsKeyboardFocusWithin && !string.IsNullOrEmpty(TxtBusca.Text))
                TxtBusca.Clear();
            else
                DialogResult = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            if (BtnConfirmar.IsEnabled) BtnConfirmar_Click(BtnConfirmar, new RoutedEventArgs());
            // Enter is always swallowed, even when nothing is marked, so the DataGrid never gets
            // it to move the selection down a row.
            e.Handled = true;
        }
        else if (e.Key == Key.Down && TxtBusca.IsKeyboardFocusWithin && _listados.Count > 0)
        {
            // Da busca para a primeira linha da lista.
            GridProdutos.SelectedIndex = 0;
            // The selected row has to be set before focus moves, so that Space has a row to
            // toggle.
            GridProdutos.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Space && !TxtBusca.IsKeyboardFocusWithin
                 && GridProdutos.SelectedItem is ProdutoParaAdicionar selecionado)
        {
            // The toggle raises PropertyChanged, which refreshes the footer through the handlers
            // attached in Window_Loaded.
            selecionado.Marcado = !selecionado.Marcado;
            e.Handled = true;
        }
        else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control
                 && !TxtBusca.IsKeyboardFocusWithin)
        {
            // Com a busca focada fica o Ctrl+A do texto digitado.
            BtnMarcarTodos_Click(BtnMarcarTodos, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Arrastar a janela pela área de cabeçalho, sem competir com a caixa de
    /// texto, as células da lista ou as caixas de marcar.
    /// </summary>
    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the search box, grid cells or checkboxes keep their normal behaviour; any
        // other left press on the header drags the borderless window.
        if (e.ButtonState == MouseButtonState.Pressed
            && e.OriginalSource is not TextBox and not DataGridCell and not CheckBox)
        {
            DragMove();
        }
    }
}
