/*
 * Keeps an in-memory list of all products, loaded from the local SQLite Produtos table, for lookup
 * by barcode or API id. The single instance is created lazily, and its list starts empty, so
 * lookups return null until CarregarCacheDoBancoAsync has run. Loading holds DatabaseService's
 * semaphore while reading and then replaces the whole list in one assignment.
 */
using Microsoft.Data.Sqlite;
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PDV_Galdelia.Services.Data
{
    public class ProdutoCacheService
    {
        private static readonly Lazy<ProdutoCacheService> _instance =
            new Lazy<ProdutoCacheService>(() => new ProdutoCacheService());

        public static ProdutoCacheService Instance => _instance.Value;

        /// <summary>
        /// Replaced as a whole on each load; this class never changes it in place.
        /// </summary>
        private List<Produto> _cacheProdutos = new List<Produto>();
        private readonly DatabaseService _dbService;

        private ProdutoCacheService()
        {
            _dbService = DatabaseService.Instance;
        }

        public async Task CarregarCacheDoBancoAsync()
        {
            var produtos = new List<Produto>();

            // Waits on the database service's semaphore and releases it in the finally block, so
            // this read is serialized with other code that takes the same semaphore.
            await _dbService.GetSemaphore().WaitAsync();
            try
            {
                _dbService.VerificarConexao("ProdutoCacheService.CarregarCacheDoBancoAsync");
                var conn = _dbService.GetConnection();

                using (var command = conn.CreateCommand())
                {
                    command.CommandText = @"SELECT IdApi, Descricao, CodigoBarras, Preco, Estoque FROM Produtos";
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A NULL barcode becomes an empty string. BuscarPorCodigo can never
                            // match it, because blank codes are rejected before the search.
                            produtos.Add(new Produto
                            {
                                Id = reader.GetString(0),
                                Descricao = reader.GetString(1),
                                CodigoBarras = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                Preco = reader.GetDecimal(3),
                                Estoque = reader.GetDecimal(4) 
                            });
                        }
                    }
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release();
            }

            // Assigned only after the read finished and the semaphore was released; if reading
            // throws, the previous list stays in place.
            _cacheProdutos = produtos;
        }
        public List<Produto> GetProdutos()
        {
            // Returns the cached list itself, not a copy.
            return _cacheProdutos;
        }
        public Produto? BuscarPorCodigo(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return null;

            // For each product the barcode is checked before the id, ignoring case. The first
            // product in load order whose barcode or id matches is returned.
            return _cacheProdutos.FirstOrDefault(p =>
                (p.CodigoBarras != null && p.CodigoBarras.Equals(codigo, StringComparison.OrdinalIgnoreCase)) ||
                (p.Id != null && p.Id.Equals(codigo, StringComparison.OrdinalIgnoreCase)));
        }

        public Produto? BuscarPorIdApi(string idApi)
        {
            if (string.IsNullOrWhiteSpace(idApi)) return null;
            // Unlike BuscarPorCodigo, the id match here is exact and case-sensitive.
            return _cacheProdutos.FirstOrDefault(p => p.Id == idApi);
        }
    }
}
