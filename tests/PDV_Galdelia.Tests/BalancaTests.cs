/*
 * Runs BalancaService against a scale simulated by a Python stub on a pseudo-terminal. Each read
 * starts the stub with a fixed weight of 2.375 and a chosen way of answering. It takes the port
 * path from the stub's first output line and passes that port to LerPesoAsync. The stub is always
 * killed afterwards, even when the read throws.
 */
using System.Diagnostics;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Hardware;

namespace PDV_Galdelia.Tests;

/// <summary>
/// BalancaService contra a balança simulada em pseudo-terminal (stubs/balanca.py).
/// </summary>
public class BalancaTests
{
    private static async Task<(bool Sucesso, decimal Peso, string Mensagem)> LerAsync(string resposta, string protocolo = "Toledo (P05)")
    {
        string raiz = AppContext.BaseDirectory;
        // Climbs parent directories from the test output folder until it finds stubs/balanca.py.
        while (!File.Exists(Path.Combine(raiz, "stubs", "balanca.py")))
            raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar))!;

        using var balanca = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(raiz, "stubs", "balanca.py")}\" --peso 2.375 --resposta {resposta}")
        {
            RedirectStandardOutput = true
        })!;
        try
        {
            // The stub prints its pseudo-terminal path as its first line, and it must be read
            // before the port can be opened.
            string porta = (await balanca.StandardOutput.ReadLineAsync())!;
            return await BalancaService.LerPesoAsync(new ConfigBalanca { PortaCOM = porta, Protocolo = protocolo, TimeoutMs = 1000 });
        }
        finally
        {
            balanca.Kill();
        }
    }

    [Fact]
    public async Task PesoLidoDaBalancaNosProtocolosQuePedemComENQ()
    {
        Assert.Equal((true, 2.375m, ""), await LerAsync("peso"));
        Assert.Equal((true, 2.375m, ""), await LerAsync("peso", "Elgin (DP30)"));
    }

    [Fact]
    public async Task BalancaMudaOuSemNumeroFalhaComAMensagem()
    {
        var muda = await LerAsync("nada");
        Assert.False(muda.Sucesso);
        // A scale that never answers fails with a message naming the port, which is the stub's
        // /dev/ path.
        Assert.StartsWith("Não foram recebidos dados da balança na porta /dev/", muda.Mensagem);

        Assert.Equal((false, 0m, "Não foi possível extrair um valor de peso válido dos dados recebidos."), await LerAsync("texto"));
        // An empty port is refused before anything is opened, so no stub is needed.
        Assert.Equal((false, 0m, "A porta COM da balança não está configurada."), await BalancaService.LerPesoAsync(new ConfigBalanca { PortaCOM = "" }));
    }
}
