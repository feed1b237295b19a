/*
 * Drives login and catalogue synchronisation through ProdutoService against the test back office
 * of the base class. It then inspects what landed in the local settings table, the local product
 * table and the critical-stock cache.
 */
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Tests;

/// <summary>Login do início e sincronização do catálogo contra o stand-in da retaguarda.</summary>
public class LoginRetaguardaTests : RetaguardaDeTeste
{
    private readonly ProdutoService _produtos = new();

    /// <summary>
    /// Aliases IdApi to Id so the rows map onto Produto, and orders them so expectations can
    /// compare by position.
    /// </summary>
    private async Task<List<Produto>> ProdutosLocaisAsync() =>
        (await Db.ConsultarAsync<Produto>("SELECT IdApi AS Id, Descricao, CodigoBarras, Preco, Estoque FROM Produtos ORDER BY IdApi")).ToList();

    [Fact]
    public async Task LoginAceitoGuardaCredenciaisEmpresaEPrimeiraPagina()
    {
        // A null return means the login was accepted; a refused login returns the back office's
        // message instead.
        Assert.Null(await _produtos.EfetuarLoginAsync("1001", "maria", "1234", 100m));

        var chaves = new[] { "RPO", "UltimoUsuario", "SenhaHashLocal", "IdUsuarioLocal", "NomeFantasia", "Cnpj", "ChavePix" };
        var lidas = new List<string?>();
        foreach (var chave in chaves) lidas.Add(await Db.LerConfigAsync(chave));
        // The password is stored as the fixed hash string shown, not as typed.
        Assert.Equal(new[] { "1001", "maria", "03ac674216f3e15c761ee1a5e255f067953623c8b388b4459e13f978d7c846f4", "7", "Padaria Pão Dourado", "12.345.678/0001-90", "financeiro@paodourado.example" }, lidas);

        var locais = await ProdutosLocaisAsync();
        // Login stores only the first catalogue page: ten products, ids 101 to 110.
        Assert.Equal(Enumerable.Range(101, 10).Select(i => i.ToString()), locais.Select(p => p.Id));
        Assert.Equal(("Pão francês (kg)", "7891000001011", 16.90m, 25.5m), (locais[0].Descricao, locais[0].CodigoBarras, locais[0].Preco, locais[0].Estoque));
    }

    [Fact]
    public async Task LoginRecusadoDevolveOErroDaRetaguardaENaoGuardaNada()
    {
        Assert.Equal("Usuário ou senha inválidos.", await _produtos.EfetuarLoginAsync("1001", "maria", "errada", 0m));
        Assert.Equal("RPO não encontrado.", await _produtos.EfetuarLoginAsync("9999", "maria", "1234", 0m));

        // A refused login leaves both the settings table and the product table empty.
        Assert.Empty(await Db.ConsultarAsync<string>("SELECT Chave FROM Configuracoes"));
        Assert.Empty(await ProdutosLocaisAsync());
    }

    [Fact]
    public async Task CatalogoTrazTodasAsPaginasAtualizaOQueMudouEMarcaEstoqueCritico()
    {
        await _produtos.EfetuarLoginAsync("1001", "joao", "4321", 0m);
        // Local product 101 is altered so the sync can be seen overwriting it with the back
        // office's price and stock.
        Sql("UPDATE Produtos SET Preco = 1, Estoque = 99 WHERE IdApi = '101'");

        await _produtos.SincronizarProdutosModoUpsertAsync();

        var locais = await ProdutosLocaisAsync();
        // A full sync walks every page and reaches 25 products.
        Assert.Equal(Enumerable.Range(101, 25).Select(i => i.ToString()), locais.Select(p => p.Id));
        Assert.Equal((16.90m, 25.5m), (locais[0].Preco, locais[0].Estoque));
        // Blank barcodes from the back office are stored as null.
        Assert.Equal(new string?[] { null, null }, locais.Where(p => p.Id is "121" or "122").Select(p => p.CodigoBarras));
        var cache = EstoqueCriticoCacheService.Instance;
        // The sync also fills the critical-stock cache from the products it fetched.
        Assert.Equal(new[] { true, true, true, false, false }, new[] { "104", "117", "123", "101", "125" }.Select(cache.TemEstoqueCritico));
    }
}
