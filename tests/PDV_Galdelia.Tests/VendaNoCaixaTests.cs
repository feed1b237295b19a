/*
 * Replays the sale screen's steps without the UI: saving a cart, lowering stock per item, and
 * building the upload payload. It also covers reversing a pending sale back into stock before
 * deleting it. A last test checks the per-shift opening-stock cache under concurrent calls.
 */
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.API;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Tests;

/// <summary>
/// A venda como a tela de venda a finaliza (F4) e a refaz (venda pendente de volta ao carrinho).
/// </summary>
public class VendaNoCaixaTests : BancoDeTeste
{
    private readonly ProdutoService _produtos = new();
    private readonly VendaService _vendas = new();

    /// <summary>
    /// The cart holds 10 bread at 0.75 = 7.50 plus one cake at 18, for a total of 25.50; the cake
    /// has no barcode.
    /// </summary>
    private async Task<List<ItemVenda>> CarrinhoAsync()
    {
        await _produtos.UpsertPaginaProdutosLocalmenteAsync(new()
        {
            new Produto { Id = "101", Descricao = "PAO FRANCES", CodigoBarras = "789101", Preco = 0.75m, Estoque = 100 },
            new Produto { Id = "121", Descricao = "BOLO CASEIRO", Preco = 18m, Estoque = 5 }
        });
        // Lookups read the in-memory cache, so it must be reloaded after the upsert.
        await ProdutoCacheService.Instance.CarregarCacheDoBancoAsync();
        var pao = _produtos.BuscarPorIdApi("101");
        var bolo = _produtos.BuscarPorIdApi("121");
        return new()
        {
            new ItemVenda { Descricao = pao.Descricao, Quantidade = 10, ValorUnitario = pao.Preco, Produto = pao },
            new ItemVenda { Descricao = bolo.Descricao, Quantidade = 1, ValorUnitario = bolo.Preco, Produto = bolo }
        };
    }

    // Os passos do F4: grava com um pagamento do total e baixa o estoque pelo código (ou Id).
    private async Task<long> FinalizarAsync(List<ItemVenda> carrinho, string forma, string tipo)
    {
        // A single payment covers the summed item subtotals, here 25.50.
        var pagamentos = new List<ItemVendaPagamento> { new() { FormaPagamento = forma, Valor = carrinho.Sum(i => i.SubTotal) } };
        long id = await _vendas.SalvarVendaAsync(carrinho, forma, "", tipo, "", 0m, pagamentos);
        foreach (var item in carrinho)
            _produtos.DecrementarEstoque(string.IsNullOrWhiteSpace(item.Produto.CodigoBarras) ? item.Produto.Id! : item.Produto.CodigoBarras, item.Quantidade);
        return id;
    }

    [Fact]
    public async Task VendaFinalizadaGravaBaixaEstoqueEFicaPendenteProntaParaEnvio()
    {
        await AbrirCaixaAsync(50m);
        long id = await FinalizarAsync(await CarrinhoAsync(), "17", "F");

        // Stock drops to 100 − 10 = 90 and 5 − 1 = 4.
        Assert.Equal(90m, _produtos.BuscarPorIdApi("101")!.Estoque);
        Assert.Equal(4m, _produtos.BuscarPorIdApi("121")!.Estoque);
        var pendente = Assert.Single(await _vendas.GetVendasPendentesAsync());
        Assert.Equal(id, pendente.IdVendaLocal);

        // Builds the upload payload from the pending sale plus the RPO and user id passed in.
        var envio = SincronizacaoService.MontarEnvio(pendente, "1001", "7");
        Assert.Equal(("1001", id.ToString(), "7", "F", 25.50m), (envio.Rpo, envio.IdVenda, envio.IdUsuario, envio.TipoVenda, envio.ValorTotal));
        // Items are ordered by product id so the check does not depend on stored item order.
        Assert.Equal(new[] { ("101", (decimal?)10m, (decimal?)0.75m), ("121", 1m, 18m) },
            envio.Itens.OrderBy(i => i.IdProduto).Select(i => (i.IdProduto, i.Quantidade, i.ValorItem)));
        Assert.Equal(("17", 25.50m), (envio.Financeiro.Single().FormaPagamento, envio.Financeiro.Single().Valor));
    }

    [Fact]
    public async Task VendaRefeitaDevolveEstoqueEApagaAPendenteAntiga()
    {
        await AbrirCaixaAsync(50m);
        await FinalizarAsync(await CarrinhoAsync(), "01", "G");
        var pendente = Assert.Single(await _vendas.GetVendasPendentesAsync());

        // Os passos de MainWindow.RecarregarVendaParaEdicaoAsync.
        foreach (var item in pendente.Itens)
        {
            // The product is looked up by Id first and by barcode second. Stock goes back by
            // barcode, or by Id when the barcode is blank, mirroring the decrement.
            var produto = _produtos.BuscarPorIdApi(item.Produto.Id!) ?? _produtos.BuscarPorCodigo(item.Produto.CodigoBarras!);
            _produtos.IncrementarEstoque(string.IsNullOrWhiteSpace(produto.CodigoBarras) ? produto.Id! : produto.CodigoBarras, item.Quantidade);
        }
        // Stock is restored before the sale is deleted, which returns both counts to 100 and 5, in
        // memory and in the table.
        await _vendas.ExcluirVendaAsync(pendente.IdVendaLocal);

        Assert.Equal((100m, 5m), (_produtos.BuscarPorIdApi("101")!.Estoque, _produtos.BuscarPorIdApi("121")!.Estoque));
        Assert.Equal(new[] { 100m }, await Db.ConsultarAsync<decimal>("SELECT Estoque FROM Produtos WHERE IdApi = '101'"));
        Assert.Empty(await _vendas.GetVendasPendentesAsync());
    }

    [Fact]
    public void EstoqueDoTurnoGuardaOPrimeiroValorAteOTurnoAcabar()
    {
        // The cache is a shared instance, so it is cleared before the test and no id starts out
        // registered.
        var turno = EstoqueTurnoCacheService.Instance;
        turno.LimparTurno();

        var lidos = new decimal[50];
        // Fifty parallel first calls offer different values, yet all must read back one value, so
        // each id is registered only once.
        Parallel.For(0, lidos.Length, i => lidos[i] = turno.ObterOuRegistrarEstoqueAbertura("101", 100 + i));
        Assert.Single(lidos.Distinct());
        // Later offers are ignored until the shift is cleared.
        Assert.Equal(lidos[0], turno.ObterOuRegistrarEstoqueAbertura("101", 7m));
        Assert.Equal(3m, turno.ObterOuRegistrarEstoqueAbertura("121", 3m));

        turno.LimparTurno();
        // After clearing, the next offered value is registered.
        Assert.Equal(7m, turno.ObterOuRegistrarEstoqueAbertura("101", 7m));
    }
}
