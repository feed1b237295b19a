/*
 * Covers ProdutoService's local catalogue: upserting product pages into the database, looking
 * products up through the in-memory product cache, and moving stock in both places. It also covers
 * the separate critical-stock flag cache.
 */
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Tests;

public class ProdutoTests : BancoDeTeste
{
    private readonly ProdutoService _produtos = new();

    [Fact]
    public async Task PaginaGravaOPrimeiroDeCadaIdLimpaCodigoEmBrancoEAtualizaNaProxima()
    {
        // Within one page, the first row for each Id wins. Barcodes are trimmed, and a
        // whitespace-only barcode becomes null. The next call then updates row A by its Id.
        await _produtos.UpsertPaginaProdutosLocalmenteAsync(new()
        {
            new Produto { Id = "A", Descricao = "CAFE", CodigoBarras = " 789001 ", Preco = 12.50m, Estoque = 4 },
            new Produto { Id = "A", Descricao = "CAFE REPETIDO", CodigoBarras = "000", Preco = 1m, Estoque = 1 },
            new Produto { Id = "B", Descricao = "ACUCAR", CodigoBarras = "   ", Preco = 5m, Estoque = 0 }
        });
        await _produtos.UpsertPaginaProdutosLocalmenteAsync(new() { new Produto { Id = "A", Descricao = "CAFE 500G", CodigoBarras = "789001", Preco = 13m, Estoque = 6 } });

        var linhas = (await Db.ConsultarAsync<Produto>("SELECT IdApi AS Id, Descricao, CodigoBarras, Preco, Estoque FROM Produtos ORDER BY IdApi")).ToList();
        Assert.Equal(new (string?, string, string?, decimal, decimal)[] { ("A", "CAFE 500G", "789001", 13m, 6m), ("B", "ACUCAR", null, 5m, 0m) },
            linhas.Select(p => (p.Id, p.Descricao, p.CodigoBarras, p.Preco, p.Estoque)));
    }

    [Fact]
    public async Task CacheAchaPorCodigoOuIdEEstoqueBaixaESobeNoBancoENaMemoria()
    {
        await _produtos.UpsertPaginaProdutosLocalmenteAsync(new()
        {
            new Produto { Id = "A1", Descricao = "CAFE", CodigoBarras = "789001", Preco = 12.50m, Estoque = 10 },
            new Produto { Id = "B2", Descricao = "ACUCAR", Preco = 5m, Estoque = 3 }
        });
        // Lookups read memory, so the cache must be reloaded from the database after the upsert.
        await ProdutoCacheService.Instance.CarregarCacheDoBancoAsync();

        Assert.Equal("A1", _produtos.BuscarPorCodigo("789001")?.Id);
        // Barcode lookup falls back to the Id and ignores case there, while BuscarPorIdApi needs
        // the exact case.
        Assert.Equal("B2", _produtos.BuscarPorCodigo("b2")?.Id);
        Assert.Null(_produtos.BuscarPorIdApi("b2"));
        Assert.Equal("ACUCAR", _produtos.BuscarPorIdApi("B2")?.Descricao);
        Assert.Null(_produtos.BuscarPorCodigo("  "));

        // Stock is moved by barcode: 10 − 3 + 1 = 8, expected in both the cache and the persisted
        // row.
        _produtos.DecrementarEstoque("789001", 3);
        _produtos.IncrementarEstoque("789001", 1);

        Assert.Equal(8m, _produtos.BuscarPorCodigo("789001")!.Estoque);
        Assert.Equal(8m, (await Db.ConsultarAsync<decimal>("SELECT Estoque FROM Produtos WHERE IdApi = 'A1'")).Single());
    }

    [Fact]
    public void EstoqueCriticoMarcaZeradosEDesmarcaQuandoVoltam()
    {
        // The cache is a shared instance, so it is cleared before use.
        var cache = EstoqueCriticoCacheService.Instance;
        cache.LimparCache();

        // Zero and negative stock count as critical; positive stock does not.
        cache.AtualizarCache(new() { new Produto { Id = "A", Estoque = 0 }, new Produto { Id = "B", Estoque = -2 }, new Produto { Id = "C", Estoque = 5 } });
        Assert.Equal(new[] { true, true, false }, new[] { "A", "B", "C" }.Select(cache.TemEstoqueCritico));

        // This update lists only A, yet B keeps its flag, so updates merge into the cache rather
        // than replace it.
        cache.AtualizarCache(new() { new Produto { Id = "A", Estoque = 1 } });
        Assert.False(cache.TemEstoqueCritico("A"));
        Assert.True(cache.TemEstoqueCritico("B"));

        cache.LimparCache();
        Assert.False(cache.TemEstoqueCritico("B"));
    }
}
