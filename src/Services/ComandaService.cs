using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PDV_Galdelia.Models;
using PDV_Galdelia.Services.Data;
using System.Windows;

namespace PDV_Galdelia.Services
{
    public class ComandaService
    {
        /// <summary>
        /// Each instance has its own client, and the Token header is added once per instance.
        /// Adding it again would repeat the header value.
        /// </summary>
        private readonly HttpClient _client = new();
        private const string ApiUrl = "https://pdv-api.example/endpoint_pdv/retorna_comanda.php";
        private const string ApiToken = "YOUR_API_TOKEN"; // Token de autenticação

        public ComandaService()
        {
            // A chave do token é fixa, então definimos uma única vez.
            _client.DefaultRequestHeaders.Add("Token", ApiToken);
        }

        /// <summary>
        /// Returns null when RPO is missing, on a non-success status, or on any exception, and in
        /// each case a message box is shown. The default deserializer options match property names
        /// case-sensitively.
        /// </summary>
        public async Task<RespostaComanda?> BuscarComandaAsync(string codigoComanda)
        {
            string jsonPayload = string.Empty;
            try
            {
                // Lê o valor do RPO do banco de dados em vez de usar uma constante.
                string? rpo = await DatabaseService.Instance.LerConfigAsync("RPO");
                if (string.IsNullOrEmpty(rpo))
                {
                    MessageBox.Show("RPO não configurado. Impossível buscar comanda.", "Erro de Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                // Monta o objeto anônimo para serializar em JSON manualmente.
                var corpoRequisicao = new { rpo = rpo, comanda = codigoComanda };

                // Opções de serialização para tornar o JSON "bonito" (formatado com indentação).
                var serializeOptions = new JsonSerializerOptions { WriteIndented = true };

                // Serializa o objeto em uma string JSON formatada.
                jsonPayload = JsonSerializer.Serialize(corpoRequisicao, serializeOptions);
                // Indentation only changes layout. The fields sent are rpo and comanda.
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var response = await _client.PostAsync(ApiUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show($"Erro ao comunicar com o servidor: {response.ReasonPhrase}\n\nResposta do Servidor:\n{responseString}", "Erro de Rede", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                return JsonSerializer.Deserialize<RespostaComanda>(responseString);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ocorreu um erro inesperado ao buscar a comanda: {ex.Message}", "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }
    }
}
