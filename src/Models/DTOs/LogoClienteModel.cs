/*
 * Carries a client logo as a Base64 string under "imagem", tied to an "rpo" key.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class LogoClienteModel
    {
        [JsonPropertyName("imagem")]
        public string ImagemBase64 { get; set; } = null!;
        /// <summary>
        /// Both properties start null despite their non-nullable types.
        /// </summary>
        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = null!;
    }
}
