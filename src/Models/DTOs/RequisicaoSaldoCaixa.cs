/*
 * Request for a cash register balance, keyed by operator and rpo. Rpo has no default.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RequisicaoSaldoCaixa
    {
        [JsonPropertyName("usuario_caixa")]
        public string UsuarioCaixa { get; set; } = string.Empty;
        [JsonPropertyName("rpo")]
        public string Rpo { get; set; }
    }
}
