namespace PDV_Galdelia.Models.Entities
{
    /// <summary>
    /// Representa um item individual adicionado a uma venda em andamento.
    /// </summary>
    public class ItemVenda
    {
        /// <summary>
        /// Defaults to empty because the read methods match it against Produtos.Descricao to find
        /// the product.
        /// </summary>
        public string Descricao { get; set; } = string.Empty;
        public decimal Quantidade { get; set; }
        public decimal ValorUnitario { get; set; }

        /// <summary>
        /// Calcula o subtotal deste item (quantidade vezes valor unitário).
        /// </summary>
        public decimal SubTotal => Quantidade * ValorUnitario;

        // Armazena a referência ao produto completo para futuras operações
        public Produto Produto { get; set; } = new Produto();
    }
}
