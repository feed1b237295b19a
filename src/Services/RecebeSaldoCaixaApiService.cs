/*
 * Fetches a cash-register balance from the back office. It posts the stored RPO together with the
 * given user id and deserializes the reply into RespostaSaldoApi. Every failure yields null: a
 * missing RPO, an HTTP error status, a network fault or unreadable JSON.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PDV_Galdelia.Models;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services
{
    public class RecebeSaldoCaixaApiService
    {
        private readonly HttpClient _client = new HttpClient();

   
        private const string ApiUrl = "https://pdv-api.example/endpoint_pdv/retorna_saldo_caixa.php";
        private const string ApiToken = "YOUR_API_TOKEN";


        /// <summary>
        /// Each instance has its own HttpClient, and the Token header is set once here.
        /// </summary>
        public RecebeSaldoCaixaApiService()
        {
            _client.DefaultRequestHeaders.Add("Token", ApiToken);
        }

        public async Task<RespostaSaldoApi> ObterSaldoOnlineAsync(string usuarioId)
        {
            try
            {
                
                var dbService = DatabaseService.Instance;

               
                string rpoSistema = await dbService.LerConfigAsync("RPO");

                
                if (string.IsNullOrEmpty(rpoSistema)) return null;

                var requestObjeto = new RequisicaoSaldoCaixa
                {
                    Rpo = rpoSistema, 

                    UsuarioCaixa = usuarioId
                };

                string jsonBody = JsonSerializer.Serialize(requestObjeto);
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await _client.PostAsync(ApiUrl, content);
                // An HTTP error status throws here and ends up as the null returned by the catch.
                response.EnsureSuccessStatusCode();

                string jsonResposta = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<RespostaSaldoApi>(jsonResposta);
            }
            catch (Exception )
            {
                return null;
            }
        }
    }
}
