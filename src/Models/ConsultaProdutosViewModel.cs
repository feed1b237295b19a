namespace PDV_Galdelia.Models
{
    using PDV_Galdelia.Models.Entities;
    using PDV_Galdelia.Services;
    using PDV_Galdelia.Services.Business;
    using PDV_Galdelia.Services.Data;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks; // Necessário para async
    using System.Windows.Data; // Necessário para CollectionViewSource

    /// <summary>
    /// Product lookup list shown over a master collection, with text filtering, sorting and stock
    /// checks on selection.
    /// </summary>
    public class ConsultaProdutosViewModel : INotifyPropertyChanged
    {
        #region Campos Privados

        private readonly ProdutoService _produtoService;
        private readonly List<ItemVenda> _itensDaVenda;
        private readonly TipoOperacao _operacaoAtual; // Operação atual, usada na lógica interna do ViewModel

        // Lista mestra que armazena todos os produtos carregados
        private readonly ObservableCollection<ProdutoConsultaViewModel> _listaMestraProdutos;
        private ProdutoConsultaViewModel _produtoVMSelecionado;
        #endregion

        #region Eventos

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action FecharRequisitado;

        #endregion

        #region Propriedades Públicas

        // A view de coleção que será exibida no DataGrid
        public ICollectionView ProdutosView { get; }

        // Card que representa o produto selecionado
        public ProdutoConsultaViewModel ProdutoVMSelecionado
        {
            get => _produtoVMSelecionado;
            set
            {
                _produtoVMSelecionado = value;
                OnPropertyChanged(nameof(ProdutoVMSelecionado));
            }
        }

        // Propriedade para manter a compatibilidade com o código existente que busca o Produto original
        public Produto ProdutoSelecionado => ProdutoVMSelecionado?.ProdutoOriginal;

        // Propriedade que aciona o filtro
        public string TermoFiltro
        {
            get => _termoFiltro;
            set
            {
                _termoFiltro = value;
                OnPropertyChanged(nameof(TermoFiltro));
                // Refresh reruns the filter over the whole master list on every keystroke.
                ProdutosView.Refresh(); // Aciona o filtro a cada digitação
            }
        }

        // Armazena o TermoFiltro usado no binding.
        private string _termoFiltro = string.Empty;

        // Flag para controlar se a configuração atual permite exibir produtos esgotados.
        private bool _podeExibirEstoqueZero = true;

        #endregion

        #region Construtor

        public ConsultaProdutosViewModel(
            ProdutoService produtoService,
            List<ItemVenda> itensDaVenda,
            string termoDeBuscaInicial,
            TipoOperacao operacao)
        {
            _produtoService = produtoService;
            _itensDaVenda = itensDaVenda;
            _operacaoAtual = operacao; // Mantém o armazenamento do enum

            // Popula a lista mestra com os produtos do serviço.
            // A lista pode ser recarregada depois via RecarregarListaMestra.
            var produtos = produtoService.GetProdutos();
            // The constructor loads every product and never applies the zero-stock rule; only
            // RecarregarListaMestra hides items with no stock.
            _listaMestraProdutos = new ObservableCollection<ProdutoConsultaViewModel>(
                produtos.Select(p => new ProdutoConsultaViewModel(p, _itensDaVenda))
            );

            // Configura a View
            ProdutosView = CollectionViewSource.GetDefaultView(_listaMestraProdutos);
            // The view wraps the master collection, so later Clear and Add calls show up in the
            // grid.
            ProdutosView.Filter = item => item is ProdutoConsultaViewModel produtoVM && FiltrarProdutos(produtoVM);

            // Inicializa o filtro com o termo de busca da NewSaleWindow
            TermoFiltro = termoDeBuscaInicial;

            // Ordena por padrão
            OrdenarPor(nameof(Produto.Descricao));
        }
        #endregion

        #region Métodos

        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Verifica conectividade e executa o UPSERT na API para buscar novidades.
        /// </summary>
        /// <returns>Task&lt;bool&gt; indicando se a tentativa foi bem-sucedida ou não (por ter internet).</returns>
        public async Task<bool> TentarSincronizacaoOnlineAsync()
        {
            // Se não houver internet, pula para usar o cache offline.
            if (!ConexaoService.VerificarInternet())
            {
                return false;
            }

            // Se houver internet, executa a sincronização (Upsert).
            try
            {
                await _produtoService.SincronizarProdutosModoUpsertAsync();
                return true;
            }
            catch (Exception)
            {
                // Falhas de rede ou API: usa o cache anterior.
                return false;
            }
        }

        /// <summary>
        /// Recarrega a Cache do banco de dados local para refletir a última sincronização.
        /// </summary>
        public async Task RecarregarCacheDoBancoAsync()
        {
            await ProdutoCacheService.Instance.CarregarCacheDoBancoAsync();
        }

        // Método para ser chamado após a sincronização de rede
        public async void RecarregarListaMestra()
        {
            // Carrega a configuração de controle de estoque
            var configValor = await DatabaseService.Instance.LerConfigAsync("PermitirVendaEstoqueZero");
            // A missing or unreadable setting defaults to true, which shows every product.
            _podeExibirEstoqueZero = bool.TryParse(configValor, out bool permite) ? permite : true;

            // Acessa a lista pública do serviço
            var produtos = _produtoService.GetProdutos();

            // Clears and refills the same collection rather than replacing it, since ProdutosView
            // stays bound to this instance.
            _listaMestraProdutos.Clear();
            foreach (var p in produtos)
            {
                var produtoVM = new ProdutoConsultaViewModel(p, _itensDaVenda);
                if (_podeExibirEstoqueZero || produtoVM.EstoqueDisponivel > 0)
                {
                    _listaMestraProdutos.Add(produtoVM);
                }
            }

            // Força o refresh da View para garantir que os filtros atuais sejam reaplicados.
            ProdutosView.Refresh();
        }

        /// <summary>
        /// Tenta retornar o produto selecionado para a tela de chamada.
        /// </summary>
        public void SelecionarProduto()
        {
            // Without a selection nothing happens, and FecharRequisitado is not raised.
            if (ProdutoVMSelecionado == null)
            {
                return; // Nenhuma linha selecionada
            }

            // Se a operação é Remover, ignora as validações de estoque e permite a seleção.
            if (_operacaoAtual == TipoOperacao.Remover)
            {
                // Removing an item does not depend on stock, so the stock check is skipped.
                FecharRequisitado?.Invoke();
                return;
            }

            // Para ADICIONAR ou ALTERAR:
            // Verifica se o item está disponível para seleção (estoque > 0)
            if (ProdutoVMSelecionado.EstoqueDisponivel <= 0)
            {
                // With no stock the window stays open and no event is raised.
                return;
            }

            // A tela de chamada é responsável por processar o resultado.
            FecharRequisitado?.Invoke();
        }

        /// <summary>
        /// Método que aplica o filtro dinâmico na propriedade TermoFiltro.
        /// </summary>
        private bool FiltrarProdutos(ProdutoConsultaViewModel produtoVM)
        {
            if (string.IsNullOrWhiteSpace(TermoFiltro))
            {
                return true;
            }

            // Both sides are upper-cased, so matching ignores case. Descricao and Id are used
            // without a null check, so a null in either throws.
            var filtroUpper = TermoFiltro.ToUpper();

            // Filtra pelo ViewModel
            return produtoVM.Descricao.ToUpper().Contains(filtroUpper)
                   || (produtoVM.CodigoBarras != null && produtoVM.CodigoBarras.ToUpper().Contains(filtroUpper))
                   || produtoVM.Id.ToUpper().Contains(filtroUpper);
        }

        /// <summary>
        /// Aplica a ordenação com base no nome da coluna (usado ao clicar no cabeçalho do DataGrid).
        /// </summary>
        public void OrdenarPor(string nomeColuna)
        {
            // Limpa ordenações
            ProdutosView.SortDescriptions.Clear();

            // O nome da propriedade é o nome da coluna (Descricao, CodigoBarras, EstoqueDisponivel, PrecoExibicao)
            ProdutosView.SortDescriptions.Add(new SortDescription(nomeColuna, ListSortDirection.Ascending));
        }

        #endregion
    }
}
