/*
 * Login request body, serialized with the lower-case JSON names given by the attributes;
 * Suprimento is sent as a string that defaults to "0.00".
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Services
{
    public class LoginRequest
    {
        [JsonPropertyName("pagina")]
        public int Pagina { get; set; }

        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = "";

        [JsonPropertyName("usuario")]
        public string Usuario { get; set; } = "";

        [JsonPropertyName("senha")]
        public string Senha { get; set; } = "";

        [JsonPropertyName("suprimento")]
        public string Suprimento { get; set; } = "0.00";
    }
}
