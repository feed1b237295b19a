/*
 * Login request body with rpo, user name and password, plus a supply amount (suprimento) sent as
 * text. All fields default to empty strings.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RequisicaoLogin
    {
        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = string.Empty;

        [JsonPropertyName("usuario")]
        public string Usuario { get; set; } = string.Empty;

        [JsonPropertyName("senha")]
        public string Senha { get; set; } = string.Empty;

        [JsonPropertyName("suprimento")]
        public string Suprimento { get; set; } = string.Empty;
    }
}
