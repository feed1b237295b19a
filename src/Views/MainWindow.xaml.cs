using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.API;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.ComandaLan;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.Hardware;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Tela de venda: o carrinho da venda em andamento, o total e os atalhos de teclado que levam
    /// às outras telas.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly CultureInfo Brasil = new CultureInfo("pt-BR");

        private readonly DatabaseService _dbService = DatabaseService.Instance;
        private readonly ProdutoService _produtoService = new ProdutoService();
        private readonly VendaService _vendaService = new VendaService();

        // Carrinho da venda em andamento
        private readonly List<ItemVenda> _itensVenda = new List<ItemVenda>();

        // Dados que uma venda refeita traz da venda original para a próxima finalização.
        private string _cpfNota = string.Empty;
        private string _tipoDesconto = string.Empty;
        private decimal _valorDesconto;

        public MainWindow()
        {
            InitializeComponent();
            ItensDataGrid.ItemsSource = _itensVenda;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await RecarregarConfiguracoesVisuaisAsync();

            TxtLoja.Text = await _dbService.LerConfigAsync("NomeFantasia") is { Length: > 0 } loja ? loja : "PDV";
            var sessao = CaixaService.GetSessaoAtual();
            if (sessao != null)
            {
                TxtOperador.Text = $"Operador: {sessao.NomeUsuario}";
                TxtSessao.Text = $"Caixa {sessao.Id} · aberto em {sessao.DataAbertura:dd/MM/yyyy HH:mm}";
            }

            AtualizarCarrinho();
        }

        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F2:
                    e.Handled = true;
                    await ConsultarProdutoAsync(TipoOperacao.Adicionar);
                    break;
                case Key.F3:
                    e.Handled = true;
                    await ConsultarProdutoAsync(TipoOperacao.Remover);
                    break;
                case Key.F4:
                    e.Handled = true;
                    await FinalizarVendaAsync();
                    break;
                case Key.F5:
                    e.Handled = true;
                    await SincronizarPendenciasAsync();
                    break;
                case Key.F6:
                    e.Handled = true;
                    AbrirJanelaModal(new FecharCaixaWindow());
                    break;
                case Key.F8:
                    e.Handled = true;
                    AbrirJanelaModal(new ConfigurarComandaWindow(new ComandaLanCardapioService(), new SetorService(), new ComandaLanMesaCadastroService()));
                    break;
                case Key.F12:
                    e.Handled = true;
                    AbrirJanelaModal(new ConfiguracaoWindow(new ItemVendaPagamento(), new DialogService(), _dbService, new ConfigBalancaService(), _vendaService));
                    break;
            }
        }

        /// <summary>
        /// F2 e F3: abre a consulta de produtos e põe no carrinho (ou tira dele) uma unidade do
        /// produto escolhido.
        /// </summary>
        private async Task ConsultarProdutoAsync(TipoOperacao operacao)
        {
            string idUsuario = await _dbService.LerConfigAsync("IdUsuarioLocal") ?? "0";
            var consulta = new ConsultaProdutosWindow(_produtoService, _vendaService, _itensVenda, string.Empty, operacao, idUsuario);
            if (AbrirJanelaModal(consulta) != true || consulta.ProdutoSelecionado is not Produto produto)
                return;

            var item = _itensVenda.FirstOrDefault(i => i.Produto.Id == produto.Id);
            if (operacao == TipoOperacao.Adicionar)
            {
                if (item != null)
                    item.Quantidade += 1;
                else
                    _itensVenda.Add(new ItemVenda { Descricao = produto.Descricao, Quantidade = 1, ValorUnitario = produto.Preco, Produto = produto });
            }
            else if (item == null)
            {
                NotificationService.ShowWarning($"{produto.Descricao} não está nesta venda.", this);
                return;
            }
            else if (item.Quantidade > 1)
            {
                item.Quantidade -= 1;
            }
            else
            {
                _itensVenda.Remove(item);
            }

            AtualizarCarrinho();
        }

        /// <summary>
        /// F4: forma de pagamento e tipo de emissão, grava a venda no caixa aberto e baixa o
        /// estoque. A fiscal (F) segue para a retaguarda, que devolve a NFC-e para imprimir; aceita,
        /// a venda sai das pendentes. Se o envio falhar, ela fica pendente para reenvio. A
        /// gerencial (G) imprime o cupom pelo roteador de impressão.
        /// </summary>
        private async Task FinalizarVendaAsync()
        {
            if (_itensVenda.Count == 0)
            {
                NotificationService.ShowWarning("Adicione ao menos um produto antes de finalizar a venda.", this);
                return;
            }

            decimal totalAPagar = _itensVenda.Sum(i => i.SubTotal) - _valorDesconto;
            string tipoEmissaoPadrao = await _dbService.LerConfigAsync("TipoEmissaoPadrao") ?? "Perguntar";
            var pagamento = new PagamentoWindow(totalAPagar, tipoEmissaoPadrao);
            if (AbrirJanelaModal(pagamento) != true) return;

            var pagamentos = new List<ItemVendaPagamento> { new ItemVendaPagamento { FormaPagamento = pagamento.FormaPagamento, Valor = totalAPagar } };
            long idVenda;
            try
            {
                idVenda = await _vendaService.SalvarVendaAsync(_itensVenda, pagamento.FormaPagamento, _cpfNota, pagamento.TipoEmissao, _tipoDesconto, _valorDesconto, pagamentos);
            }
            catch (Exception ex)
            {
                NotificationService.ShowError("Não foi possível gravar a venda: " + ex.Message, this);
                return;
            }

            foreach (var item in _itensVenda)
            {
                _produtoService.DecrementarEstoque(CodigoDoProduto(item.Produto), item.Quantidade);
            }

            var itensVendidos = _itensVenda.ToList();
            var cupom = new Venda { Id = idVenda, DataVenda = DateTime.Now, ValorTotal = itensVendidos.Sum(i => i.SubTotal), ValorTotalDesconto = _valorDesconto, CpfNota = _cpfNota };
            _itensVenda.Clear();
            _cpfNota = string.Empty;
            _tipoDesconto = string.Empty;
            _valorDesconto = 0;
            AtualizarCarrinho();

            if (pagamento.TipoEmissao == "F")
            {
                string rpo = await _dbService.LerConfigAsync("RPO") ?? string.Empty;
                string idUsuario = await _dbService.LerConfigAsync("IdUsuarioLocal") ?? "0";
                // Lida de volta do banco, a venda enviada é exatamente a que ficou gravada.
                var venda = (await _vendaService.GetVendasPendentesAsync()).First(v => v.IdVendaLocal == idVenda);

                var (sucesso, _) = await EnviaVendaService.EnviarVendaAsync(SincronizacaoService.MontarEnvio(venda, rpo, idUsuario), true);
                if (sucesso)
                    await _vendaService.MarcarVendaComoSincronizadaAsync(idVenda);
            }
            else
            {
                var (impresso, erro) = await ImpressaoService.RoteadorDeImpressaoAsync(cupom, itensVendidos, pagamentos, "G");
                if (!impresso)
                    NotificationService.ShowWarning($"Venda gravada, mas o cupom não foi impresso.\nMotivo: {erro}", this);
            }
        }

        /// <summary>
        /// F5: envia à retaguarda o que ficou pendente (aberturas, vendas, sangrias e
        /// fechamentos), mostrando o andamento no rodapé.
        /// </summary>
        private async Task SincronizarPendenciasAsync()
        {
            TxtStatus.Text = "Sincronizando pendências...";
            try
            {
                await new SincronizacaoService().SincronizarPendenciasAsync(status => Dispatcher.Invoke(() => TxtStatus.Text = status));
                int pendentes = (await _vendaService.GetVendasPendentesAsync()).Count;
                TxtStatus.Text = pendentes == 0
                    ? $"Sincronizado às {DateTime.Now:HH:mm}."
                    : $"{pendentes} venda(s) ainda pendente(s) · {DateTime.Now:HH:mm}";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Falha na sincronização: " + ex.Message;
            }
        }

        /// <summary>
        /// Abre uma tela por cima da venda, com o fundo escurecido enquanto ela estiver aberta.
        /// </summary>
        private bool? AbrirJanelaModal(Window janela)
        {
            janela.Owner = this;
            ToggleBackdrop(true);
            try
            {
                return janela.ShowDialog();
            }
            finally
            {
                ToggleBackdrop(false);
            }
        }

        /// <summary>
        /// Escurece a tela inteira enquanto um diálogo modal está aberto sobre ela.
        /// </summary>
        public void ToggleBackdrop(bool show)
        {
            ModalBackdrop.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Relê as configurações de aparência (ModoTela e LogoPath) e aplica na hora; chamado
        /// também depois que as configurações são salvas.
        /// </summary>
        public async Task RecarregarConfiguracoesVisuaisAsync()
        {
            string modoTela = await _dbService.LerConfigAsync("ModoTela") ?? "Cheia";
            if (modoTela == "Janela")
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
            }
            else
            {
                // Sai do maximizado antes de tirar a borda, para a janela cobrir a tela toda.
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
            }

            string? logoPath = await _dbService.LerConfigAsync("LogoPath");
            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
            {
                // OnLoad lê o arquivo inteiro agora, sem deixá-lo preso enquanto a tela estiver aberta.
                var logo = new BitmapImage();
                logo.BeginInit();
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.UriSource = new Uri(logoPath);
                logo.EndInit();
                ImgLogo.Source = logo;
                ImgLogo.Visibility = Visibility.Visible;
            }
            else
            {
                ImgLogo.Source = null;
                ImgLogo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Traz de volta ao carrinho uma venda pendente para ser refeita: os itens voltam com o
        /// produto completo do cache, o estoque baixado por ela volta, e a venda antiga é excluída
        /// para não ficar duplicada quando a nova for finalizada.
        /// </summary>
        public async Task RecarregarVendaParaEdicaoAsync(VendaService.VendaPendente venda)
        {
            _itensVenda.Clear();

            foreach (var item in venda.Itens)
            {
                // O item lido do banco traz só o Id e o código de barras do produto.
                var produto = _produtoService.BuscarPorIdApi(item.Produto.Id ?? string.Empty)
                              ?? _produtoService.BuscarPorCodigo(item.Produto.CodigoBarras ?? string.Empty)
                              ?? item.Produto;

                _itensVenda.Add(new ItemVenda
                {
                    Descricao = item.Descricao,
                    Quantidade = item.Quantidade,
                    ValorUnitario = item.ValorUnitario,
                    Produto = produto
                });

                _produtoService.IncrementarEstoque(CodigoDoProduto(produto), item.Quantidade);
            }

            _cpfNota = venda.CpfNota;
            _tipoDesconto = venda.TipoDesconto ?? string.Empty;
            _valorDesconto = venda.ValorDesconto;

            await _vendaService.ExcluirVendaAsync(venda.IdVendaLocal);

            AtualizarCarrinho();
            NotificationService.ShowInfo($"Venda {venda.IdVendaLocal} carregada para ser refeita.", this);
        }

        /// <summary>
        /// Código com que o estoque do produto é baixado e devolvido: o código de barras, ou o Id
        /// quando o produto não tem código.
        /// </summary>
        private static string CodigoDoProduto(Produto produto)
            => string.IsNullOrWhiteSpace(produto.CodigoBarras) ? produto.Id ?? string.Empty : produto.CodigoBarras;

        private void AtualizarCarrinho()
        {
            ItensDataGrid.Items.Refresh();
            TxtQtdItens.Text = _itensVenda.Count.ToString();
            TxtTotal.Text = _itensVenda.Sum(i => i.SubTotal).ToString("C", Brasil);

            if (_itensVenda.Count > 0)
                ItensDataGrid.ScrollIntoView(_itensVenda[^1]);
        }
    }
}
