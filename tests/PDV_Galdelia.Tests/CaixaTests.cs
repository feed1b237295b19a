/*
 * Tests the till session life cycle on the test database: opening, sales, withdrawals, closing and
 * the queue of sessions still to send. Closing takes the sales and withdrawal totals as arguments,
 * so they are read from VendaService and SangriaService first. The current session is a static
 * value on CaixaService. It is set on opening or resuming and cleared on closing.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;

namespace PDV_Galdelia.Tests;

public class CaixaTests : BancoDeTeste
{
    [Fact]
    public async Task CaixaFechadoGuardaSaldoEsperadoEEntraNaFilaDeSincronizacao()
    {
        var caixa = new CaixaService();
        var sessao = await AbrirCaixaAsync(200m);
        Assert.Same(sessao, CaixaService.GetSessaoAtual());
        // One sale of 3 × 50 = 150 paid with form "01".
        await new VendaService().SalvarVendaAsync(new() { new ItemVenda { Descricao = "CAFE", Quantidade = 3, ValorUnitario = 50m } }, "01", "", "G", "", 0m, new());
        await new SangriaService().RegistrarSangriaLocal(new Sangria { Valor = 50m, Descricao = "Troco", Data = DateTime.Now, UsuarioId = "7" });

        // Os totais que o fechamento (FechamentoService) lê antes de fechar.
        var fechada = await caixa.FecharCaixaAtualAsync(new VendaService().ObterTotalVendasSessaoAtual(), new SangriaService().ObterTotalSangriasSessaoAtual(), "fim do turno");

        // Worked: 200 opening + 150 in sales − 50 withdrawn = 300 expected at closing.
        Assert.Equal(300m, fechada.ValorFechamento);
        Assert.Null(CaixaService.GetSessaoAtual());
        var naFila = Assert.Single(await caixa.ObterFechamentosNaoSincronizadosAsync());
        // The closed session stays queued, with all its totals and with the opening still marked
        // as not sent.
        Assert.Equal((sessao.Id, 200m, 300m, 150m, 50m, "fim do turno", false), (naFila.Id, naFila.ValorAbertura, naFila.ValorFechamento, naFila.TotalVendas, naFila.TotalSangrias, naFila.ObservacaoFechamento, naFila.AberturaSincronizada));

        await caixa.MarcarAberturaComoSincronizadaAsync(sessao.Id);
        await caixa.MarcarFechamentoComoSincronizadoAsync(sessao.Id);
        // The session leaves the queue only after both the opening and the closing are marked as
        // sent.
        Assert.Empty(await caixa.ObterFechamentosNaoSincronizadosAsync());
    }

    [Fact]
    public async Task CaixaQueFicouAbertoNoBancoERetomadoAoIniciar()
    {
        var caixa = new CaixaService();
        var aberta = await AbrirCaixaAsync(80m);

        var retomada = await caixa.RetomarSessaoAbertaAsync();

        Assert.NotNull(retomada);
        // Resuming builds a new object from the database row instead of reusing the one returned
        // at opening, yet it becomes the current session.
        Assert.NotSame(aberta, retomada);
        Assert.Same(retomada, CaixaService.GetSessaoAtual());
        Assert.Equal((aberta.Id, 80m, "maria", aberta.DataAbertura), (retomada.Id, retomada.ValorAbertura, retomada.NomeUsuario, retomada.DataAbertura));

        await caixa.FecharCaixaAtualAsync(0m, 0m, "");
        // Once closed, there is no open row left to resume.
        Assert.Null(await caixa.RetomarSessaoAbertaAsync());
        Assert.Null(CaixaService.GetSessaoAtual());
    }
}
