/*
 * Covers VendaService's local sales: saving inside an open session, reading pending and
 * per-session sales, marking sales synced, and deleting them. Saving without an open session must
 * fail.
 */
using System.Text.Json;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;

namespace PDV_Galdelia.Tests;

public class VendaTests : BancoDeTeste
{
    private readonly VendaService _vendas = new();

    private static List<ItemVenda> Itens() => new()
    {
        new ItemVenda { Descricao = "ARROZ 5KG", Quantidade = 2, ValorUnitario = 25.50m },
        new ItemVenda { Descricao = "FEIJAO 1KG", Quantidade = 1, ValorUnitario = 8.00m }
    };

    [Fact]
    public async Task VendaSalvaFicaPendenteComItensEPagamentosAteSerSincronizada()
    {
        var sessao = await AbrirCaixaAsync(100m);
        // Two products share the sold description; the item should link to P1 only.
        await new ProdutoService().UpsertPaginaProdutosLocalmenteAsync(new()
        {
            new Produto { Id = "P1", Descricao = "ARROZ 5KG", CodigoBarras = "789", Preco = 25.50m, Estoque = 10 },
            // Mesma descrição: o item vendido continua sendo um só.
            new Produto { Id = "P2", Descricao = "ARROZ 5KG", CodigoBarras = "790", Preco = 25.50m, Estoque = 10 }
        });
        var pagamentos = new List<ItemVendaPagamento> { new() { FormaPagamento = "01", Valor = 30m }, new() { FormaPagamento = "03", Valor = 29m } };

        // The item total is 2 × 25.50 + 8 = 59; the discount of 2 is stored separately, not
        // subtracted.
        long id = await _vendas.SalvarVendaAsync(Itens(), "01", "123.456.789-00", "G", "R", 2m, pagamentos);

        var pendente = Assert.Single(await _vendas.GetVendasPendentesAsync());
        Assert.Equal((id, 59m, 2m, "123.456.789-00", "G"), (pendente.IdVendaLocal, pendente.ValorTotal, pendente.ValorDesconto, pendente.CpfNota, pendente.TipoVenda));
        var arroz = pendente.Itens.Single(i => i.Descricao == "ARROZ 5KG");
        Assert.Equal(("P1", "789", 2m, 25.50m), (arroz.Produto.Id, arroz.Produto.CodigoBarras, arroz.Quantidade, arroz.ValorUnitario));
        // Payments are stored as JSON on the sale and read back in their original order.
        var lidos = JsonSerializer.Deserialize<List<ItemVendaPagamento>>(pendente.PagamentosJson)!;
        Assert.Equal(new[] { ("01", 30m), ("03", 29m) }, lidos.Select(p => (p.FormaPagamento, p.Valor)));

        Assert.Equal(2, Assert.Single(await _vendas.GetVendasDaSessaoAsync(sessao.Id)).Itens.Count);
        // Once synced, the sale leaves both the pending list and the per-session list.
        await _vendas.MarcarVendaComoSincronizadaAsync(id);
        Assert.Empty(await _vendas.GetVendasPendentesAsync());
        Assert.Empty(await _vendas.GetVendasDaSessaoAsync(sessao.Id));
        // O fechamento conta também as vendas já enviadas.
        Assert.Single(await _vendas.GetVendasSessaoFechamentoCaixaAsync(sessao.Id));

        // Deleting removes even an already synced sale from the closing list.
        await _vendas.ExcluirVendaAsync(id);
        Assert.Empty(await _vendas.GetVendasSessaoFechamentoCaixaAsync(sessao.Id));
    }

    [Fact]
    public async Task VendaSemCaixaAbertoERecusadaSemGravarNada()
    {
        // With no open session, the save throws and no sale is left behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _vendas.SalvarVendaAsync(Itens(), "01", "", "G", "", 0m, new()));
        Assert.Empty(await _vendas.GetVendasPendentesAsync());
    }
}
