/*
 * Maps one sale item's quantity, price and product id to short JSON keys; missing numbers stay
 * null, not zero.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class ItemVendaInformacoes
    {
        [JsonPropertyName("qnt")]
        public decimal? Quantidade { get; set; } = null;

        [JsonPropertyName("vlr_item")]
        public decimal? ValorItem { get; set; } = null;

        [JsonPropertyName("id_produto")]
        public string IdProduto { get; set; } = string.Empty;
    }
}
