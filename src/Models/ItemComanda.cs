namespace PDV_Galdelia.Models
{
    using System.Text.Json.Serialization; // Necessário para Serialização

    /// <summary>
    /// Order-ticket line serialized with the JSON names given in the attributes.
    /// </summary>
    public class ItemComanda
    {
        /// <summary>
        /// Chave estrangeira que identifica o produto.
        /// </summary>
        [JsonPropertyName("id_produto")]
        public string IdProduto { get; set; }

        /// <summary>
        /// Quantidade do produto neste item da comanda.
        /// </summary>
        [JsonPropertyName("qnt")]
        public decimal Quantidade { get; set; }

        /// <summary>
        /// Valor unitário do produto no item da comanda.
        /// </summary>
        [JsonPropertyName("vlr_iten")]
        public decimal ValorItem { get; set; }
    }
}
