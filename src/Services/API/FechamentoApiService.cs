using PDV_Galdelia.Models;
using RequisicaoFechamento = PDV_Galdelia.Models.DTOs.RequisicaoFechamento;
using RespostaFechamentoApi = PDV_Galdelia.Models.DTOs.RespostaFechamentoApi;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PDV_Galdelia.Services.API
{
    /// <summary>
    /// Each instance owns its own HttpClient with the Token header set once in the constructor.
    /// </summary>
    public class FechamentoApiService
    {
        // Endpoint do novo webservice para CAIXA
        private const string ApiUrl = "https://api.pdv.example/endpoint_pdv/fechar_caixa.php";
        private const string ApiToken = "YOUR_API_TOKEN";
        private readonly HttpClient _client = new HttpClient();

        // Força o System.Text.Json a converter nomes de propriedades de C# (PascalCase) 
        // para snake_case exigido pela API (ex: LoginId -> login_id, EmailEnviado -> email_enviado)
        private static readonly JsonSerializerOptions SnakeCaseOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public FechamentoApiService()
        {
            _client.DefaultRequestHeaders.Add("Token", ApiToken);
        }

        /// <summary>
        /// Never throws for HTTP or network failures; every failure comes back as a response object
        /// with Erro filled, and null is possible only when the success body deserializes to JSON
        /// null.
        /// </summary>
        public async Task<RespostaFechamentoApi?> EnviarFechamentoAsync(RequisicaoFechamento requisicao)
        {
            // IMPORTANTE: A API exige o campo RPO no corpo da mensagem do caixa para validar a loja
            if (string.IsNullOrEmpty(requisicao.Rpo))
            {
                // Checked before any network call, so a missing RPO never reaches the server.
                return new RespostaFechamentoApi { Erro = "RPO não configurado." };
            }

            // Serializa usando as Options para garantir o snake_case (ex: data_fechamento, login_id)
            return await PostarAsync(_client, ApiUrl, requisicao, SnakeCaseOptions);
        }

        /// <summary>
        /// O envio e a leitura da resposta, que a abertura do caixa (AberturaCaixaApiService)
        /// também usa: toda falha volta como resposta com Erro, nunca como exceção.
        /// </summary>
        internal static async Task<RespostaFechamentoApi?> PostarAsync(HttpClient client, string url, object requisicao, JsonSerializerOptions? opcoes)
        {
            try
            {
                var json = JsonSerializer.Serialize(requisicao, requisicao.GetType(), opcoes);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Envia a requisição ao webservice
                var response = await client.PostAsync(url, content);
                var conteudoResposta = await response.Content.ReadAsStringAsync();

                // Tratamento de erros HTTP (400, 500, etc.)
                if (!response.IsSuccessStatusCode)
                {
                    try
                    {
                        // Tenta extrair a mensagem amigável retornada pelo webservice
                        var erroApiObj = JsonSerializer.Deserialize<RespostaFechamentoApi>(conteudoResposta);
                        // Only an error body with a non-empty Erro is passed through; any other
                        // body, including non-JSON, falls to the generic status-code message
                        // below.
                        if (!string.IsNullOrEmpty(erroApiObj?.Erro))
                        {
                            return erroApiObj;
                        }
                    }
                    catch { }

                    // Example: a 500 with an HTML body yields "A API retornou um erro de
                    // comunicação HTTP (500)."
                    return new RespostaFechamentoApi
                    {
                        Erro = $"A API retornou um erro de comunicação HTTP ({(int)response.StatusCode})."
                    };
                }

                // Traduz o JSON de retorno do webservice para o modelo C#
                return JsonSerializer.Deserialize<RespostaFechamentoApi>(conteudoResposta);
            }
            catch (Exception ex)
            {
                // Prepara o retorno padronizado para tratamento no fechamento local
                return new RespostaFechamentoApi { Erro = $"Falha crítica de conexão: {ex.Message}" };
            }
        }
    }
}
