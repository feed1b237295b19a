/*
 * Request body for opening a cash register, carrying rpo, the operator's credentials and the
 * opening amount.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RequisicaoAbertura
    {
        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = string.Empty;

        [JsonPropertyName("usuario")]
        public string UsuarioCaixa { get; set; } = string.Empty;

        [JsonPropertyName("senha")]
        public string Senha { get; set; } = string.Empty;

        /// <summary>
        /// The opening amount is sent as text, so any number formatting has to be done before it is
        /// set.
        /// </summary>
        [JsonPropertyName("valor_abertura")]
        public string ValorAbertura { get; set; } = string.Empty;
    }
}
