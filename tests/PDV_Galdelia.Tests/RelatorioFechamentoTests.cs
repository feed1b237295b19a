/*
 * Prints the cash-closing summary report, the detailed report and the drawer command through
 * CupomFechamentoService and ImpressaoService. It then reads back the raw bytes queued on a fresh
 * spool printer. The printer name, feed lines and cut flag come from the settings store, so each
 * test configures them first.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Hardware;

namespace PDV_Galdelia.Tests;

/// <summary>
/// Relatórios de fechamento e gaveta como bytes que chegam à impressora (stand-in do spooler).
/// </summary>
public class RelatorioFechamentoTests : BancoDeTeste
{
    private readonly SessaoCaixa _sessao = new() { Id = 42, ValorAbertura = 100m, NomeUsuario = "maria", DataAbertura = DateTime.Now };
    /// <summary>
    /// Earlier withdrawals total 150 + 50 = 200 and are listed with their time of day.
    /// </summary>
    private readonly List<Sangria> _anteriores = new()
    {
        new() { Valor = 150m, Descricao = "Banco", Data = new DateTime(2026, 12, 14, 10, 15, 0) },
        new() { Valor = 50m, Descricao = "Troco", Data = new DateTime(2026, 12, 14, 13, 40, 0) }
    };

    private async Task<string> ConfigurarImpressoraAsync(string linhasAvanco, bool cortar)
    {
        string impressora = Spool.NovaImpressora();
        await Db.SalvarConfigAsync("ImpressoraTermica", impressora);
        await Db.SalvarConfigAsync("ImpressoraLinhasAvanco", linhasAvanco);
        // Stored via bool.ToString, so the value is "True" or "False".
        await Db.SalvarConfigAsync("ImpressoraCortarPapel", cortar.ToString());
        return impressora;
    }

    /// <summary>
    /// Builds a dot-filled 48-column line. For example, "(+) TOTAL VENDAS:" (17) and "R$ 500,00"
    /// (9) get 22 dots.
    /// </summary>
    private static string Linha(string rotulo, string valor) => rotulo + new string('.', 48 - rotulo.Length - valor.Length) + valor;

    [Fact]
    public async Task ResumoListaSangriasFechaAContaMarcaFaltaAvancaECorta()
    {
        string impressora = await ConfigurarImpressoraAsync("3", cortar: true);

        // Abertura 100 + dinheiro 500 − sangrias anteriores 200 = 400 esperado; 350 informado.
        await new CupomFechamentoService().ImprimirRelatorioAsync(_sessao, 500m, 550m, 400m, 350m, 50m, _anteriores);

        // The whole report goes out as a single spool job.
        byte[] trabalho = Assert.Single(Spool.Trabalhos(impressora));
        // Decoded with code page 850 so accented text compares as written.
        string texto = Spool.CodePage850.GetString(trabalho);
        Assert.Contains("FECHAMENTO DE CAIXA", texto);
        Assert.Contains("SESSÃO ID: 42", texto);
        // The closing amount of 350 is also listed as a withdrawal, so total withdrawals are 150 +
        // 50 + 350 = 550.
        foreach (var linha in new[]
        {
            Linha("(+) SUPRIMENTO INICIAL:", "R$ 100,00"), Linha("(+) TOTAL VENDAS:", "R$ 500,00"),
            Linha("(-) SANGRIAS ANTERIORES:", "R$ 200,00"), Linha("(=) SALDO ESPERADO:", "R$ 400,00"),
            Linha("    VALOR INFORMADO:", "R$ 350,00"), Linha("QUEBRA (FALTA):", "R$ 50,00"),
            Linha("10:15 Banco", "R$ 150,00"), Linha("FECHAMENTO", "R$ 350,00"), Linha("(=) TOTAL SANGRIAS:", "R$ 550,00")
        })
        {
            Assert.Contains(linha, texto.Replace('\u00A0', ' '));
        }
        // The informed 350 is below the expected 400, a shortage of 50, so no surplus line is
        // printed.
        Assert.DoesNotContain("SOBRA", texto);
        // With three feed lines configured, four line breaks end the text, followed by the same
        // bytes the cut step produced in CupomLayoutTests.
        Assert.EndsWith(string.Concat(Enumerable.Repeat(Environment.NewLine, 4)) + "\u001DVB\0", texto);
    }

    [Fact]
    public async Task DetalhadoSomaPorFormaComNomesEMarcaSobraSemCorte()
    {
        string impressora = await ConfigurarImpressoraAsync("0", cortar: false);
        // The entries are inserted out of code order, and code 77 prints under the fallback name
        // Outros.
        var porForma = new Dictionary<string, decimal> { ["17"] = 120m, ["01"] = 300m, ["03"] = 80m, ["77"] = 5m };

        // Esperado geral 100 + 505 − 200 = 405; informado 410 → sobra de 5.
        await new CupomFechamentoService().ImprimirRelatorioDetalhadoAsync(_sessao, 505m, porForma, 200m, 405m, 410m, -5m, _anteriores);

        string texto = Spool.CodePage850.GetString(Assert.Single(Spool.Trabalhos(impressora))).Replace('\u00A0', ' ');
        Assert.Contains("AUDITORIA CONTÁBIL", texto);
        int dinheiro = texto.IndexOf(Linha("01 Dinheiro:", "R$ 300,00"));
        int credito = texto.IndexOf(Linha("03 Cartão de Crédito:", "R$ 80,00"));
        int pix = texto.IndexOf(Linha("17 PIX:", "R$ 120,00"));
        // Payment forms print in ascending code order, 01, 03, 17, whatever the dictionary order.
        Assert.True(dinheiro >= 0 && dinheiro < credito && credito < pix, texto);
        Assert.Contains(Linha("77 Outros:", "R$ 5,00"), texto);
        Assert.Contains(Linha("(=) SALDO ESPERADO:", "R$ 405,00"), texto);
        // A negative difference (−5) prints as a surplus, and no shortage line appears.
        Assert.Contains(Linha("SOBRA DE CAIXA:", "R$ 5,00"), texto);
        Assert.Contains(Linha("13:40 Troco", "R$ 50,00"), texto);
        Assert.DoesNotContain("QUEBRA", texto);
        // Cutting is off, so the cut bytes are absent.
        Assert.DoesNotContain("\u001DVB", texto);
    }

    [Fact]
    public async Task GavetaAbreComOComandoRawNaImpressoraConfigurada()
    {
        // With no thermal printer stored, the call reports failure with this message instead of
        // throwing.
        Assert.Equal((false, "Impressora inválida"), await ImpressaoService.AbrirGavetaAsync());

        string impressora = Spool.NovaImpressora();
        await Db.SalvarConfigAsync("ImpressoraTermica", impressora);
        var (sucesso, _) = await ImpressaoService.AbrirGavetaAsync();

        Assert.True(sucesso);
        Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, Assert.Single(Spool.Trabalhos(impressora)));
    }
}
