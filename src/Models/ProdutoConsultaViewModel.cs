using System.Collections.Generic;
using System.Linq;
using PDV_Galdelia.Models.Entities;

namespace PDV_Galdelia.Models
{
    /// <summary>
    /// Representa um produto para ser exibido na tela de consulta de estoque.
    /// Envolve o produto original e adiciona dados calculados.
    /// </summary>
    public class ProdutoConsultaViewModel
    {
        private Produto produtoOriginal;

        // O estoque disponível calculado
        public decimal EstoqueDisponivel { get; }

        // Propriedades que o XAML usa (e que virão do 'produtoOriginal')
        public string Id => produtoOriginal.Id;
        public string Descricao => produtoOriginal.Descricao;
        public string CodigoBarras => produtoOriginal.CodigoBarras ?? string.Empty;
        public Produto ProdutoOriginal { get => produtoOriginal;}
        public decimal Preco => produtoOriginal.Preco;

        // Esta é a propriedade chave:
        // O DataGrid da tela de consulta está procurando por 'ProdutoConsultaViewModel.Estoque'
        // Vamos fazer ela retornar o estoque calculado.
        public decimal Estoque => EstoqueDisponivel;

        /// <summary>
        /// Neither argument may be null, and every cart item must have a Produto, or the lookup
        /// throws.
        /// </summary>
        public ProdutoConsultaViewModel(Produto produto, List<ItemVenda> itensDaVenda)
        {
            // Kept so the screen can reach the original product without a copy.
            this.produtoOriginal = produto;

            // Lógica para calcular o estoque disponível subtraindo o que está no carrinho
            decimal qtdNoCarrinho = itensDaVenda
                .Where(i => i.Produto.Id == produto.Id)
                .Sum(i => i.Quantidade);

            // Every cart line for this product is subtracted; a product not in the cart
            // subtracts 0. Example: stock 10, cart 3 gives 7. The result goes negative when the
            // cart holds more than the stock.
            this.EstoqueDisponivel = produtoOriginal.Estoque - qtdNoCarrinho;
        }
    }
}
