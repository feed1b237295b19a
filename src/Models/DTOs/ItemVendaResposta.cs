/*
 * Maps one sale as exchanged in JSON, binding snake_case keys through JsonPropertyName. It carries
 * the sale header fields, a list of sold items, a list of payment entries and the totals.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class ItemVendaResposta
    {
        [JsonPropertyName("id_venda")]
        public string IdVenda { get; set; } = string.Empty;

        [JsonPropertyName("id_usuario")]
        public string IdUsuario { get; set; } = string.Empty;

        [JsonPropertyName("cpf_nota")]
        public string CpfNota { get; set; } = string.Empty;

        [JsonPropertyName("vlr_total_desconto")]
        public decimal ValorTotalDesconto { get; set; }

        [JsonPropertyName("tipo_venda")]
        public string TipoVenda { get; set; } = string.Empty;

        /// <summary>
        /// The sale date is held as raw text, and nothing here parses or checks its format.
        /// </summary>
        [JsonPropertyName("data_venda")]
        public string DataVenda { get; set; } = string.Empty;

        [JsonPropertyName("itens")]
        public List<ItemVendaInformacoes> Itens { get; set; } = new();

        [JsonPropertyName("financeiro")]
        public List<ItemVendaPagamento> Financeiro { get; set; } = new();

        [JsonPropertyName("vlr_total")]
        public decimal ValorTotal { get; set; }

        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = string.Empty;

        /// <summary>
        /// Comanda is the only nullable property. Both lists start empty, and the other strings
        /// default to empty, so they are not null when the JSON omits them.
        /// </summary>
        [JsonPropertyName("comanda")]
        public string? Comanda { get; set; }
    }
}
