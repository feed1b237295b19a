/*
 * Exercises the key-value settings store on Db and the scale settings service that reads and
 * writes through it; each test expects the store to be empty when it starts.
 */
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Hardware;

namespace PDV_Galdelia.Tests;

public class ConfiguracaoTests : BancoDeTeste
{
    [Fact]
    public async Task ConfiguracaoGravadaESobrescritaPorChave()
    {
        Assert.Null(await Db.LerConfigAsync("RPO"));

        await Db.SalvarConfigAsync("RPO", "1001");
        // The same key is written twice, so the later value must replace the earlier one instead
        // of adding a second entry.
        await Db.SalvarConfigAsync("RPO", "2002");
        await Db.SalvarConfigAsync("UltimoUsuario", "maria");

        Assert.Equal("2002", await Db.LerConfigAsync("RPO"));
        Assert.Equal("maria", await Db.LerConfigAsync("UltimoUsuario"));
    }

    [Fact]
    public async Task BalancaUsaPadroesSemConfiguracaoELeOQueFoiSalvo()
    {
        var servico = new ConfigBalancaService();

        var padrao = await servico.LerConfiguracaoAsync();
        Assert.Equal(("COM1", "Toledo (P05)", 9600, 1000), (padrao.PortaCOM, padrao.Protocolo, padrao.BaudRate, padrao.TimeoutMs));

        await servico.SalvarConfiguracaoAsync(new ConfigBalanca { PortaCOM = "/dev/ttyS3", Protocolo = "Micheletti", BaudRate = 4800, TimeoutMs = 500 });
        var lida = await servico.LerConfiguracaoAsync();
        Assert.Equal(("/dev/ttyS3", "Micheletti", 4800, 500), (lida.PortaCOM, lida.Protocolo, lida.BaudRate, lida.TimeoutMs));

        // A non-numeric baud rate written straight to the store must fall back to the default 9600
        // on read instead of failing.
        await Db.SalvarConfigAsync("BalancaBaudRate", "rapido");
        Assert.Equal(9600, (await servico.LerConfiguracaoAsync()).BaudRate);
    }
}
