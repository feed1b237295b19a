/*
 * Tests the menu service used by the tablets on the test database. Menus hold sessions, and
 * sessions hold catalogue products, each with its position, availability, favourite flag and a
 * sector that can be overridden. Products come from ProdutoService upserts. Deleting a row from
 * Produtos leaves an orphan entry that is hidden from lists and comes back if the product is
 * upserted again. ObterCardapioAsync builds the payload for the tablets, which keeps only active
 * menus and sessions and drops orphans.
 */
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.ComandaLan;

namespace PDV_Galdelia.Tests;

public class ComandaLanCardapioTests : BancoDeTeste
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh service.
    /// </summary>
    private readonly ComandaLanCardapioService _cardapio = new();

    /// <summary>
    /// Upserts products priced at 10. It is also used to bring back products that a test deleted.
    /// </summary>
    private static Task Catalogo(params string[] ids) =>
        new ProdutoService().UpsertPaginaProdutosLocalmenteAsync(ids.Select(id => new Produto { Id = id, Descricao = "Produto " + id, Preco = 10m }).ToList());

    private async Task<List<string>> Itens(int sessaoId) =>
        (await _cardapio.ListarItensDaSessaoAsync(sessaoId)).Select(l => l.ProdutoId).ToList();

    /// <summary>
    /// Creates a new menu on every call, so two calls give two menus with one session each.
    /// </summary>
    private async Task<int> SessaoNova(string nome = "Geral") =>
        (await _cardapio.CriarSessaoAsync((await _cardapio.CriarCardapioAsync("Cardápio")).Valor, nome, null, null)).Valor;

    [Fact]
    public async Task CardapioCriadoRenomeadoMovidoDesativadoEExcluidoSoSemSessao()
    {
        // Names are trimmed, and a blank name or a null rename is refused.
        var dia = await _cardapio.CriarCardapioAsync("  Almoço ");
        var noite = await _cardapio.CriarCardapioAsync("Noite");
        Assert.Equal("Digite o nome do cardápio.", (await _cardapio.CriarCardapioAsync("  ")).Erro);
        Assert.False((await _cardapio.RenomearCardapioAsync(dia.Valor, null)).Sucesso);
        Assert.True((await _cardapio.RenomearCardapioAsync(dia.Valor, " Dia ")).Sucesso);

        // Moving "Noite" up by one makes it first, and a second move is refused. The list then
        // reads Noite, Dia.
        Assert.True((await _cardapio.MoverCardapioAsync(noite.Valor, -1)).Sucesso);
        Assert.Equal("Este cardápio já é o primeiro da lista.", (await _cardapio.MoverCardapioAsync(noite.Valor, -1)).Erro);
        Assert.True((await _cardapio.DefinirAtivoCardapioAsync(noite.Valor, false)).Sucesso);
        Assert.Equal(new[] { ("Noite", false), ("Dia", true) }, (await _cardapio.ListarCardapiosAsync()).Select(c => (c.Nome, c.Ativo)));

        var sessao = await _cardapio.CriarSessaoAsync(dia.Valor, "Geral", null, null);
        // A menu with sessions cannot be deleted, and the error counts them.
        Assert.StartsWith("O cardápio ainda tem 1 sessão", (await _cardapio.ExcluirCardapioAsync(dia.Valor)).Erro);
        await _cardapio.ExcluirSessaoAsync(sessao.Valor);
        Assert.True((await _cardapio.ExcluirCardapioAsync(dia.Valor)).Sucesso);
        Assert.Equal("Este cardápio não existe mais.", (await _cardapio.DefinirAtivoCardapioAsync(dia.Valor, true)).Erro);
        Assert.Equal(new[] { "Noite" }, (await _cardapio.ListarCardapiosAsync()).Select(c => c.Nome));
    }

    [Fact]
    public async Task SessaoCriadaEditadaMovidaDesativadaEExcluidaSoVazia()
    {
        Sql("INSERT INTO Setores (Id, Nome) VALUES (5, 'Cozinha')");
        await Catalogo("A");
        var cardapio = (await _cardapio.CriarCardapioAsync("Cardápio")).Valor;
        // An empty icon and sector 0 are accepted. The list below shows them as a null icon and
        // "não imprime".
        var bebidas = (await _cardapio.CriarSessaoAsync(cardapio, "Bebidas", "", 0)).Valor;
        var pratos = (await _cardapio.CriarSessaoAsync(cardapio, "Pratos", null, null)).Valor;
        Assert.Equal("Digite o nome da sessão.", (await _cardapio.CriarSessaoAsync(cardapio, " ", null, null)).Erro);
        // Sector 9 does not exist in Setores, so it is refused.
        Assert.Equal("O setor escolhido não está cadastrado.", (await _cardapio.CriarSessaoAsync(cardapio, "Bar", null, 9)).Erro);

        // Name and icon are trimmed, and the sector becomes 5 (Cozinha).
        Assert.True((await _cardapio.AtualizarSessaoAsync(pratos, " Pratos quentes ", " 🍲 ", 5)).Sucesso);
        Assert.True((await _cardapio.MoverSessaoAsync(pratos, -1)).Sucesso);
        Assert.Equal("Esta sessão já é a última da lista.", (await _cardapio.MoverSessaoAsync(bebidas, 1)).Erro);
        Assert.True((await _cardapio.DefinirAtivoSessaoAsync(bebidas, false)).Sucesso);
        await _cardapio.PosicionarProdutosAsync(bebidas, new[] { "A" });

        // Titulo puts the icon in front and adds "(desativada)" at the end. Detalhe gives the
        // product count or "vazia", then the sector name or "não imprime" for sector 0, then the
        // disabled flag. Pratos is listed first because it was moved up.
        Assert.Equal(new[]
        {
            ("Pratos quentes", "🍲 Pratos quentes", "vazia · setor Cozinha", "🍲", (int?)5),
            ("Bebidas", "Bebidas (desativada)", "1 produto · não imprime · desativada", null, 0)
        }, (await _cardapio.ListarSessoesAsync(cardapio)).Select(s => (s.Nome, s.Titulo, s.Detalhe, s.Icone, s.SetorId)));

        // A session is deleted only when empty. After that, a second delete finds nothing.
        Assert.StartsWith("A sessão ainda tem 1 produto", (await _cardapio.ExcluirSessaoAsync(bebidas)).Erro);
        await _cardapio.RemoverDaSessaoAsync(new[] { "A" });
        Assert.True((await _cardapio.ExcluirSessaoAsync(bebidas)).Sucesso);
        Assert.Equal("Esta sessão não existe mais.", (await _cardapio.ExcluirSessaoAsync(bebidas)).Erro);
    }

    [Fact]
    public async Task ProdutoEntraNoFimDaSessaoEMudaDeOutraGuardandoOsSinais()
    {
        await Catalogo("A", "B", "C", "D");
        var primeira = await SessaoNova();
        var outra = await SessaoNova("Outra");

        // Worked: A, B, A, SUMIU places 2 products. The repeated A counts once, and SUMIU is
        // skipped because it is not in the catalogue.
        Assert.Equal(2, (await _cardapio.PosicionarProdutosAsync(primeira, new[] { "A", "B", "A", "SUMIU" })).Valor);
        Assert.Equal(new[] { "C", "D" }, (await _cardapio.ListarSemSessaoAsync()).Select(l => l.ProdutoId));
        await _cardapio.DefinirFavoritoAsync(new[] { "B" }, true);

        // B leaves the first session for the other one and keeps its favourite flag. Placing B
        // there again changes nothing and returns 0.
        Assert.Equal(2, (await _cardapio.PosicionarProdutosAsync(outra, new List<string> { "C", "B" })).Valor);
        Assert.Equal(0, (await _cardapio.PosicionarProdutosAsync(outra, new[] { "B" })).Valor);
        Assert.Equal(new[] { "A" }, await Itens(primeira));
        Assert.Equal(new[] { ("C", false), ("B", true) }, (await _cardapio.ListarItensDaSessaoAsync(outra)).Select(l => (l.ProdutoId, l.Favorito)));
        // A session id that does not exist is refused.
        Assert.Equal("Esta sessão não existe mais.", (await _cardapio.PosicionarProdutosAsync(-1, new[] { "D" })).Erro);
    }

    [Fact]
    public async Task ItemSobeDesceFicaIndisponivelFavoritoGanhaEPerdeSetorESaiDoCardapio()
    {
        Sql("INSERT INTO Setores (Id, Nome) VALUES (3, 'Bar')");
        await Catalogo("A", "B", "C");
        var cardapio = (await _cardapio.CriarCardapioAsync("Cardápio")).Valor;
        var sessao = (await _cardapio.CriarSessaoAsync(cardapio, "Geral", null, 0)).Valor;
        await _cardapio.PosicionarProdutosAsync(sessao, new[] { "A", "B", "C" });

        // Moving C up by one swaps it with B: A, B, C becomes A, C, B.
        Assert.True((await _cardapio.MoverItemAsync("C", -1)).Sucesso);
        Assert.Equal(new[] { "A", "C", "B" }, await Itens(sessao));
        Assert.Equal("Este produto já é o primeiro da sessão.", (await _cardapio.MoverItemAsync("A", -1)).Erro);
        // A product in no session cannot be moved.
        Assert.Equal("Este produto não está mais no cardápio.", (await _cardapio.MoverItemAsync("Z", 1)).Erro);

        Assert.Equal(2, (await _cardapio.DefinirDisponivelAsync(new[] { "A", "B" }, false)).Valor);
        Assert.Equal(1, (await _cardapio.DefinirFavoritoAsync(new[] { "C" }, true)).Valor);
        // The flags change without changing the order: A and B become unavailable and C becomes a
        // favourite.
        Assert.Equal(new[] { ("A", false, false), ("C", true, true), ("B", false, false) },
            (await _cardapio.ListarItensDaSessaoAsync(sessao)).Select(l => (l.ProdutoId, l.Disponivel, l.Favorito)));

        // A sector override must exist in Setores.
        Assert.Equal(1, (await _cardapio.DefinirSetorOverrideAsync(new[] { "A" }, 3)).Valor);
        Assert.Equal("O setor escolhido não está cadastrado.", (await _cardapio.DefinirSetorOverrideAsync(new[] { "A" }, 8)).Erro);
        // In the tablet payload, A shows its override 3 while the others fall back to the
        // session's sector 0. Clearing the override with null brings A back to 0.
        Assert.Equal(new int?[] { 3, 0, 0 }, await SetoresNoTablet());
        await _cardapio.DefinirSetorOverrideAsync(new[] { "A" }, null);
        Assert.Equal(new int?[] { 0, 0, 0 }, await SetoresNoTablet());

        // Removed products go back to the list of products with no session.
        Assert.Equal(2, (await _cardapio.RemoverDaSessaoAsync(new[] { "A", "B" })).Valor);
        Assert.Equal(new[] { "C" }, await Itens(sessao));
        Assert.Equal(new[] { "A", "B" }, (await _cardapio.ListarSemSessaoAsync()).Select(l => l.ProdutoId));
    }

    /// <summary>
    /// Single assumes the payload holds exactly one menu with exactly one session.
    /// </summary>
    private async Task<IEnumerable<int?>> SetoresNoTablet() =>
        (await _cardapio.ObterCardapioAsync()).Cardapios!.Single().Sessoes.Single().Itens.Select(i => i.SetorId);

    [Fact]
    public async Task OrfaoSomeDasListasVoltaComOProdutoEERemovidoOuExcluidoComASessao()
    {
        await Catalogo("A", "B");
        var sessao = await SessaoNova();
        await _cardapio.PosicionarProdutosAsync(sessao, new[] { "A", "B" });

        // After the product row is deleted, the entry is counted as an orphan and left out of the
        // items and of QtdItens. Upserting the product again restores it in its old place, before
        // B.
        Sql("DELETE FROM Produtos WHERE IdApi = 'A'");
        Assert.Equal(1, await _cardapio.ContarOrfaosAsync());
        Assert.Equal(new[] { "B" }, await Itens(sessao));
        Assert.Equal(1, (await _cardapio.ListarSessoesAsync((await _cardapio.ListarCardapiosAsync())[0].Id)).Single().QtdItens);
        await Catalogo("A");
        Assert.Equal(new[] { "A", "B" }, await Itens(sessao));

        Sql("DELETE FROM Produtos WHERE IdApi = 'A'");
        // RemoverOrfaosAsync deletes the entry itself, so when A returns to the catalogue it has
        // no session.
        Assert.Equal(1, (await _cardapio.RemoverOrfaosAsync()).Valor);
        await Catalogo("A");
        Assert.Equal(new[] { "A" }, (await _cardapio.ListarSemSessaoAsync()).Select(l => l.ProdutoId));

        Sql("DELETE FROM Produtos WHERE IdApi = 'B'");
        // A session whose only entry is an orphan can be deleted, and the orphan goes with it.
        Assert.True((await _cardapio.ExcluirSessaoAsync(sessao)).Sucesso);
        Assert.Equal(0, await _cardapio.ContarOrfaosAsync());
    }

    [Fact]
    public async Task TabletRecebeSoOQueEstaAtivoSemOrfaosEComIndisponivelMarcado()
    {
        await Catalogo("A", "B", "C", "D", "E");
        var ativo = (await _cardapio.CriarCardapioAsync("Dia")).Valor;
        var geral = (await _cardapio.CriarSessaoAsync(ativo, "Geral", "☕", null)).Valor;
        var desativada = (await _cardapio.CriarSessaoAsync(ativo, "Oculta", null, null)).Valor;
        var inativo = (await _cardapio.CriarCardapioAsync("Noite")).Valor;
        var daNoite = (await _cardapio.CriarSessaoAsync(inativo, "Bar", null, null)).Valor;
        await _cardapio.PosicionarProdutosAsync(geral, new[] { "A", "B", "E" });
        await _cardapio.PosicionarProdutosAsync(desativada, new[] { "C" });
        await _cardapio.PosicionarProdutosAsync(daNoite, new[] { "D" });
        await _cardapio.DefinirAtivoSessaoAsync(desativada, false);
        await _cardapio.DefinirAtivoCardapioAsync(inativo, false);
        await _cardapio.DefinirDisponivelAsync(new[] { "B" }, false);
        Sql("DELETE FROM Produtos WHERE IdApi = 'E'");

        // Only the active menu "Dia" and its active session are sent. Orphan E is dropped, while
        // unavailable B is still sent with Disponivel false.
        var cardapio = Assert.Single((await _cardapio.ObterCardapioAsync()).Cardapios!);
        var sessao = Assert.Single(cardapio.Sessoes);
        Assert.Equal(("Dia", true, "Geral", "☕", true), (cardapio.Nome, cardapio.Ativo, sessao.Nome, sessao.Icone, sessao.Ativo));
        Assert.Equal(new[] { ("A", "Produto A", 10m, true), ("B", "Produto B", 10m, false) },
            sessao.Itens.Select(i => (i.ProdutoId, i.Descricao, i.Preco, i.Disponivel)));
    }
}
