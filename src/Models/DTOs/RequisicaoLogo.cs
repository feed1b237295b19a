/*
 * Request body that asks for a logo by its single "rpo" key.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RequisicaoLogo
    {
        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = null!;
    }
}
