/*
 * Fetches a store's logo as a Base64 string by posting its RPO as JSON to a fixed endpoint. An
 * empty RPO, no connection, a non-success status, an empty image field or any exception all return
 * null. Callers therefore only have to handle a missing logo.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Services.Business;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PDV_Galdelia.Services
{
    public class LogoClienteService
    {
        private readonly HttpClient _httpClient;
        private const string ApiUrl = "https://api.pdv.example/endpoint_pdv/retorna_imagem.php";

        public LogoClienteService()
        {
            _httpClient = new HttpClient();
            // Each instance owns its own HttpClient. A request still pending after 30 seconds is
            // cancelled, lands in the catch and returns null.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Busca a logo na API usando o RPO (ID da Loja) e retorna a string Base64.
        /// </summary>
        public async Task<string?> BuscarLogoBase64Async(string rpo)
        {
            if (string.IsNullOrEmpty(rpo)) return null;

            // Checagem de conexão rápida antes de tentar
            if (!ConexaoService.VerificarInternet()) return null;

            try
            {
                var payload = new RequisicaoLogo { Rpo = rpo };
                // Case-insensitive property names apply only when reading the response; the
                // request is serialized with default options.
                var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                string jsonPayload = JsonSerializer.Serialize(payload);

                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(ApiUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    string jsonString = await response.Content.ReadAsStringAsync();
                    var resultado = JsonSerializer.Deserialize<LogoClienteModel>(jsonString, jsonOptions);

                    // A null result and an empty ImagemBase64 both fall through to null.
                    if (!string.IsNullOrEmpty(resultado?.ImagemBase64))
                    {
                        return resultado.ImagemBase64;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                // Falha silenciosa para não travar o PDV
                return null;
            }
        }
    }
}
