/*
 * Renders the management receipt and the NFC-e style fiscal receipt from one fixed sale and checks
 * exact 48-column lines. It then checks which raw jobs the end-of-receipt step sends to the spool
 * for each cut and drawer setting. The layouts read company data from the settings store, so the
 * constructor stores that data before every test.
 */
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Hardware;
using PDV_Galdelia.Services.Layouts;

namespace PDV_Galdelia.Tests;

/// <summary>
/// Os leiautes de cupom (texto de 48 colunas) e o fim do cupom na térmica pelo spooler.
/// </summary>
public class CupomLayoutTests : BancoDeTeste
{
    /// <summary>
    /// A total of 60 with a discount of 5 leaves 55 to pay; the two payments below add up to 60, so
    /// change of 5 is expected.
    /// </summary>
    private readonly Venda _venda = new() { Id = 77, DataVenda = new DateTime(2026, 12, 14, 19, 30, 5), ValorTotal = 60m, ValorTotalDesconto = 5m, CpfNota = "123.456.789-00" };
    private readonly List<ItemVenda> _itens = new()
    {
        new() { Produto = new Produto { Id = "101" }, Descricao = "CAFE TORRADO 500G", Quantidade = 2, ValorUnitario = 12.50m },
        new() { Produto = new Produto { Id = "121" }, Descricao = "BOLO CASEIRO", Quantidade = 1, ValorUnitario = 35m }
    };
    private readonly List<ItemVendaPagamento> _pagamentos = new() { new() { FormaPagamento = "01", Valor = 40m }, new() { FormaPagamento = "03", Valor = 20m } };

    /// <summary>
    /// Swaps no-break spaces for plain ones so the expected strings can use ordinary spaces, and
    /// fails on any line wider than 48 columns.
    /// </summary>
    private async Task<string[]> LinhasAsync(Task<string> cupom)
    {
        var linhas = (await cupom).Replace('\u00A0', ' ').Split(Environment.NewLine);
        Assert.All(linhas, l => Assert.True(l.Length <= 48, l));
        return linhas;
    }

    /// <summary>
    /// Fills between the two texts to exactly 48 columns. For example, "SUBTOTAL:" (9) and "R$
    /// 60,00" (8) get 31 fill characters; if the two texts together exceed 48, the string
    /// constructor throws.
    /// </summary>
    private static string Linha(string esquerda, string direita, char preenchimento) => esquerda + new string(preenchimento, 48 - esquerda.Length - direita.Length) + direita;

    public CupomLayoutTests()
    {
        // Constructors cannot await, so each write is blocked on with Wait before the test body
        // runs.
        Db.SalvarConfigAsync("NomeFantasia", "Padaria Pão Dourado").Wait();
        Db.SalvarConfigAsync("Cnpj", "12.345.678/0001-90").Wait();
        Db.SalvarConfigAsync("Endereco", "Rua das Flores, 100 - Centro").Wait();
    }

    [Fact]
    public async Task CupomGerencialTemEmpresaItensTotaisCpfEPagamentosPeloNome()
    {
        var linhas = await LinhasAsync(new CupomGerencialService().GerarCupomAsync(_venda, _itens, _pagamentos));

        // The 19-character trade name is uppercased and centred: (48 − 19) / 2 rounds down to 14
        // leading spaces.
        Assert.Contains(new string(' ', 14) + "PADARIA PÃO DOURADO", linhas);
        Assert.Contains("CNPJ: 12.345.678/0001-90", string.Join("\n", linhas));
        Assert.Contains(Linha("VENDA: 77", "14/12/2026 19:30:05", ' '), linhas);
        Assert.Contains("CPF: 123.456.789-00", linhas);
        Assert.Equal(new[] { "101 CAFE TORRADO 500G", Linha("   2 x R$ 12,50", "R$ 25,00", ' '), "121 BOLO CASEIRO", Linha("   1 x R$ 35,00", "R$ 35,00", ' ') },
            linhas.SkipWhile(l => !l.StartsWith("101")).Take(4));
        // Payment codes print by name, and change is payments minus the amount to pay: 60 − 55 =
        // 5.
        foreach (var (rotulo, valor) in new[] { ("SUBTOTAL:", "R$ 60,00"), ("DESCONTO:", "R$ 5,00"), ("TOTAL:", "R$ 55,00"), ("Dinheiro:", "R$ 40,00"), ("Cartão de Crédito:", "R$ 20,00"), ("TROCO:", "R$ 5,00") })
            Assert.Contains(Linha(rotulo, valor, '.'), linhas);
    }

    [Fact]
    public async Task CupomFiscalNoLeiauteNfceSoMarcaSemValorFiscalQuandoPedido()
    {
        // Only the preview flag adds the no-fiscal-value mark; the normal render must carry
        // neither that mark nor any homologation text.
        var preview = await LinhasAsync(new CupomFiscalService().GerarCupomAsync(_venda, _itens, _pagamentos, true));
        var normal = await LinhasAsync(new CupomFiscalService().GerarCupomAsync(_venda, _itens, _pagamentos));

        Assert.Contains(preview, l => l.Trim() == "SEM VALOR FISCAL");
        Assert.DoesNotContain(normal, l => l.Contains("VALOR FISCAL") || l.Contains("HOMOLOGAÇÃO"));
        Assert.Contains(normal, l => l.Contains("DANFE NFC-e"));
        // Fiscal items get a three-digit sequence number before the product id, and their amounts
        // drop the currency symbol.
        Assert.Equal(new[] { "001 101 CAFE TORRADO 500G", Linha("    2 UN x 12,50", "25,00", ' '), "002 121 BOLO CASEIRO", Linha("    1 UN x 35,00", "35,00", ' ') },
            normal.SkipWhile(l => !l.StartsWith("001")).Take(4));
        foreach (var (rotulo, valor) in new[] { ("QTD. TOTAL DE ITENS", "2"), ("VALOR TOTAL R$", "60,00"), ("DESCONTO R$", "5,00"), ("VALOR A PAGAR R$", "55,00"), ("Dinheiro", "40,00"), ("Cartão de Crédito", "20,00"), ("TROCO R$", "5,00") })
            Assert.Contains(Linha(rotulo, valor, ' '), normal);
        Assert.Contains("CONSUMIDOR - CPF: 123.456.789-00", normal);
        Assert.Contains(Linha("NFC-e Nº 77 Série 1", "14/12/2026 19:30:05", ' '), normal);
    }

    [Fact]
    public async Task FimDoCupomCortaOuAvancaEAbreAGavetaConformeAConfiguracao()
    {
        string comCorte = Spool.NovaImpressora(), semCorte = Spool.NovaImpressora();

        await Db.SalvarConfigAsync("ImpressoraCortarPapel", "true");
        // The stored flags use mixed casing to check that they are read without regard to case.
        await Db.SalvarConfigAsync("ImpressoraAbrirGaveta", "TRUE");
        await ImpressaoService.EnviarCorteEGavetaAsync(comCorte);

        await Db.SalvarConfigAsync("ImpressoraCortarPapel", "False");
        await Db.SalvarConfigAsync("ImpressoraAbrirGaveta", "False");
        await ImpressaoService.EnviarCorteEGavetaAsync(semCorte);

        // With both flags on, two raw jobs arrive in this order; with both off, one different job
        // arrives, not an empty spool.
        Assert.Equal(new[] { new byte[] { 0x1D, 0x56, 0x42, 0x00 }, new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA } }, Spool.Trabalhos(comCorte));
        Assert.Equal(new[] { new byte[] { 0x1B, 0x64, 0x05 } }, Spool.Trabalhos(semCorte));
    }
}
