/*
 * Response for a comanda, holding its id and its ItemComanda entries. The entries default to an
 * empty list.
 */
using PDV_Galdelia.Models.Entities;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RespostaComanda
    {
        [JsonPropertyName("id_comanda")]
        public string IdComanda { get; set; }

        [JsonPropertyName("itens")]
        public List<ItemComanda> Itens { get; set; } = new();
    }
}
