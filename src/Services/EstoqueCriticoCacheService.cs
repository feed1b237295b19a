using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PDV_Galdelia.Services.Data
{
    /// <summary>
    /// In-memory only: contents are lost on restart and hold whatever product ids the last updates
    /// reported.
    /// </summary>
    public class EstoqueCriticoCacheService
    {
        private static EstoqueCriticoCacheService? _instance;

        public static EstoqueCriticoCacheService Instance
        {
            get { return _instance ??= new EstoqueCriticoCacheService(); }
        }

        private readonly HashSet<string> _produtosSemEstoque = new();

        private EstoqueCriticoCacheService()
        {
        }

        /// <summary>
        /// Atualiza o cache de estoque crítico com os produtos mais recentes
        /// </summary>
        public void AtualizarCache(List<Produto> produtos)
        {
            // Only the products passed in are touched; ids absent from the list keep their
            // previous state, so a partial list never clears the others.
            foreach (var produto in produtos)
            {
                // Usamos Estoque <= 0 como indicador crítico
                if (produto.Estoque <= 0)
                {
                    // HashSet ignores duplicates, so repeated updates of the same out-of-stock
                    // product are harmless.
                    _produtosSemEstoque.Add(produto.Id);
                }
                else
                {
                    _produtosSemEstoque.Remove(produto.Id);
                }
            }
        }

        /// <summary>
        /// Reseta o cache de estoque crítico
        /// </summary>
        public void LimparCache()
        {
            _produtosSemEstoque.Clear();
        }

        /// <summary>
        /// Verifica se um produto está com estoque crítico (cache)
        /// </summary>
        public bool TemEstoqueCritico(string idProduto)
        {
            return _produtosSemEstoque.Contains(idProduto);
        }
    }
}
