/*
 * One line of an order in JSON form, with product id, quantity and item value under the keys
 * id_produto, qnt and vlr_iten.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.Entities
{
    public class ItemComanda
    {
        [JsonPropertyName("id_produto")]
        public string IdProduto { get; set; }

        [JsonPropertyName("qnt")]
        public decimal Quantidade { get; set; }

        [JsonPropertyName("vlr_iten")]
        public decimal ValorItem { get; set; }
    }
}
