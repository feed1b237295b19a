using PDV_Galdelia.Models.DTOs;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace PDV_Galdelia.Services.API
{
    /// <summary>
    /// Avisa a retaguarda da abertura do caixa (valor de abertura do operador). Mesmo padrão do
    /// FechamentoApiService: um HttpClient por instância, com o Token no construtor.
    /// </summary>
    public class AberturaCaixaApiService
    {
        private const string ApiUrl = "https://api.pdv.example/endpoint_pdv/abrir_caixa.php";
        private const string ApiToken = "YOUR_API_TOKEN";
        private readonly HttpClient _client = new HttpClient();

        public AberturaCaixaApiService()
        {
            _client.DefaultRequestHeaders.Add("Token", ApiToken);
        }

        /// <summary>
        /// Nunca lança exceção nem mostra mensagem (roda na sincronização em segundo plano): toda
        /// falha volta com Erro preenchido. Sem RPO nada é enviado.
        /// </summary>
        public async Task<RespostaFechamentoApi?> EnviarAberturaAsync(RequisicaoAbertura requisicao)
        {
            if (string.IsNullOrEmpty(requisicao.Rpo))
            {
                return new RespostaFechamentoApi { Erro = "RPO não configurado." };
            }

            // Os nomes do JSON vêm dos atributos da requisição (rpo, usuario, senha, valor_abertura)
            return await FechamentoApiService.PostarAsync(_client, ApiUrl, requisicao, null);
        }
    }
}
