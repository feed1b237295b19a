/*
 * Calls the back-office API services one at a time against the test back office that the base
 * class provides. Refused requests must come back as readable error text in the response, never as
 * an exception, and must leave every count from RecebidosAsync at zero. The balance test chains an
 * opening, two sales and a withdrawal on one RPO, then checks the online balance computed from
 * them. The logo test checks that a known store gets a PNG as base64 and that others get null.
 */
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Services;
using PDV_Galdelia.Services.API;

namespace PDV_Galdelia.Tests;

/// <summary>Serviços da retaguarda chamados um a um: recusas sem exceção, saldo e logo.</summary>
public class ApiServicosTests : RetaguardaDeTeste
{
    /// <summary>
    /// Builds a sale with one payment line whose amount is the same quantity times value sum as
    /// ValorTotal, so payment and total always match; with no items both are 0. Each item must set
    /// Quantidade and ValorItem, because both are read with the null-forgiving operator.
    /// </summary>
    private static ItemVendaResposta Venda(string rpo, string forma, params ItemVendaInformacoes[] itens) => new()
    {
        Rpo = rpo, IdVenda = "1", IdUsuario = "7", TipoVenda = "G", DataVenda = DateTime.Today.ToString("yyyy-MM-dd"), Itens = itens.ToList(),
        ValorTotal = itens.Sum(i => i.Quantidade!.Value * i.ValorItem!.Value),
        Financeiro = new() { new() { FormaPagamento = forma, Valor = itens.Sum(i => i.Quantidade!.Value * i.ValorItem!.Value) } }
    };

    private static ItemVendaInformacoes Item(string id, decimal quantidade, decimal valor) => new() { IdProduto = id, Quantidade = quantidade, ValorItem = valor };

    /// <summary>
    /// The amount is always "20.00", written with a dot. A finalizar of "0" records the withdrawal
    /// without closing the till, as the balance test expects.
    /// </summary>
    private static RequisicaoFechamento Sangria(string rpo, string finalizar) =>
        new() { Rpo = rpo, UsuarioCaixa = "7", FinalizarCaixa = finalizar, ValorSangria = "20.00", DescricaoSangria = "Banco", IdSessaoLocal = "1" };

    [Fact]
    public async Task AberturaRecusadaVoltaComOErro()
    {
        var api = new AberturaCaixaApiService();
        RequisicaoAbertura Abertura(string rpo, string valor) => new() { Rpo = rpo, UsuarioCaixa = "maria", ValorAbertura = valor };

        Assert.Equal("RPO não configurado.", (await api.EnviarAberturaAsync(Abertura("", "100.00")))?.Erro);
        Assert.Equal("Campo valor_abertura deve ser um decimal com ponto (ex.: 100.00).", (await api.EnviarAberturaAsync(Abertura("1001", "100,00")))?.Erro);
        Assert.Equal("RPO não encontrado.", (await api.EnviarAberturaAsync(Abertura("9999", "100.00")))?.Erro);
        // All four counts staying at zero shows that none of the three refused openings reached
        // the test back office's records.
        Assert.Equal((0, 0, 0, 0), await RecebidosAsync());
    }

    [Fact]
    public async Task FechamentoRecusadoVoltaComOErro()
    {
        var api = new FechamentoApiService();

        Assert.Equal("RPO não configurado.", (await api.EnviarFechamentoAsync(Sangria("", "0")))?.Erro);
        Assert.Equal("Campo finalizar_caixa deve ser \"0\" ou \"1\".", (await api.EnviarFechamentoAsync(Sangria("1001", "S")))?.Erro);
        Assert.Equal("RPO não encontrado.", (await api.EnviarFechamentoAsync(Sangria("9999", "1")))?.Erro);
        Assert.Equal((0, 0, 0, 0), await RecebidosAsync());
    }

    [Fact]
    public async Task VendaRecusadaTemStatusProprioECorpoDaResposta()
    {
        var pao = new ItemVendaInformacoes { IdProduto = "101", Quantidade = 1, ValorItem = 16.90m };

        // Sales report a (status, body) pair instead of an object with Erro. A missing RPO gets
        // its own SemRpo status, a sale with no items gets ErroHttp with the message in the body,
        // and an unknown RPO gets ErroApi.
        Assert.Equal((VendaApiService.SemRpo, "RPO não configurado."), await VendaApiService.EnviarVendaAsync(Venda("", "01", pao)));
        var (status, corpo) = await VendaApiService.EnviarVendaAsync(Venda("1001", "01"));
        Assert.Equal((VendaApiService.ErroHttp, true), (status, corpo.Contains("A venda não tem itens.")));
        (status, corpo) = await VendaApiService.EnviarVendaAsync(Venda("9999", "01", pao));
        Assert.Equal((VendaApiService.ErroApi, true), (status, corpo.Contains("RPO não encontrado.")));
        Assert.Equal((0, 0, 0, 0), await RecebidosAsync());
    }

    [Fact]
    public async Task SaldoOnlineEAberturaMaisDinheiroMenosSangrias()
    {
        var saldo = new RecebeSaldoCaixaApiService();
        // Until the RPO is saved in config, the balance lookup returns null.
        Assert.Null(await saldo.ObterSaldoOnlineAsync("7"));
        await Db.SalvarConfigAsync("RPO", "1001");

        Assert.Equal("Caixa aberto.", (await new AberturaCaixaApiService().EnviarAberturaAsync(new() { Rpo = "1001", UsuarioCaixa = "maria", ValorAbertura = "100.00" }))?.Sucesso);
        Assert.Equal(VendaApiService.Aceita, (await VendaApiService.EnviarVendaAsync(Venda("1001", "01", Item("101", 2, 16.90m)))).Status);
        Assert.Equal(VendaApiService.Aceita, (await VendaApiService.EnviarVendaAsync(Venda("1001", "04", Item("103", 1, 18m)))).Status);
        Assert.Equal("Sangria registrada.", (await new FechamentoApiService().EnviarFechamentoAsync(Sangria("1001", "0")))?.Sucesso);

        // Worked: 100.00 opening + 2 × 16.90 = 33.80 paid with form "01" − 20.00 withdrawal =
        // 113.80. The 18.00 sale paid with form "04" is not added, so only form "01" counts as
        // cash here.
        Assert.Equal("113.80", (await saldo.ObterSaldoOnlineAsync("7"))?.Saldo);
    }

    [Fact]
    public async Task LogoVemEmBase64SoParaLojaConhecida()
    {
        var logos = new LogoClienteService();

        var logo = await logos.BuscarLogoBase64Async("1001");
        // Bytes 1 to 3 of any PNG file are the ASCII letters "PNG", so this checks that the
        // decoded base64 is an image.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(logo!), 1, 3));
        Assert.Null(await logos.BuscarLogoBase64Async("9999"));
        Assert.Null(await logos.BuscarLogoBase64Async(""));
    }
}
