/*
 * Tests table registration on the test database. Numbers are trimmed, compared as numbers and
 * checked for length. A table with no history is deleted, one with finished orders is disabled,
 * and one with an open order is refused. Orders are inserted as raw Comandas rows with a chosen
 * status, so each test sets up any history it needs. A database failure while saving must come
 * back as a refusal, not an exception.
 */
using PDV_Galdelia.Services.ComandaLan;

namespace PDV_Galdelia.Tests;

public class ComandaLanMesaTests : BancoDeTeste
{
    private readonly ComandaLanMesaCadastroService _mesas = new();

    /// <summary>
    /// Inserts an order for the table with the given status, dated now in round-trip "o" format.
    /// </summary>
    private void Comanda(int mesaId, string situacao) =>
        Sql("INSERT INTO Comandas (MesaId, Situacao, DataAbertura) VALUES (@MesaId, @Situacao, @Data)",
            new { MesaId = mesaId, Situacao = situacao, Data = DateTime.Now.ToString("o") });

    private async Task<int> Criar(string numero, string? apelido = null) => (await _mesas.CriarAsync(numero, apelido)).Valor!.Id;

    [Fact]
    public async Task FaixaCriaAsQueFaltamEDeixaAsExistentesEAsDesativadas()
    {
        // Table 5 has a finished order, so removing it disables it instead of deleting it.
        await Criar("3");
        var cinco = await Criar("5");
        Comanda(cinco, "Faturada");
        await _mesas.ExcluirOuDesativarAsync(cinco);

        // O mesmo caminho do lote da tela de mesas: só cria os números que não estão na lista.
        var porNumero = (await _mesas.ListarParaTelaAsync()).ToDictionary(m => m.Numero);
        var (criadas, jaExistiam, desativadas) = (0, 0, new List<string>());
        // Worked: for 1 to 6, table 3 already exists and is active, and 5 exists but is disabled.
        // That leaves 1, 2, 4 and 6 to create, 4 in all.
        for (var n = 1; n <= 6; n++)
        {
            if (porNumero.TryGetValue(n.ToString(), out var atual))
            {
                if (atual.Ativa) jaExistiam++; else desativadas.Add(atual.Numero);
                continue;
            }
            Assert.True((await _mesas.CriarAsync(n.ToString(), null)).Sucesso);
            criadas++;
        }

        Assert.Equal((4, 1, "5"), (criadas, jaExistiam, string.Join(",", desativadas)));
        // "05" matches the disabled 5, and the error points to Reativar. " 3 " is trimmed and
        // matches 3.
        Assert.Equal("Já existe a mesa 5, desativada: use Reativar na lista em vez de criar outra.", (await _mesas.CriarAsync("05", null)).Erro);
        Assert.Equal("Já existe a mesa 3.", (await _mesas.CriarAsync(" 3 ", null)).Erro);
        // The roster leaves out the disabled table 5.
        Assert.Equal(new[] { "1", "2", "3", "4", "6" }, (await _mesas.ListarRosterAsync()).Mesas.Select(m => m.Numero));
    }

    [Fact]
    public async Task MesaRenomeadaSemEspacosERecusadaVaziaLongaOuRepetida()
    {
        // A blank short name is saved as null, and the number " 2 " is trimmed.
        var janela = (await _mesas.CriarAsync("1", "  ")).Valor!;
        var varanda = await _mesas.CriarAsync(" 2 ", " Varanda ");
        Assert.Equal((null, "2", "Varanda"), (janela.NomeOpcional, varanda.Valor!.Numero, varanda.Valor.NomeOpcional));

        Assert.True((await _mesas.AtualizarAsync(janela.Id, " 10 ", "Janela")).Sucesso);
        Assert.Equal("Já existe a mesa 2.", (await _mesas.AtualizarAsync(janela.Id, "02", null)).Erro);
        Assert.Equal("Digite o número da mesa.", (await _mesas.AtualizarAsync(janela.Id, "   ", null)).Erro);
        // A number can have at most 12 characters and a short name at most 36.
        Assert.Equal("O número da mesa tem no máximo 12 caracteres.", (await _mesas.CriarAsync(new string('9', 13), null)).Erro);
        Assert.Equal("O nome curto tem no máximo 36 caracteres.", (await _mesas.CriarAsync("7", new string('x', 37))).Erro);
        Assert.Equal("Esta mesa não existe mais.", (await _mesas.AtualizarAsync(-1, "8", null)).Erro);

        // "2" comes before "10", so the list is in numeric order and not string order.
        Assert.Equal(new (string, string?)[] { ("2", "Varanda"), ("10", "Janela") },
            (await _mesas.ListarParaTelaAsync()).Select(m => (m.Numero, m.NomeOpcional)));
    }

    [Fact]
    public async Task MesaSemHistoricoApagadaComHistoricoDesativadaEReativadaComComandaAbertaMantida()
    {
        var nova = await Criar("1");
        var antiga = await Criar("2");
        var ocupada = await Criar("3");
        Comanda(antiga, "Descartada");
        Comanda(antiga, "Faturada");
        Comanda(ocupada, "Faturada");
        Comanda(ocupada, "Aberta");

        // Valor true means the table was deleted. Calling again finds nothing.
        Assert.True((await _mesas.ExcluirOuDesativarAsync(nova)).Valor);
        Assert.Equal("Esta mesa não existe mais.", (await _mesas.ExcluirOuDesativarAsync(nova)).Erro);
        var desativada = await _mesas.ExcluirOuDesativarAsync(antiga);
        Assert.True(desativada.Sucesso);
        // The table has history, so it is disabled: Sucesso is true and Valor is false.
        Assert.False(desativada.Valor);
        Assert.Equal("A mesa 3 tem comanda aberta ou conta fechada esperando cobrança, e não pode ser excluída agora.",
            (await _mesas.ExcluirOuDesativarAsync(ocupada)).Erro);
        // ComandasFaturadas counts both the Descartada and the Faturada order for table 2. For
        // table 3 it is 1, because its Aberta order is not counted.
        Assert.Equal(new[] { ("2", false, 2), ("3", true, 1) },
            (await _mesas.ListarParaTelaAsync()).Select(m => (m.Numero, m.Ativa, m.ComandasFaturadas)));

        Assert.True((await _mesas.ReativarAsync(antiga)).Sucesso);
        Assert.Equal(new[] { "2", "3" }, (await _mesas.ListarRosterAsync()).Mesas.Select(m => m.Numero));
    }

    [Fact]
    public async Task FalhaDoBancoAoGravarVoltaComoRecusaSemExcecao()
    {
        // The trigger aborts every insert into Mesas, so CriarAsync must report the failure as a
        // message. It is dropped in finally so that later inserts work.
        Sql("CREATE TRIGGER IF NOT EXISTS TesteBloqueiaMesa BEFORE INSERT ON Mesas BEGIN SELECT RAISE(ABORT, 'bloqueada'); END;");
        try
        {
            var resultado = await _mesas.CriarAsync("1", null);
            Assert.False(resultado.Sucesso);
            Assert.EndsWith(".", resultado.Erro);
        }
        finally
        {
            Sql("DROP TRIGGER TesteBloqueiaMesa");
        }
    }
}
