using System;
using System.Collections.Concurrent;

namespace PDV_Galdelia.Services.Data
{
    /// <summary>
    /// Estoque que cada produto tinha na primeira consulta do turno, em memória. A consulta de
    /// produtos roda em outra thread, por isso o dicionário é concorrente.
    /// </summary>
    public class EstoqueTurnoCacheService
    {
        private static readonly Lazy<EstoqueTurnoCacheService> _instance =
            new Lazy<EstoqueTurnoCacheService>(() => new EstoqueTurnoCacheService());

        public static EstoqueTurnoCacheService Instance => _instance.Value;

        private readonly ConcurrentDictionary<string, decimal> _estoqueAbertura = new ConcurrentDictionary<string, decimal>();

        private EstoqueTurnoCacheService()
        {
        }

        /// <summary>
        /// Na primeira chamada do turno para o produto guarda o estoque informado e o devolve; nas
        /// seguintes devolve o que ficou guardado.
        /// </summary>
        public decimal ObterOuRegistrarEstoqueAbertura(string idProduto, decimal estoqueAtual)
        {
            return _estoqueAbertura.GetOrAdd(idProduto, estoqueAtual);
        }

        /// <summary>
        /// Esquece o turno inteiro; chamado quando o caixa é fechado.
        /// </summary>
        public void LimparTurno()
        {
            _estoqueAbertura.Clear();
        }
    }
}
