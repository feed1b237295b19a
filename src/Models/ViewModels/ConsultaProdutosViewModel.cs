/*
 * Backs a product lookup screen. It loads every product into memory, indexes them by barcode and
 * id, and answers each change of the filter text with a debounced search that fills ProdutosView.
 * Each result row carries how much of that product the current sale already holds, so available
 * stock can be shown and, unless zero-stock selling is allowed, used to refuse a selection.
 * Sorting, reindexing and the config reload all end by re-running the same search. Selecting only
 * raises FecharRequisitado, and callers can read ProdutoSelecionado. An online product sync can
 * also be started, but it is refused while sales are still waiting to be sent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.API;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Models.ViewModels
{
    public class ConsultaProdutosViewModel : INotifyPropertyChanged
    {
        private readonly ProdutoService _produtoService;
        private readonly VendaService _vendaService;
        /// <summary>
        /// The sale's cart lines, held by reference and read anew on each search, so the row
        /// quantities reflect the cart as it was when that search ran.
        /// </summary>
        private readonly List<ItemVenda> _itensDaVenda;
        private readonly TipoOperacao _operacaoAtual;
        /// <summary>
        /// Replaced on every search; cancelling the previous one means only the newest search may
        /// fill ProdutosView.
        /// </summary>
        private CancellationTokenSource _cts;

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action FecharRequisitado;

        public string ColunaOrdenacaoAtual => _ultimaColunaOrdenacao;

        private ProdutoConsultaViewModel _produtoVMSelecionado;

        public ProdutoConsultaViewModel ProdutoVMSelecionado
        {
            get => _produtoVMSelecionado;
            set
            {
                _produtoVMSelecionado = value;
                OnPropertyChanged(nameof(ProdutoVMSelecionado));
            }
        }

        public Produto? ProdutoSelecionado => ProdutoVMSelecionado?.ProdutoOriginal;

        public ObservableCollection<ProdutoConsultaViewModel> ProdutosView { get; } = new();

        private string _termoFiltro = string.Empty;

        public string TermoFiltro
        {
            get => _termoFiltro;
            set
            {
                _termoFiltro = value;
                OnPropertyChanged(nameof(TermoFiltro));
                // Every assignment starts a search, including the one made by the constructor, and
                // the call is not awaited.
                PesquisarAsync(_termoFiltro);
            }
        }

        private List<Produto> _todosProdutosRaw = new List<Produto>();
        /// <summary>
        /// Keys compare ignoring case, so a barcode or id typed in lower case still finds its exact
        /// match.
        /// </summary>
        private Dictionary<string, Produto> _dictCodigoBarras = new Dictionary<string, Produto>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Produto> _dictIds = new Dictionary<string, Produto>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stays true until RecarregarListaMestra reads the config, so a freshly built view model
        /// lists zero-stock products and lets them be selected.
        /// </summary>
        private bool _podeExibirEstoqueZero = true;

        public ConsultaProdutosViewModel(ProdutoService produtoService, List<ItemVenda> itensDaVenda, string termoDeBuscaInicial, TipoOperacao operacao)
        {
            _produtoService = produtoService;
            _vendaService = new VendaService();
            _itensDaVenda = itensDaVenda;
            _operacaoAtual = operacao;

            // The indexes must exist before TermoFiltro is set below, because that assignment
            // starts the first search.
            IndexarProdutosNaMemoria();

            TermoFiltro = termoDeBuscaInicial;
        }

        private void IndexarProdutosNaMemoria()
        {
            // A null from the service becomes an empty list, which leaves both indexes empty and
            // makes every search return nothing.
            _todosProdutosRaw = _produtoService.GetProdutos() ?? new List<Produto>();
            // Built apart and swapped in whole, so a search still running reads the old indexes.
            var dictCodigoBarras = new Dictionary<string, Produto>(StringComparer.OrdinalIgnoreCase);
            var dictIds = new Dictionary<string, Produto>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in _todosProdutosRaw)
            {
                // Products without an id stay in the raw list for text search but get no index
                // entry.
                if (p.Id == null) continue;

                // On a duplicate barcode or id, the first product in the list keeps the entry.
                if (!string.IsNullOrWhiteSpace(p.CodigoBarras) && !dictCodigoBarras.ContainsKey(p.CodigoBarras))
                    dictCodigoBarras[p.CodigoBarras] = p;

                if (!dictIds.ContainsKey(p.Id))
                    dictIds[p.Id] = p;
            }

            _dictCodigoBarras = dictCodigoBarras;
            _dictIds = dictIds;
        }

        /// <summary>
        /// Static, so the last chosen sort column carries over to every later instance of this view
        /// model.
        /// </summary>
        private static string _ultimaColunaOrdenacao = "Descricao";
        private static ListSortDirection _ultimaDirecaoOrdenacao = ListSortDirection.Ascending;

        private async void PesquisarAsync(string termo)
        {
            // Debounce: each call cancels the previous call's token, so of several keystrokes
            // within 250 ms only the last gets past the delay. The others end in the
            // TaskCanceledException caught below.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            try
            {
                await Task.Delay(250, token);

                // Built on the calling thread before Task.Run. For a cart of [A qty 2, B qty 1, A
                // qty 3], dictCarrinho gives A=5 and B=1, while dictIndices gives A=2 and B=1, the
                // last line index of each product.
                var dictCarrinho = new Dictionary<string, decimal>();
                var dictIndices = new Dictionary<string, int>();

                for (int i = 0; i < _itensDaVenda.Count; i++)
                {
                    var item = _itensDaVenda[i];
                    if (item.Produto?.Id == null) continue;

                    if (!dictCarrinho.ContainsKey(item.Produto.Id)) dictCarrinho[item.Produto.Id] = 0;
                    dictCarrinho[item.Produto.Id] += item.Quantidade;

                    dictIndices[item.Produto.Id] = i;
                }

                var produtosProcessados = await Task.Run(() =>
                {
                    var encontradosExato = new List<Produto>();

                    if (!string.IsNullOrWhiteSpace(termo))
                    {
                        string termoLimpo = termo.Trim();

                        // A trimmed term that equals a barcode wins over one that equals an id.
                        // Either way the result is that single product, unsorted and not subject
                        // to the 100-row cap.
                        if (_dictCodigoBarras.TryGetValue(termoLimpo, out var prodCodBar))
                            encontradosExato.Add(prodCodBar);
                        else if (_dictIds.TryGetValue(termoLimpo, out var prodId))
                            encontradosExato.Add(prodId);
                    }

                    // With no exact hit, the search falls back to a case-insensitive substring
                    // match on description or barcode.
                    if (encontradosExato.Count == 0)
                    {
                        IEnumerable<Produto> query = _todosProdutosRaw;

                        if (!string.IsNullOrWhiteSpace(termo))
                        {
                            string termoUpper = termo.Trim().ToUpper();
                            query = query.Where(p =>
                                p.Descricao.ToUpper().Contains(termoUpper)
                                || (p.CodigoBarras != null && p.CodigoBarras.ToUpper().Contains(termoUpper)));
                        }

                        // Preco sorts highest first. IndiceNoCarrinho puts the most recently added
                        // cart product first and places products outside the cart, ranked -1, last
                        // by description. An unrecognised column name leaves the products in the
                        // order the service returned them.
                        if (_ultimaColunaOrdenacao == nameof(Produto.Descricao))
                            query = query.OrderBy(p => p.Descricao);
                        else if (_ultimaColunaOrdenacao == nameof(Produto.Preco))
                            query = query.OrderByDescending(p => p.Preco);
                        else if (_ultimaColunaOrdenacao == nameof(Produto.CodigoBarras))
                            query = query.OrderBy(p => p.CodigoBarras);
                        else if (_ultimaColunaOrdenacao == "IndiceNoCarrinho")
                        {
                            query = query.OrderByDescending(p => dictIndices.ContainsKey(p.Id ?? "") ? dictIndices[p.Id ?? ""] : -1)
                                         .ThenBy(p => p.Descricao);
                        }

                        // A text search shows at most 100 rows.
                        encontradosExato = query.Take(100).ToList();
                    }

                    // Checked again after the possibly long query, so a search that has been
                    // superseded does not build its view models.
                    if (token.IsCancellationRequested) return null;

                    var listaFinal = new List<ProdutoConsultaViewModel>();

                    foreach (var p in encontradosExato)
                    {
                        // Products not in the cart get quantity 0 and index 0, the same index as
                        // the cart's first line; TemNoCarrinho tells them apart.
                        dictCarrinho.TryGetValue(p.Id ?? "", out decimal qtdNoCarrinho);
                        dictIndices.TryGetValue(p.Id ?? "", out int idxNaVenda);

                        var vm = new ProdutoConsultaViewModel(p, qtdNoCarrinho, idxNaVenda);
                        vm.EstoqueOriginal = EstoqueTurnoCacheService.Instance.ObterOuRegistrarEstoqueAbertura(p.Id ?? "", p.Estoque);

                        // When zero-stock products are hidden, the test uses stock minus the cart
                        // quantity, so a product with 5 in stock and 5 in the cart drops out of
                        // the list.
                        if (_podeExibirEstoqueZero || vm.EstoqueDisponivel > 0)
                        {
                            listaFinal.Add(vm);
                        }
                    }

                    return listaFinal;
                }, token);

                if (token.IsCancellationRequested || produtosProcessados == null) return;

                // Clears and refills ProdutosView through the application dispatcher, the thread
                // WPF expects for changes to collections that a view displays.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProdutosView.Clear();
                    foreach (var vm in produtosProcessados) ProdutosView.Add(vm);
                });
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Stores the column in the shared static fields and re-runs the current search so the new
        /// order takes effect.
        /// </summary>
        public void OrdenarPor(string nomeColuna, ListSortDirection direcao = ListSortDirection.Ascending)
        {
            _ultimaColunaOrdenacao = nomeColuna;
            _ultimaDirecaoOrdenacao = direcao;

            PesquisarAsync(TermoFiltro);
        }

        /// <summary>
        /// Re-reads the zero-stock setting, rebuilds the indexes from the product service and
        /// repeats the current search. A missing or unparsable value counts as true.
        /// </summary>
        public async void RecarregarListaMestra()
        {
            string permitirZero = await DatabaseService.Instance.LerConfigAsync("PermitirVendaEstoqueZero");
            _podeExibirEstoqueZero = bool.TryParse(permitirZero, out bool permite) ? permite : true;

            IndexarProdutosNaMemoria();
            PesquisarAsync(TermoFiltro);
        }

        public void SelecionarProduto()
        {
            if (ProdutoVMSelecionado == null) return;

            // Removing needs no stock check, so any selected row closes the screen.
            if (_operacaoAtual == TipoOperacao.Remover)
            {
                FecharRequisitado?.Invoke();
                return;
            }

            // Unless selling at zero stock is allowed, selection for adding is refused when
            // nothing is left after what the cart already holds.
            if (!_podeExibirEstoqueZero && ProdutoVMSelecionado.EstoqueDisponivel <= 0) return;

            FecharRequisitado?.Invoke();
        }

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returns true only when the upsert finishes without throwing; each failing path shows its
        /// own message box and returns false. It does not reindex, so the list changes only after
        /// RecarregarListaMestra runs.
        /// </summary>
        public async Task<bool> TentarSincronizacaoOnlineAsync()
        {
            if (!ConexaoService.VerificarInternet())
            {
                MessageBox.Show("Sem conexão com a internet.", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var pendentes = await _vendaService.GetVendasPendentesAsync();
            // A null result is treated the same as no pending sales.
            if (pendentes != null && pendentes.Count > 0)
            {
                MessageBox.Show(
                    $"ATENÇÃO: Existem {pendentes.Count} vendas pendentes de envio!\n" +
                    "Você NÃO DEVE atualizar os produtos agora, pois a API pode enviar estoques desatualizados e sobrescrever suas vendas locais.\n" +
                    "Por favor, feche esta tela, finalize as vendas pendentes ou use o menu de sincronização no caixa.",
                    "Proteção de Estoque", MessageBoxButton.OK, MessageBoxImage.Stop);
                return false;
            }

            try
            {
                await _produtoService.SincronizarProdutosModoUpsertAsync();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Não foi possível sincronizar os produtos.\nMotivo: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Loads ProdutoCacheService from the database and leaves this view model's own indexes
        /// untouched.
        /// </summary>
        public async Task RecarregarCacheDoBancoAsync()
        {
            await ProdutoCacheService.Instance.CarregarCacheDoBancoAsync();
        }
    }

    /// <summary>
    /// One row of the lookup grid: the product plus what the current sale already holds of it.
    /// Quantity and cart index are fixed at creation, so a cart change shows only after a new
    /// search.
    /// </summary>
    public class ProdutoConsultaViewModel
    {
        public Produto ProdutoOriginal { get; }
        public decimal QuantidadeNoCarrinho { get; }
        /// <summary>
        /// Set in PesquisarAsync from EstoqueTurnoCacheService; EstoqueDisponivel is computed from
        /// the product's current Estoque instead.
        /// </summary>
        public decimal EstoqueOriginal { get; set; }

        /// <summary>
        /// For example, 10 in stock and 3 in the cart gives 7. The value goes negative when the
        /// cart holds more than the stock.
        /// </summary>
        public decimal EstoqueDisponivel => ProdutoOriginal.Estoque - QuantidadeNoCarrinho;

        public bool TemNoCarrinho => QuantidadeNoCarrinho > 0;
        public int IndiceNoCarrinho { get; }

        public string Id => ProdutoOriginal.Id ?? string.Empty;
        public string Descricao => ProdutoOriginal.Descricao;
        public string CodigoBarras => ProdutoOriginal.CodigoBarras ?? string.Empty;
        public decimal Preco => ProdutoOriginal.Preco;

        public ProdutoConsultaViewModel(Produto produto, decimal quantidadeNoCarrinho, int indiceNoCarrinho)
        {
            ProdutoOriginal = produto;
            QuantidadeNoCarrinho = quantidadeNoCarrinho;
            IndiceNoCarrinho = indiceNoCarrinho;
        }
    }
}
