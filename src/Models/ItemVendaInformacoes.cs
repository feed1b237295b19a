/*
 * Carries one sold line (product id, quantity and item value), bound to the JSON keys id_produto,
 * qnt and vlr_item.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models
{
    public class ItemVendaInformacoes
    {
        [JsonPropertyName("id_produto")]
        public string IdProduto { get; set; } = string.Empty;

        [JsonPropertyName("qnt")]
        public decimal Quantidade { get; set; }

        [JsonPropertyName("vlr_item")]
        public decimal ValorItem { get; set; }
    }
}
