/*
 * Stores point-of-sale sales in a local SQLite database and reads them back for synchronization
 * and for closing the cash register. Every method waits on the semaphore from DatabaseService,
 * checks the connection, works on the shared connection, and releases the semaphore in a finally
 * block, so it is returned even when a query throws. A sale is written as one Vendas header plus
 * one ItensVenda row per item inside a single transaction. The three readers rebuild VendaPendente
 * objects with two queries: headers first into a dictionary keyed by local id, then every item of
 * those sales joined to Produtos by description. MarcarVendaComoSincronizadaAsync sets the
 * Sincronizada flag that the pending-sale readers filter on, and ExcluirVendaAsync removes a sale
 * together with its items.
 */
namespace PDV_Galdelia.Services.Business
{
    using PDV_Galdelia.Models;
    using PDV_Galdelia.Models.DTOs;
    using PDV_Galdelia.Models.Entities;
    using PDV_Galdelia.Services.Data;
    using System;
    using System.Collections.Generic; // Necessário para List<>
    using System.Linq; // Necessário para .Sum() e .ToList()
    using System.Threading.Tasks;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// Holds no state besides the DatabaseService reference; the open cash session is looked up
    /// from CaixaService on each call instead of being cached here.
    /// </summary>
    public class VendaService
    {
        // Obtém a instância Singleton
        private readonly DatabaseService _dbService = DatabaseService.Instance;

        /// <summary>
        /// Saves a finished sale and returns its local row id. Total is the plain sum of item
        /// subtotals, e.g. 2 × 3.50 plus 1 × 5.00 gives 12.00; the discount is stored beside it in
        /// TipoDesconto and ValorDesconto and is not subtracted here. The payment list goes into
        /// one JSON column, and an empty CPF or discount type is written as NULL.
        /// </summary>
        public async Task<long> SalvarVendaAsync(List<ItemVenda> itens, string formaPagamento, string cpfNota, string tipoVenda, string tipoDesconto, decimal valorDesconto, List<ItemVendaPagamento> pagamentos)
        {
            // Stays -1 only when last_insert_rowid comes back null; an exception leaves the method
            // without returning any id.
            long vendaId = -1;

            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido

            try
            {
                _dbService.VerificarConexao("VendaService.SalvarVendaAsync");
                var connection = _dbService.GetConnection(); // Obtém a conexão
                
                // If anything throws before Commit, disposing the uncommitted transaction rolls it
                // back, so a header is never left without the item rows that were meant to follow
                // it.
                using (var transaction = connection.BeginTransaction())
                {
                    using var command = connection.CreateCommand();
                    // Microsoft.Data.Sqlite requires a command on a connection with a pending
                    // transaction to be enlisted in it, otherwise execution throws.
                    command.Transaction = transaction;

                    var pagamentosJson = System.Text.Json.JsonSerializer.Serialize(pagamentos); // Serializa a lista

                    // Checked inside the transaction, so a missing session throws before any row
                    // is inserted and the rollback leaves the database unchanged.
                    var sessaoAtual = CaixaService.GetSessaoAtual();
                    if (sessaoAtual == null)
                    {
                        // O caixa DEVE estar aberto para completar a venda.
                        throw new InvalidOperationException("Não há uma sessão de caixa aberta para registrar a venda.");
                    }

                    command.CommandText = @"INSERT INTO Vendas (DataVenda, Total, FormaPagamento, CpfNota, TipoVenda, TipoDesconto, ValorDesconto, Pagamentos, SessaoId) VALUES (@DataVenda, @Total, @FormaPagamento, @CpfNota, @TipoVenda, @TipoDesconto, @ValorDesconto, @Pagamentos, @SessaoId);";

                    // Round-trip "o" format, which the readers below turn back into a DateTime
                    // with DateTime.Parse.
                    command.Parameters.AddWithValue("@DataVenda", DateTime.Now.ToString("o"));
                    command.Parameters.AddWithValue("@Total", itens.Sum(i => i.SubTotal));
                    command.Parameters.AddWithValue("@FormaPagamento", formaPagamento);
                    command.Parameters.AddWithValue("@CpfNota", string.IsNullOrWhiteSpace(cpfNota) ? DBNull.Value : cpfNota);
                    command.Parameters.AddWithValue("@TipoVenda", tipoVenda);
                    command.Parameters.AddWithValue("@TipoDesconto", string.IsNullOrEmpty(tipoDesconto) ? DBNull.Value : tipoDesconto);
                    command.Parameters.AddWithValue("@ValorDesconto", valorDesconto);
                    command.Parameters.AddWithValue("@Pagamentos", pagamentosJson);
                    command.Parameters.AddWithValue("@SessaoId", sessaoAtual.Id);

                    await command.ExecuteNonQueryAsync();

                    // The same command is reused; last_insert_rowid on this connection returns the
                    // Vendas Id just inserted, and every item row below is linked to it.
                    command.CommandText = "SELECT last_insert_rowid();";
                    var result = await command.ExecuteScalarAsync();
                    vendaId = (long)(result ?? -1L);

                    // Items keep only description, quantity and unit price, not a product key, so
                    // the readers later recover the product by matching the description. An empty
                    // list still saves a header with Total 0 and no items.
                    foreach (var item in itens)
                    {
                        command.CommandText = @"INSERT INTO ItensVenda (VendaId, Descricao, Quantidade, ValorUnitario) VALUES (@VendaId, @Descricao, @Quantidade, @ValorUnitario)";

                        // Clearing is needed because the one command is reused on every pass;
                        // without it the parameters of the previous item, and of the header
                        // insert, would still be attached.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@VendaId", vendaId);
                        command.Parameters.AddWithValue("@Descricao", item.Descricao);
                        command.Parameters.AddWithValue("@Quantidade", item.Quantidade);
                        command.Parameters.AddWithValue("@ValorUnitario", item.ValorUnitario);

                        await command.ExecuteNonQueryAsync();
                    }

                    // Reached only after the header and all items were inserted.
                    transaction.Commit();
                }
            }
            finally
            {
                // Runs on success, on the missing-session exception and on any database error.
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }

            return vendaId;
        }

        /// <summary>
        /// Returns the sales of one cash session that are still unsynchronized, each with its
        /// items.
        /// </summary>
        public async Task<List<VendaPendente>> GetVendasDaSessaoAsync(int sessaoId)
        {
            var vendasDict = new Dictionary<long, VendaPendente>();

            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido

            try
            {
                _dbService.VerificarConexao("VendaService.GetVendasDaSessaoAsync");
                var connection = _dbService.GetConnection(); // Obtém a conexão
                
                using (var cmdVendas = connection.CreateCommand())
                {
                    // Sincronizada = 0 leaves out sales already marked by
                    // MarcarVendaComoSincronizadaAsync.
                    cmdVendas.CommandText = "SELECT Id, DataVenda, Total, CpfNota, TipoVenda, Pagamentos, TipoDesconto, ValorDesconto FROM Vendas WHERE SessaoId = @SessaoId AND Sincronizada = 0";
                    cmdVendas.Parameters.AddWithValue("@SessaoId", sessaoId);
                    using var reader = await cmdVendas.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Column order matches the SELECT; money columns are read as double and
                        // cast to decimal, and NULLs fall back to "G" for TipoVenda, "[]" for
                        // payments, null for the discount type and 0 for its value.
                        var venda = new VendaPendente
                        {
                            IdVendaLocal = reader.GetInt64(0),
                            DataVenda = DateTime.Parse(reader.GetString(1)),
                            ValorTotal = (decimal)reader.GetDouble(2),
                            CpfNota = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                            TipoVenda = reader.IsDBNull(4) ? "G" : reader.GetString(4),
                            PagamentosJson = reader.IsDBNull(5) ? "[]" : reader.GetString(5),
                            TipoDesconto = reader.IsDBNull(6) ? null : reader.GetString(6),
                            ValorDesconto = reader.IsDBNull(7) ? 0 : (decimal)reader.GetDouble(7)
                        };
                        // Keying by Id lets the item query attach rows through VendaId without a
                        // second lookup per sale.
                        vendasDict.Add(venda.IdVendaLocal, venda);
                    }
                }

                // Se não houver vendas, retorna a lista vazia
                if (vendasDict.Count == 0)
                {
                    // Returning inside try still runs the finally below, and it avoids building an
                    // IN clause with no ids.
                    return new List<VendaPendente>();
                }

                // Busca TODOS os itens dessas vendas
                using (var cmdItens = connection.CreateCommand())
                {
                    // Keys are long values read from the Id column, joined into a list such as
                    // "4,7,9" for the IN clause.
                    var ids = string.Join(",", vendasDict.Keys);

                    // LEFT JOIN com Produtos para recuperar o Id da API e CodigoBarras
                    // O mapeamento de colunas deve ser:
                    // 0: VendaId, 1: Descricao, 2: Quantidade, 3: ValorUnitario, 4: p.IdApi, 5: p.CodigoBarras

                    cmdItens.CommandText = $@"
                        SELECT iv.VendaId, iv.Descricao, iv.Quantidade, iv.ValorUnitario, p.IdApi, p.CodigoBarras
                        FROM ItensVenda iv
                        LEFT JOIN Produtos p ON p.IdApi = (SELECT MIN(IdApi) FROM Produtos WHERE Descricao = iv.Descricao)
                        WHERE iv.VendaId IN ({ids})";

                    // If two products share a description, only the one with the lowest IdApi is
                    // joined, so each item yields a single row.
                    using var reader = await cmdItens.ExecuteReaderAsync();
                    // A single query brings the items of all listed sales; each row is routed to
                    // its sale by VendaId.
                    while (await reader.ReadAsync())
                    {
                        var vendaId = reader.GetInt64(0);
                        // Rows whose VendaId has no header in the dictionary are skipped.
                        if (vendasDict.TryGetValue(vendaId, out var venda))
                        {
                            // Criando um objeto Produto Mínimo para passar o ID (IdApi) e o CodigoBarras
                            // para a lógica de sincronização.
                            var itemVenda = new ItemVenda
                            {
                                Descricao = reader.GetString(1),
                                Quantidade = (decimal)reader.GetDouble(2),
                                ValorUnitario = (decimal)reader.GetDouble(3),

                                // Mapeamento de Produto mínimo com dados de API
                                Produto = new Produto
                                {
                                    // Coluna 4: IdApi (pode ser DBNull)
                                    Id = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                    // Coluna 5: CodigoBarras
                                    CodigoBarras = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
                                }
                            };

                            // An item with no product of the same description keeps empty Id and
                            // CodigoBarras, since the LEFT JOIN returns NULLs for it.
                            venda.Itens.Add(itemVenda);
                        }
                    }
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }

            // The list follows the dictionary's enumeration; no ordering by date or id is applied.
            return vendasDict.Values.ToList();
        }

        /// <summary>
        /// Synchronous version: Wait blocks the calling thread until the semaphore is free. Sums
        /// every sale of the open session, synchronized or not.
        /// </summary>
        public decimal ObterTotalVendasSessaoAtual()
        {
            decimal total = 0.00m;

            _dbService.GetSemaphore().Wait(); // Semáforo adquirido

            try
            {
                _dbService.VerificarConexao("VendaService.ObterTotalVendasSessaoAtual");
                var connection = _dbService.GetConnection(); // Obtém a conexão
                using (var command = connection.CreateCommand())
                {
                    var sessao = CaixaService.GetSessaoAtual();
                    // With no open session it returns 0 from inside try; the finally still
                    // releases the semaphore.
                    if (sessao == null) return 0.00m; // Nenhuma sessão aberta

                    // Soma as vendas da sessão atual
                    command.CommandText = @"SELECT COALESCE(SUM(Total), 0) FROM Vendas WHERE SessaoId = @SessaoId;";

                    command.Parameters.AddWithValue("@SessaoId", sessao.Id);

                    // COALESCE turns the SUM of an empty set into 0, so a session with no sales
                    // yields 0 rather than NULL.
                    var result = command.ExecuteScalar();

                    // Convert.ToDecimal accepts whichever numeric type SQLite returns for the sum,
                    // integer or floating point.
                    if (result != null && result != DBNull.Value)
                    {
                        total = Convert.ToDecimal(result);
                    }
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }

            return total;
        }

        // Obtém todas as vendas que não foram enviadas para a API
        public async Task<List<VendaPendente>> GetVendasPendentesAsync()
        {
            // Same two-query pattern as GetVendasDaSessaoAsync, but without a session filter.
            var vendasDict = new Dictionary<long, VendaPendente>();
            
            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido

            try
            {
                _dbService.VerificarConexao("VendaService.GetVendasPendentesAsync");
                var connection = _dbService.GetConnection(); // Obtém a conexão
                
                using (var cmdVendas = connection.CreateCommand())
                {
                    // Inclui TipoDesconto e ValorDesconto no SELECT
                    cmdVendas.CommandText = "SELECT Id, DataVenda, Total, CpfNota, TipoVenda, Pagamentos, TipoDesconto, ValorDesconto FROM Vendas WHERE Sincronizada = 0";
                    // Reads every unsynchronized sale of any session, so sales left over from
                    // earlier sessions are included.
                    using var reader = await cmdVendas.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        var venda = new VendaPendente
                        {
                            IdVendaLocal = reader.GetInt64(0),
                            DataVenda = DateTime.Parse(reader.GetString(1)),
                            ValorTotal = (decimal)reader.GetDouble(2),
                            CpfNota = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                            TipoVenda = reader.IsDBNull(4) ? "G" : reader.GetString(4),
                            PagamentosJson = reader.IsDBNull(5) ? "[]" : reader.GetString(5),
                            TipoDesconto = reader.IsDBNull(6) ? null : reader.GetString(6),
                            ValorDesconto = reader.IsDBNull(7) ? 0 : (decimal)reader.GetDouble(7)
                        };
                        vendasDict.Add(venda.IdVendaLocal, venda);
                    }
                }

                // Se não houver vendas, retorna a lista vazia
                if (vendasDict.Count == 0)
                {
                    // Early return inside try; the finally still releases the semaphore.
                    return new List<VendaPendente>();
                }

                // Busca TODOS os itens dessas vendas
                using (var cmdItens = connection.CreateCommand())
                {
                    // Ids come from the long keys already read, e.g. "12,13".
                    var ids = string.Join(",", vendasDict.Keys);
                    // LEFT JOIN com Produtos para obter IdApi e CodigoBarras
                    cmdItens.CommandText = $@"
                        SELECT iv.VendaId, iv.Descricao, iv.Quantidade, iv.ValorUnitario, p.IdApi, p.CodigoBarras
                        FROM ItensVenda iv
                        LEFT JOIN Produtos p ON p.IdApi = (SELECT MIN(IdApi) FROM Produtos WHERE Descricao = iv.Descricao)
                        WHERE iv.VendaId IN ({ids})";

                    // Items are matched to products by description with the same MIN(IdApi) rule
                    // as in GetVendasDaSessaoAsync.
                    using var reader = await cmdItens.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var vendaId = reader.GetInt64(0);
                        // Skips rows whose VendaId has no header in the dictionary.
                        if (vendasDict.TryGetValue(vendaId, out var venda))
                        {
                            // Mapeia IdApi (Index 4) e CodigoBarras (Index 5)
                            var itemVenda = new ItemVenda
                            {
                                Descricao = reader.GetString(1),
                                Quantidade = (decimal)reader.GetDouble(2),
                                ValorUnitario = (decimal)reader.GetDouble(3),

                                Produto = new Produto
                                {
                                    // Coluna 4: IdApi (GUID)
                                    Id = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),

                                    // Coluna 5: CódigoBarras (EAN/Interno)
                                    CodigoBarras = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
                                }
                            };

                            // Empty Id or CodigoBarras means no product with that description was
                            // found.
                            venda.Itens.Add(itemVenda);
                        }
                    }
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }

            // Not sorted; callers get the dictionary's enumeration order.
            return vendasDict.Values.ToList();
        }

        // Obtém TODAS as vendas de uma sessão (usada no fechamento de caixa)
        public async Task<List<VendaPendente>> GetVendasSessaoFechamentoCaixaAsync(long sessaoId)
        {
            // Used when closing the register; reads every sale of the session, including those
            // already synchronized.
            var vendasDict = new Dictionary<long, VendaPendente>();
            
            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido

            try
            {
                _dbService.VerificarConexao("VendaService.GetVendasSessaoFechamentoCaixaAsync");
                var connection = _dbService.GetConnection(); // Obtém a conexão
                
                using (var cmdVendas = connection.CreateCommand())
                {
                    // Inclui TipoDesconto e ValorDesconto no SELECT
                    cmdVendas.CommandText = "SELECT Id, DataVenda, Total, CpfNota, TipoVenda, Pagamentos, TipoDesconto, ValorDesconto FROM Vendas WHERE SessaoId = @SessaoId";
                    // Takes a long session id, while GetVendasDaSessaoAsync takes an int.
                    cmdVendas.Parameters.AddWithValue("@SessaoId", sessaoId);
                    using var reader = await cmdVendas.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        var venda = new VendaPendente
                        {
                            IdVendaLocal = reader.GetInt64(0),
                            DataVenda = DateTime.Parse(reader.GetString(1)),
                            ValorTotal = (decimal)reader.GetDouble(2),
                            CpfNota = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                            TipoVenda = reader.IsDBNull(4) ? "G" : reader.GetString(4),
                            PagamentosJson = reader.IsDBNull(5) ? "[]" : reader.GetString(5),
                            TipoDesconto = reader.IsDBNull(6) ? null : reader.GetString(6),
                            ValorDesconto = reader.IsDBNull(7) ? 0 : (decimal)reader.GetDouble(7)
                        };
                        vendasDict.Add(venda.IdVendaLocal, venda);
                    }
                }

                if (vendasDict.Count == 0)
                {
                    // No sales for the session gives an empty list, released through the finally.
                    return new List<VendaPendente>();
                }

                using (var cmdItens = connection.CreateCommand())
                {
                    // Long keys joined with commas for the IN clause, e.g. "3,5".
                    var ids = string.Join(",", vendasDict.Keys);
                    
                    // LEFT JOIN com Produtos para obter IdApi e CodigoBarras
                    cmdItens.CommandText = $@"
                SELECT iv.VendaId, iv.Descricao, iv.Quantidade, iv.ValorUnitario, p.IdApi, p.CodigoBarras
                FROM ItensVenda iv
                LEFT JOIN Produtos p ON p.IdApi = (SELECT MIN(IdApi) FROM Produtos WHERE Descricao = iv.Descricao)
                WHERE iv.VendaId IN ({ids})";

                    // Same description-based join as the other readers, so results agree across
                    // them.
                    using var reader = await cmdItens.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        var vendaId = reader.GetInt64(0);
                        // Items without a header in the dictionary are ignored.
                        if (vendasDict.TryGetValue(vendaId, out var venda))
                        {
                            // Mapeia IdApi (Index 4) e CodigoBarras (Index 5)
                            venda.Itens.Add(new ItemVenda
                            {
                                Descricao = reader.GetString(1),
                                Quantidade = (decimal)reader.GetDouble(2),
                                ValorUnitario = (decimal)reader.GetDouble(3),

                                Produto = new Produto
                                {
                                    // Coluna 4: IdApi (GUID)
                                    Id = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),

                                    // Coluna 5: CódigoBarras (EAN/Interno)
                                    CodigoBarras = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
                                }
                            });
                        }
                    }
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }

            // Order follows the dictionary enumeration, not the sale date.
            return vendasDict.Values.ToList();
        }


        /// <summary>
        /// Sets the flag so GetVendasPendentesAsync and GetVendasDaSessaoAsync stop returning this
        /// sale; GetVendasSessaoFechamentoCaixaAsync still returns it.
        /// </summary>
        public async Task MarcarVendaComoSincronizadaAsync(long vendaId)
        {
            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido

            try
            {
                _dbService.VerificarConexao("VendaService.MarcarVendaComoSincronizadaAsync");
                var connection = _dbService.GetConnection(); // Obtém a conexão
                
                using (var command = connection.CreateCommand())
                {
                    // An Id that does not exist updates zero rows and raises no error.
                    command.CommandText = "UPDATE Vendas SET Sincronizada = 1 WHERE Id = @Id";
                    command.Parameters.AddWithValue("@Id", vendaId);
                    await command.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }
        }

        // Este método exclui uma venda localmente com base em seu Id de pendência
        public async Task ExcluirVendaAsync(long idVendaLocal)
        {
            // Adquire o Semáforo antes de qualquer operação de DB (thread safety)
            await _dbService.GetSemaphore().WaitAsync();

            try
            {
                _dbService.VerificarConexao("VendaService.ExcluirVendaAsync");
                var connection = _dbService.GetConnection(); // Obtém a conexão
                // Both deletes share one transaction, so either the sale and its items disappear
                // together or neither does.
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // --- 1. EXCLUIR ITENS ---
                        // Cria e descarta o comando imediatamente após o uso
                        using (var cmdItens = connection.CreateCommand()) 
                        {
                            // Enlisting is required by Microsoft.Data.Sqlite while the transaction
                            // is pending.
                            cmdItens.Transaction = transaction;
                            // Items go first so no ItensVenda row is left pointing at a deleted
                            // header if the second delete fails.
                            cmdItens.CommandText = "DELETE FROM ItensVenda WHERE VendaId = @VendaId";
                            cmdItens.Parameters.AddWithValue("@VendaId", idVendaLocal);
                            await cmdItens.ExecuteNonQueryAsync();
                        } // <--- Recurso do primeiro comando liberado

                        // --- 2. EXCLUIR VENDA PRINCIPAL ---
                        // Cria e descarta um NOVO comando para cada operação DML
                        using (var cmdVenda = connection.CreateCommand()) 
                        {
                            cmdVenda.Transaction = transaction;
                            cmdVenda.CommandText = "DELETE FROM Vendas WHERE Id = @Id";
                            cmdVenda.Parameters.AddWithValue("@Id", idVendaLocal);
                            // A missing Id deletes nothing and still commits.
                            await cmdVenda.ExecuteNonQueryAsync();
                        } // <--- Recurso do segundo comando liberado

                        // Se as duas exclusões tiveram sucesso, confirma
                        transaction.Commit();
                    }
                    catch
                    {
                        // Em caso de falha, reverte
                        transaction.Rollback();
                        // After rolling back, the original exception is rethrown to the caller;
                        // the outer finally then releases the semaphore.
                        throw;
                    }
                }
            }
            finally
            {
                // Libera o Semáforo, Essencial para o thread safety
                _dbService.GetSemaphore().Release(); 
            }
        }

        // Venda local lida do banco, com seus itens
        public class VendaPendente
        {
            /// <summary>
            /// Local Vendas row id; the key used to attach items and the argument for marking or
            /// deleting the sale.
            /// </summary>
            public long IdVendaLocal { get; set; }
            /// <summary>
            /// Parsed from the round-trip text written by SalvarVendaAsync.
            /// </summary>
            public DateTime DataVenda { get; set; }
            /// <summary>
            /// Sum of item subtotals at save time, without the discount applied.
            /// </summary>
            public decimal ValorTotal { get; set; }
            /// <summary>
            /// Null when the sale was saved without a discount type.
            /// </summary>
            public string TipoDesconto { get; set; }
            /// <summary>
            /// 0 when the column is NULL.
            /// </summary>
            public decimal ValorDesconto { get; set; }
            /// <summary>
            /// Empty when no CPF was given, since the column then holds NULL.
            /// </summary>
            public string CpfNota { get; set; } = string.Empty;
            /// <summary>
            /// "G" when the stored value is NULL, as set by the readers.
            /// </summary>
            public string TipoVenda { get; set; } = string.Empty;
            /// <summary>
            /// Raw JSON of the payment list serialized by SalvarVendaAsync; "[]" when the column is
            /// NULL.
            /// </summary>
            public string PagamentosJson { get; set; } = "[]";
            /// <summary>
            /// Filled by the second query of each reader; stays empty for a sale with no item rows.
            /// </summary>
            public List<ItemVenda> Itens { get; set; } = new List<ItemVenda>();

            /// <summary>
            /// None of the readers in this class set it, so it keeps its empty default.
            /// </summary>
            [Obsolete("Use PagamentosJson para obter os detalhes dos pagamentos.")]
            public string FormaPagamento { get; set; } = string.Empty;
        }
    }
}
