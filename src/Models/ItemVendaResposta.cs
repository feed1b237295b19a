/*
 * Maps a sale record in JSON: header fields such as ids, totals, CPF and sale type, plus item
 * lines (ItemVendaInformacoes) and payment entries (ItemVendaPagamento).
 */
using System.Text.Json.Serialization;
using PDV_Galdelia.Models.DTOs;

namespace PDV_Galdelia.Models
{
    public class ItemVendaResposta
    {
        // Principais campos esperados na resposta da venda
        [JsonPropertyName("rpo")]
        public string? Rpo { get; set; }

        [JsonPropertyName("id_venda")]
        public string IdVenda { get; set; } = string.Empty;

        [JsonPropertyName("vlr_total_desconto")]
        public decimal ValorTotalDesconto { get; set; }

        [JsonPropertyName("vlr_total")]
        public decimal ValorTotal { get; set; }

        [JsonPropertyName("id_usuario")]
        public string IdUsuario { get; set; } = string.Empty;

        /// <summary>
        /// Comanda and Rpo are the only nullable strings here; the other string fields start as
        /// empty strings.
        /// </summary>
        [JsonPropertyName("comanda")]
        public string? Comanda { get; set; }

        [JsonPropertyName("cpf_nota")]
        public string CpfNota { get; set; } = string.Empty;

        [JsonPropertyName("tipo_venda")]
        public string TipoVenda { get; set; } = string.Empty;

        /// <summary>
        /// The sale date stays raw text, and no date parsing happens in this model.
        /// </summary>
        [JsonPropertyName("data_venda")]
        public string DataVenda { get; set; } = string.Empty;

        /// <summary>
        /// Itens and Financeiro start as empty lists, so JSON that omits these keys leaves empty
        /// collections rather than null.
        /// </summary>
        [JsonPropertyName("itens")]
        public List<ItemVendaInformacoes> Itens { get; set; } = new();

        [JsonPropertyName("financeiro")]
        public List<ItemVendaPagamento> Financeiro { get; set; } = new();
    }
}
