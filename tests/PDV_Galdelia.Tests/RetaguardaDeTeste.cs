using System.Text.Json;

namespace PDV_Galdelia.Tests;

/// <summary>
/// Base dos testes contra o stand-in da retaguarda (stubs/BackOffice, iniciado pelo .ci/run com
/// SSL_CERT_FILE): banco vazio e a retaguarda de volta ao seed antes de cada teste.
/// </summary>
public abstract class RetaguardaDeTeste : BancoDeTeste
{
    private static readonly HttpClient Ganchos = new() { BaseAddress = new Uri("https://api.pdv.example/_teste/") };

    protected RetaguardaDeTeste()
    {
        Ganchos.PostAsync("reset", null).GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }

    /// <summary>O que a retaguarda recebeu da loja: vendas, aberturas, sangrias e fechamentos.</summary>
    protected static async Task<JsonElement> EstadoAsync(string rpo = "1001") =>
        JsonDocument.Parse(await Ganchos.GetStringAsync($"estado?rpo={rpo}")).RootElement;

    /// <summary>Quantos itens de cada lista do estado, na ordem vendas, aberturas, sangrias, fechamentos.</summary>
    protected static async Task<(int, int, int, int)> RecebidosAsync()
    {
        var e = await EstadoAsync();
        return (e.GetProperty("vendas").GetArrayLength(), e.GetProperty("aberturas").GetArrayLength(),
            e.GetProperty("sangrias").GetArrayLength(), e.GetProperty("fechamentos").GetArrayLength());
    }
}
