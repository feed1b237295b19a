/*
 * Closing response carrying an "erro" text and a "sucesso" text. Both start null.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RespostaFechamentoApi
    {
        [JsonPropertyName("erro")]
        public string Erro { get; set; }

        [JsonPropertyName("sucesso")]
        public string Sucesso { get; set; }
    }
}
