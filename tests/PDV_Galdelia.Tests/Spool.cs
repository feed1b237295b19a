using System.Text;

namespace PDV_Galdelia.Tests;

/// <summary>
/// Lê os trabalhos que o stand-in do spooler (stubs/winspool) gravou para uma impressora.
/// </summary>
public static class Spool
{
    public static readonly Encoding CodePage850 = CodePagesEncodingProvider.Instance.GetEncoding(850)!;

    /// <summary>Nome de impressora novo a cada teste, para a pasta começar vazia.</summary>
    public static string NovaImpressora() => "TERMICA-" + Guid.NewGuid().ToString("N")[..8];

    public static List<byte[]> Trabalhos(string impressora)
    {
        string pasta = Path.Combine(Environment.GetEnvironmentVariable("WINSPOOL_DIR") is { Length: > 0 } dir
            ? dir : Path.Combine(Path.GetTempPath(), "winspool"), impressora);
        return Directory.Exists(pasta)
            ? Directory.GetFiles(pasta).Order(StringComparer.Ordinal).Select(File.ReadAllBytes).ToList()
            : new List<byte[]>();
    }
}
