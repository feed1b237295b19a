/*
 * One payment line of a sale, read from or written to JSON under the keys valor and forma_pag.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class ItemVendaPagamento
    {
        [JsonPropertyName("valor")]
        public decimal Valor { get; set; }

        [JsonPropertyName("forma_pag")]
        public string FormaPagamento { get; set; } = string.Empty;
    }
}
