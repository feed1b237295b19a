using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models
{
    // Modelo para receber a resposta da API (JSON com Base64)
    public class LogoClienteModel
    {
        /// <summary>
        /// Carries the image as Base64 text and is null when the reply omits it, so callers must
        /// check before decoding.
        /// </summary>
        [JsonPropertyName("imagem")]
        public string? ImagemBase64 { get; set; }
        [JsonPropertyName("rpo")]
        public string? Rpo { get; set; }
    }

    // Modelo para enviar a requisição (JSON com RPO)
    public class RequisicaoLogo
    {
        [JsonPropertyName("rpo")]
        public string? Rpo { get; set; }
    }
}
