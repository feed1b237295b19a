/*
 * Covers cash withdrawals through SangriaService and the till balance through CaixaService, using
 * cash sessions opened by the base class helper.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;

namespace PDV_Galdelia.Tests;

public class SangriaTests : BancoDeTeste
{
    private readonly SangriaService _sangrias = new();

    /// <summary>
    /// The fixed user id 7 lets the assertions check that it is stored.
    /// </summary>
    private static Sangria Retirada(decimal valor, string descricao) => new() { Valor = valor, Descricao = descricao, Data = DateTime.Now, UsuarioId = "7" };

    [Fact]
    public async Task SangriaFicaNaSessaoAtualESoEntraNoTotalDela()
    {
        // With no open session, registering a withdrawal throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _sangrias.RegistrarSangriaLocal(Retirada(10m, "sem caixa")));

        var primeira = await AbrirCaixaAsync(100m);
        await _sangrias.RegistrarSangriaLocal(Retirada(30m, "Banco"));
        await _sangrias.RegistrarSangriaLocal(Retirada(20m, "Troco"));
        Assert.Equal(50m, _sangrias.ObterTotalSangriasSessaoAtual());
        // Closing ends the first session, so the next opening starts a new session with its own
        // total.
        await new CaixaService().FecharCaixaAtualAsync(0m, 50m, "");

        var segunda = await AbrirCaixaAsync(100m);
        await _sangrias.RegistrarSangriaLocal(Retirada(15m, "Cofre"));

        Assert.Equal(15m, _sangrias.ObterTotalSangriasSessaoAtual());
        var daPrimeira = await _sangrias.ObterSangriasDaSessaoAsync(primeira.Id);
        // Stored rows keep their session id, their user id and an unsynced flag.
        Assert.Equal(new (string?, decimal, int, string, bool)[] { ("Banco", 30m, primeira.Id, "7", false), ("Troco", 20m, primeira.Id, "7", false) },
            daPrimeira.Select(s => (s.Descricao, s.Valor, s.SessaoId, s.UsuarioId, s.Sincronizada)));

        // Marking one row as synced leaves the other one pending.
        await _sangrias.MarcarSangriaComoSincronizada(daPrimeira[0].Id);
        Assert.Equal(new[] { true, false }, (await _sangrias.ObterSangriasDaSessaoAsync(primeira.Id)).Select(s => s.Sincronizada));
        Assert.Single(await _sangrias.ObterSangriasDaSessaoAsync(segunda.Id));
    }

    [Fact]
    public async Task SaldoDoCaixaContaSoDinheiroNaGavetaETodasAsFormasNoGeral()
    {
        var caixa = new CaixaService();
        // With no open session, the balance is 0.
        Assert.Equal(0m, await caixa.ObterSaldoCaixaAtualAsync(true));

        await AbrirCaixaAsync(100m);
        var vendas = new VendaService();
        var item = new List<ItemVenda> { new() { Descricao = "CAFE", Quantidade = 1, ValorUnitario = 80m } };
        await vendas.SalvarVendaAsync(item, "01", "", "G", "", 0m, new() { new() { FormaPagamento = "01", Valor = 50m }, new() { FormaPagamento = "03", Valor = 30m } });
        await vendas.SalvarVendaAsync(item, "04", "", "G", "", 0m, new() { new() { FormaPagamento = "04", Valor = 80m } });
        await _sangrias.RegistrarSangriaLocal(Retirada(40m, "Banco"));

        // Drawer cash is 100 opening + 50 cash from the split sale − 40 withdrawal = 110; the card
        // 30 and the form-04 80 are left out.
        Assert.Equal(110m, await caixa.ObterSaldoCaixaAtualAsync(true));
        // All forms together give 100 + 80 + 80 − 40 = 220.
        Assert.Equal(220m, await caixa.ObterSaldoCaixaAtualAsync(false));
    }
}
