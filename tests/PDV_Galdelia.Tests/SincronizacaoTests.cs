/*
 * Runs SincronizacaoService.SincronizarPendenciasAsync against the test back office and checks
 * both sides. On the back office side it checks the counts and JSON state received; locally it
 * checks which sales, withdrawals, openings and closings stay pending. Login must come first,
 * because it stores the RPO and user id the upload uses. A session must be open before sales can
 * be saved.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.API;
using PDV_Galdelia.Services.Business;

namespace PDV_Galdelia.Tests;

/// <summary>SincronizarPendenciasAsync de ponta a ponta: o que chega à retaguarda e o que fica marcado.</summary>
public class SincronizacaoTests : RetaguardaDeTeste
{
    private readonly VendaService _vendas = new();
    private readonly SangriaService _sangrias = new();

    /// <summary>Login de maria (RPO 1001, id 7), caixa de 100 aberto e duas vendas com produtos da primeira página.</summary>
    private async Task<SessaoCaixa> CaixaComDuasVendasAsync()
    {
        await new ProdutoService().EfetuarLoginAsync("1001", "maria", "1234", 100m);
        var sessao = await AbrirCaixaAsync(100m);
        await _vendas.SalvarVendaAsync(new() { new ItemVenda { Descricao = "Pão francês (kg)", Quantidade = 2, ValorUnitario = 16.90m } }, "01", "", "G", "", 0m, new() { new() { FormaPagamento = "01", Valor = 33.80m } });
        // The item costs 18, is paid with 15 and carries a discount of 3; the back office should
        // receive a total of 18 and a discount of 3 as separate values.
        await _vendas.SalvarVendaAsync(new() { new ItemVenda { Descricao = "Bolo de fubá", Quantidade = 1, ValorUnitario = 18m } }, "03", "", "G", "R", 3m, new() { new() { FormaPagamento = "03", Valor = 15m } });
        return sessao;
    }

    private async Task<SessaoCaixa> CaixaMovimentadoEFechadoAsync()
    {
        var sessao = await CaixaComDuasVendasAsync();
        await _sangrias.RegistrarSangriaLocal(new Sangria { Valor = 20m, Descricao = "Banco", Data = DateTime.Now, UsuarioId = "7" });
        await new CaixaService().FecharCaixaAtualAsync(51.80m, 20m, "");
        return sessao;
    }

    /// <summary>
    /// Returns the pending sales, the unsynced withdrawals in the session, the unsynced closings,
    /// and the session's opening and closing sync flags.
    /// </summary>
    private async Task<(int, int, int, bool, bool)> PendentesAsync(int sessaoId)
    {
        var sessao = (await Db.ConsultarAsync<SessaoCaixa>("SELECT AberturaSincronizada, FechamentoSincronizado FROM SessaoCaixa WHERE Id = @sessaoId", new { sessaoId })).Single();
        return ((await _vendas.GetVendasPendentesAsync()).Count, (await _sangrias.ObterSangriasDaSessaoAsync(sessaoId)).Count(s => !s.Sincronizada),
            (await new CaixaService().ObterFechamentosNaoSincronizadosAsync()).Count, sessao.AberturaSincronizada, sessao.FechamentoSincronizado);
    }

    [Fact]
    public async Task CaixaFechadoChegaUmaVezInteiroEASegundaRodadaNaoEnviaNada()
    {
        var sessao = await CaixaMovimentadoEFechadoAsync();
        var status = new List<string>();

        // One status message is expected per session.
        await new SincronizacaoService().SincronizarPendenciasAsync(status.Add);

        Assert.Equal(new[] { $"Sincronizando Sessão {sessao.Id}..." }, status);
        Assert.Equal((2, 1, 1, 1), await RecebidosAsync());
        Assert.Equal((0, 0, 0, true, true), await PendentesAsync(sessao.Id));
        var estado = await EstadoAsync();
        // Amounts reach the back office as strings with two decimals and a dot separator.
        Assert.Equal(("maria", "100.00"), (estado.GetProperty("aberturas")[0].GetProperty("usuario").GetString(), estado.GetProperty("aberturas")[0].GetProperty("valor_abertura").GetString()));
        Assert.Equal(("7", "20.00", sessao.Id.ToString()), (estado.GetProperty("sangrias")[0].GetProperty("usuario").GetString(), estado.GetProperty("sangrias")[0].GetProperty("valor").GetString(), estado.GetProperty("fechamentos")[0].GetProperty("sessao").GetString()));
        var venda = estado.GetProperty("vendas")[1];
        // The saved item had no product attached, yet it goes out as catalogue id 103, matched
        // from its description.
        Assert.Equal(("103", 18m, 3m), (venda.GetProperty("itens")[0].GetProperty("id_produto").GetString(), venda.GetProperty("vlr_total").GetDecimal(), venda.GetProperty("vlr_total_desconto").GetDecimal()));

        // Everything was flagged after the first run, so a second run adds nothing.
        await new SincronizacaoService().SincronizarPendenciasAsync(status.Add);
        Assert.Equal((2, 1, 1, 1), await RecebidosAsync());
    }

    [Fact]
    public async Task CaixaAbertoSincronizadoDuasVezesEnviaAAberturaUmaVez()
    {
        var sessao = await CaixaComDuasVendasAsync();

        await new SincronizacaoService().SincronizarPendenciasAsync(_ => { });
        // The opening is flagged once sent, so the second run does not resend it.
        await new SincronizacaoService().SincronizarPendenciasAsync(_ => { });

        Assert.Equal((2, 1, 0, 0), await RecebidosAsync());
        // The closing flag stays false because the session is still open.
        Assert.Equal((0, 0, 0, true, false), await PendentesAsync(sessao.Id));
    }

    [Fact]
    public async Task RpoDesconhecidoDeixaTudoPendente()
    {
        var sessao = await CaixaMovimentadoEFechadoAsync();
        // The back office rejects this RPO, so nothing is accepted and no local flag changes.
        await Db.SalvarConfigAsync("RPO", "9999");

        await new SincronizacaoService().SincronizarPendenciasAsync(_ => { });

        Assert.Equal((0, 0, 0, 0), await RecebidosAsync());
        Assert.Equal((2, 1, 1, false, false), await PendentesAsync(sessao.Id));
    }
}
