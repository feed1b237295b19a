using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.Entities
{
    /// <summary>
    /// Produto do catálogo, como vem nos itens das páginas da API (preço e estoque chegam como
    /// texto) e como fica na tabela Produtos (IdApi, Descricao, CodigoBarras, Preco, Estoque).
    /// </summary>
    public class Produto
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("nome")]
        public string Descricao { get; set; } = string.Empty;

        [JsonPropertyName("ean")]
        public string? CodigoBarras { get; set; }

        [JsonPropertyName("preco")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public decimal Preco { get; set; }

        [JsonPropertyName("estoque")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public decimal Estoque { get; set; }
    }
}
