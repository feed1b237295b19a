using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Services.Business;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace PDV_Galdelia.Services.API
{
    /// <summary>
    /// Envio de uma venda para a retaguarda (importa_venda.php, o mesmo do EnviaVendaService), sem
    /// mensagens na tela e sem imprimir o cupom: é o envio da sincronização em segundo plano.
    /// </summary>
    public static class VendaApiService
    {
        private const string ApiUrl = "https://api.pdv.example/endpoint_pdv/importa_venda.php";
        private const string ApiToken = "YOUR_API_TOKEN";

        // Status devolvidos; só Aceita (0) marca a venda como sincronizada.
        public const int Aceita = 0;
        public const int SemInternet = 1;
        public const int SemRpo = 2;
        public const int ErroHttp = 3;
        public const int ErroApi = 4;
        public const int Excecao = 5;

        /// <summary>
        /// Nunca lança exceção. Corpo traz a resposta crua da retaguarda quando ela respondeu, ou o
        /// texto do erro quando a venda nem chegou lá.
        /// </summary>
        public static async Task<(int Status, string Corpo)> EnviarVendaAsync(ItemVendaResposta venda)
        {
            if (!ConexaoService.VerificarInternet())
                return (SemInternet, "Sem conexão com a internet.");

            if (string.IsNullOrEmpty(venda.Rpo))
                return (SemRpo, "RPO não configurado.");

            try
            {
                using var client = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl);
                request.Headers.Add("Token", ApiToken);
                request.Content = new StringContent(JsonSerializer.Serialize(venda), Encoding.UTF8, "application/json");

                using var response = await client.SendAsync(request);
                var corpo = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    return (ErroHttp, string.IsNullOrEmpty(corpo) ? $"HTTP {(int)response.StatusCode}" : corpo);

                // Status de sucesso com "erro" no corpo: a retaguarda recusou a venda
                var resposta = JsonSerializer.Deserialize<RespostaVendaComPdf>(corpo);
                if (!string.IsNullOrEmpty(resposta?.Erro))
                    return (ErroApi, corpo);

                return (Aceita, corpo);
            }
            catch (Exception ex)
            {
                return (Excecao, $"Exceção interna: {ex.Message}");
            }
        }
    }
}
