/*
 * Keeps the local SQLite Produtos table in step with the back office's paginated product endpoint,
 * and serves product lookups and stock changes. EfetuarLoginAsync posts a SHA-256 password hash to
 * the login route and stores the credentials that BaixarPaginaProdutosAsync reads back later, so a
 * successful login must come before any sync. Each downloaded page is upserted locally and then
 * fed to the critical-stock cache. Every database write waits on the semaphore DatabaseService
 * hands out and releases it in finally. Lookups and stock changes go through the in-memory
 * ProdutoCacheService.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Data;
using ProdutoPagina = PDV_Galdelia.Models.DTOs.ProdutoPagina;
using RequisicaoLogin = PDV_Galdelia.Models.DTOs.RequisicaoLogin;
using RespostaLoginPaginada = PDV_Galdelia.Models.DTOs.RespostaLoginPaginada;
using System.Linq;
using System.Security.Cryptography;
using System.Data;
using System.Globalization;

namespace PDV_Galdelia.Services.Business
{
    public class ProdutoService
    {
        private readonly DatabaseService _databaseService = DatabaseService.Instance;
        private static readonly HttpClient _client;
        private const string ApiToken = "YOUR_API_TOKEN";
        private const string UrlEndpointLogin = "https://pdv-api.example/endpoint_pdv/login.php";
        private readonly EstoqueCriticoCacheService _estoqueCriticoCache = EstoqueCriticoCacheService.Instance;
        
        /// <summary>
        /// Runs once per process, so every instance shares one client and the Token header is added
        /// only once.
        /// </summary>
        static ProdutoService()
        {
            _client = new HttpClient();
            _client.DefaultRequestHeaders.Add("Token", ApiToken);
        }
        
        /// <summary>
        /// Walks the pages from 1 up to the page count the server reports. For example, if page 1
        /// says TotalPaginas = 3, pages 1, 2 and 3 are fetched. Each page waits 500 ms before the
        /// next request. Exceptions from download or save end the loop and propagate to the caller.
        /// </summary>
        public async Task SincronizarProdutosModoUpsertAsync()
        {
            int paginaAtual = 1;
            int totalPaginas = 1;

            // The cache is emptied before any page arrives, so it holds only pages received in
            // this run. If the first download returns nothing, the cache stays empty.
            _estoqueCriticoCache.LimparCache();

            while (paginaAtual <= totalPaginas)
            {
                var pagina = await BaixarPaginaProdutosAsync(paginaAtual);

                // A null page also covers the case where login data is missing from config, so the
                // loop ends without contacting the server.
                if (pagina == null || pagina.Itens == null || pagina.Itens.Count == 0)
                    break;

                // The count is re-read from every page, so a later page reporting fewer pages ends
                // the loop sooner.
                totalPaginas = pagina.TotalPaginas;

                await UpsertPaginaProdutosLocalmenteAsync(pagina.Itens);

                _estoqueCriticoCache.AtualizarCache(pagina.Itens);

                paginaAtual++;

                // Intervalo de 500 ms entre requisições paginadas
                await Task.Delay(500);
            }
        }
        
        /// <summary>
        /// Inserts new products and overwrites existing ones matched by IdApi, all in one
        /// transaction. Rows not present in the page are left untouched. An empty or null list
        /// returns before taking the semaphore.
        /// </summary>
        public async Task UpsertPaginaProdutosLocalmenteAsync(List<Produto> produtosDaPagina)
        {
            if (produtosDaPagina == null || produtosDaPagina.Count == 0)
                return;

            // Held until the finally block, so no other write that uses this semaphore interleaves
            // with the page transaction.
            await _databaseService.GetSemaphore().WaitAsync();

            SqliteTransaction transaction = null;

            try
            {
                var connection = _databaseService.GetConnection();
                transaction = connection.BeginTransaction();

                using (var upsertCmd = connection.CreateCommand())
                {
                    upsertCmd.Transaction = transaction;
                    // ON CONFLICT(IdApi) needs a unique constraint on IdApi. On conflict, the
                    // values from the incoming row (excluded.*) replace the stored ones.
                    upsertCmd.CommandText = @"INSERT INTO Produtos 
                                            (IdApi, Descricao, CodigoBarras, Preco, Estoque) 
                                          VALUES 
                                            (@idApi, @desc, @cod, @preco, @estoque)
                                          ON CONFLICT(IdApi) DO UPDATE SET
                                            Descricao = excluded.Descricao,
                                            CodigoBarras = excluded.CodigoBarras,
                                            Preco = excluded.Preco,
                                            Estoque = excluded.Estoque";

                    // Elimina possíveis duplicidades vindas da mesma paginação, mantendo o primeiro encontrado e sanitizando o código para Null
                    var produtosSemDuplicidade = produtosDaPagina
                        .Select(p => 
                        {
                            // For example, " 789 " becomes "789", and "   " or "" becomes null.
                            p.CodigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim();
                            return p;
                        })
                        .GroupBy(p => p.Id)
                        .Select(g => g.First())
                        .ToList();

                    foreach (var produto in produtosSemDuplicidade)
                    {
                        // The same command is reused for every product, so the previous product's
                        // parameters must be removed first.
                        upsertCmd.Parameters.Clear();
                        upsertCmd.Parameters.AddWithValue("@idApi", produto.Id);
                        upsertCmd.Parameters.AddWithValue("@desc", produto.Descricao);
                        // A null barcode is sent as DBNull.Value so the column stores SQL NULL.
                        upsertCmd.Parameters.AddWithValue("@cod", (object)produto.CodigoBarras ?? DBNull.Value);
                        upsertCmd.Parameters.AddWithValue("@preco", produto.Preco);
                        upsertCmd.Parameters.AddWithValue("@estoque", produto.Estoque);

                        await upsertCmd.ExecuteNonQueryAsync();
                    }

                    // Committing only after the loop makes the page all-or-nothing: a failure on
                    // any row rolls back the rows before it.
                    transaction.Commit();
                }
            }
            catch (Exception)
            {
                try
                {
                    // Errors thrown by the rollback itself are swallowed, so the exception the
                    // caller sees is the original one.
                    transaction?.Rollback();
                }
                catch { }

                throw;
            }
            finally
            {
                _databaseService.GetSemaphore().Release();
            }
        }

        /// <summary>
        /// Requests one page using the RPO, user and hash that EfetuarLoginAsync stored. It returns
        /// null when any of them is missing. Otherwise it returns the first entry of the response's
        /// Produtos list, or null if that list is absent or empty.
        /// </summary>
        public async Task<ProdutoPagina> BaixarPaginaProdutosAsync(int pagina)
        {
            try
            {
                string rpo = await _databaseService.LerConfigAsync("RPO");
                string usuario = await _databaseService.LerConfigAsync("UltimoUsuario");
                string senhaHashLocal = await _databaseService.LerConfigAsync("SenhaHashLocal");

                if (string.IsNullOrEmpty(rpo) || string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(senhaHashLocal))
                    return null;

                var loginRequest = new LoginRequest
                {
                    Rpo = rpo,
                    Usuario = usuario,
                    Senha = senhaHashLocal,
                    Pagina = pagina,
                    Suprimento = "0.00"
                };

                // WriteIndented only changes whitespace in the body, not its content.
                string jsonBody = JsonSerializer.Serialize(loginRequest, new JsonSerializerOptions { WriteIndented = true });

                using var request = new HttpRequestMessage(HttpMethod.Post, UrlEndpointLogin);
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                using var response = await _client.SendAsync(request);
                string jsonResposta = await response.Content.ReadAsStringAsync();

                // The body is read first, but a non-success status still throws
                // HttpRequestException here, so no page is returned for HTTP errors.
                response.EnsureSuccessStatusCode();

                var respostaApi =
                    JsonSerializer.Deserialize<RespostaLoginPaginada>(jsonResposta);

                return respostaApi?.Produtos?.FirstOrDefault();
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Login na retaguarda pela mesma rota das páginas de produtos. A senha vai como hash
        /// SHA-256 (hexadecimal), o mesmo que fica em SenhaHashLocal e que as páginas seguintes
        /// enviam como senha. Aceito o login, grava o RPO, o usuário, o hash, o id do usuário e os
        /// dados da empresa, e salva a primeira página de produtos que vem na resposta. Retorna a
        /// mensagem de erro para a tela, ou null quando o login foi aceito.
        /// </summary>
        public async Task<string?> EfetuarLoginAsync(string rpo, string usuario, string senha, decimal suprimento)
        {
            // Lowercase hexadecimal of the 32-byte digest, which is 64 characters. This is the
            // value later saved as SenhaHashLocal.
            string senhaHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(senha)));
            RespostaLoginPaginada? respostaApi;

            try
            {
                // The cash float is formatted with invariant culture and two decimals, so 150.5
                // becomes "150.50", with a dot and never a comma.
                var requisicao = new RequisicaoLogin
                {
                    Rpo = rpo,
                    Usuario = usuario,
                    Senha = senhaHash,
                    Suprimento = suprimento.ToString("F2", CultureInfo.InvariantCulture)
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, UrlEndpointLogin);
                request.Content = new StringContent(JsonSerializer.Serialize(requisicao), Encoding.UTF8, "application/json");

                using var response = await _client.SendAsync(request);
                string jsonResposta = await response.Content.ReadAsStringAsync();
                // A body that is not valid JSON throws here and is turned into a message by the
                // catch below.
                respostaApi = JsonSerializer.Deserialize<RespostaLoginPaginada>(jsonResposta);

                // A retaguarda explica a recusa em "erro", mesmo quando responde com erro HTTP.
                if (!string.IsNullOrEmpty(respostaApi?.Erro))
                    return respostaApi.Erro;

                // Reached only when no erro text was sent. Success now requires both a 2xx status
                // and a non-empty IdUsuario.
                if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(respostaApi?.IdUsuario))
                    return $"A retaguarda não aceitou o login (HTTP {(int)response.StatusCode}).";
            }
            catch (Exception ex)
            {
                // Network and parsing failures become a message for the screen. Nothing has been
                // saved to config at this point.
                return $"Não foi possível falar com a retaguarda: {ex.Message}";
            }

            // Config is written only after the login is accepted. respostaApi is non-null here
            // because the IdUsuario check above passed.
            await _databaseService.SalvarConfigAsync("RPO", rpo);
            await _databaseService.SalvarConfigAsync("UltimoUsuario", usuario);
            await _databaseService.SalvarConfigAsync("SenhaHashLocal", senhaHash);
            await _databaseService.SalvarConfigAsync("IdUsuarioLocal", respostaApi.IdUsuario);
            // Missing company fields are stored as empty strings rather than skipped.
            await _databaseService.SalvarConfigAsync("NomeFantasia", respostaApi.NomeFantasia ?? string.Empty);
            await _databaseService.SalvarConfigAsync("Cnpj", respostaApi.Cnpj ?? string.Empty);
            await _databaseService.SalvarConfigAsync("Endereco", respostaApi.Endereco ?? string.Empty);
            await _databaseService.SalvarConfigAsync("ChavePix", respostaApi.ChavePix ?? string.Empty);

            // Only the first page comes with the login response. The remaining pages are fetched
            // through SincronizarProdutosModoUpsertAsync.
            var primeiraPagina = respostaApi.Produtos?.FirstOrDefault()?.Itens;
            if (primeiraPagina != null)
            {
                await UpsertPaginaProdutosLocalmenteAsync(primeiraPagina);
                _estoqueCriticoCache.AtualizarCache(primeiraPagina);
            }

            return null;
        }

        /// <summary>
        /// Deletes every product row inside a transaction while holding the semaphore. On failure
        /// it rolls back and rethrows.
        /// </summary>
        public async Task LimparTabelaProdutosLocalAsync()
        {
            await _databaseService.GetSemaphore().WaitAsync();

            try
            {
                var connection = _databaseService.GetConnection();

                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var deleteCmd = connection.CreateCommand())
                        {
                            deleteCmd.Transaction = transaction;
                            deleteCmd.CommandText = "DELETE FROM Produtos";
                            await deleteCmd.ExecuteNonQueryAsync();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                _databaseService.GetSemaphore().Release();
            }
        }
        
        /// <summary>
        /// Like the upsert, it trims barcodes, turns blank ones into null and keeps the first
        /// product per Id. It then uses plain INSERTs, so an IdApi already in the table is not
        /// updated and triggers whatever constraint the table defines. Any failure rolls back the
        /// whole page.
        /// </summary>
        public async Task SalvarPaginaProdutosLocalmenteAsync(List<Produto> produtosDaPagina)
        {
            if (produtosDaPagina == null || produtosDaPagina.Count == 0)
                return;

            await _databaseService.GetSemaphore().WaitAsync();

            try
            {
                var connection = _databaseService.GetConnection();

                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Elimina possíveis duplicidades vindas da mesma paginação, mantendo o primeiro encontrado e sanitizando o código para Null
                        var produtosSemDuplicidade = produtosDaPagina
                            .Select(p => 
                            {
                                p.CodigoBarras = string.IsNullOrWhiteSpace(p.CodigoBarras) ? null : p.CodigoBarras.Trim();
                                return p;
                            })
                            .GroupBy(p => p.Id)
                            .Select(g => g.First())
                            .ToList();

                        using (var insertCmd = connection.CreateCommand())
                        {
                            insertCmd.Transaction = transaction;
                            // Without the deduplication above, two items with the same Id would be
                            // inserted twice within this transaction.
                            insertCmd.CommandText = "INSERT INTO Produtos (IdApi, Descricao, CodigoBarras, Preco, Estoque) VALUES (@idApi, @desc, @cod, @preco, @estoque);";

                            foreach (var produto in produtosSemDuplicidade)
                            {
                                insertCmd.Parameters.Clear();
                                insertCmd.Parameters.AddWithValue("@idApi", produto.Id);
                                insertCmd.Parameters.AddWithValue("@desc", produto.Descricao);
                                insertCmd.Parameters.AddWithValue("@cod", (object)produto.CodigoBarras ?? DBNull.Value);
                                insertCmd.Parameters.AddWithValue("@preco", produto.Preco);
                                insertCmd.Parameters.AddWithValue("@estoque", produto.Estoque);

                                await insertCmd.ExecuteNonQueryAsync();
                            }
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                _databaseService.GetSemaphore().Release();
            }
        }
        
        /// <summary>
        /// These reads come from ProdutoCacheService's in-memory data, not from a database query.
        /// </summary>
        public Produto BuscarPorIdApi(string idApi)
        {
            return ProdutoCacheService.Instance.BuscarPorIdApi(idApi);
        }
        
        public List<Produto> GetProdutos()
        {
            return ProdutoCacheService.Instance.GetProdutos();
        }

        public Produto BuscarPorCodigo(string codigo)
        {
            return ProdutoCacheService.Instance.BuscarPorCodigo(codigo);
        }
        
        /// <summary>
        /// Lowers stock by the given quantity, starting from the cached value. For example, stock
        /// 10 minus 3 gives 7. The result is written even when it is below zero, as with 2 minus 5
        /// giving -3. An unknown barcode returns without any change.
        /// </summary>
        public void DecrementarEstoque(string codigoBarras, decimal quantidade)
        {
            var produto = ProdutoCacheService.Instance.BuscarPorCodigo(codigoBarras);
            if (produto == null) return;

            decimal novoEstoque = produto.Estoque - quantidade;

            // This is a blocking Wait, because the method is synchronous.
            _databaseService.GetSemaphore().Wait();

            try
            {
                using (var cmd = _databaseService.GetConnection().CreateCommand())
                {
                    // Writes the absolute new value to every row with this barcode rather than
                    // applying a relative change in SQL.
                    cmd.CommandText =
                        "UPDATE Produtos SET Estoque = @novoEstoque WHERE CodigoBarras = @cod";

                    cmd.Parameters.AddWithValue("@novoEstoque", novoEstoque);
                    cmd.Parameters.AddWithValue("@cod", codigoBarras);

                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                _databaseService.GetSemaphore().Release();
            }

            // The cached object changes only after the UPDATE succeeds. If ExecuteNonQuery throws,
            // the cache keeps the old stock.
            produto.Estoque = novoEstoque;
        }
        
        /// <summary>
        /// Mirrors DecrementarEstoque with addition. For example, stock 7 plus 3 gives 10. An
        /// unknown barcode returns without any change.
        /// </summary>
        public void IncrementarEstoque(string codigoBarras, decimal quantidade)
        {
            var produto = ProdutoCacheService.Instance.BuscarPorCodigo(codigoBarras);
            if (produto == null) return;

            decimal novoEstoque = produto.Estoque + quantidade;

            _databaseService.GetSemaphore().Wait();

            try
            {
                using (var cmd = _databaseService.GetConnection().CreateCommand())
                {
                    cmd.CommandText =
                        "UPDATE Produtos SET Estoque = @novoEstoque WHERE CodigoBarras = @cod";

                    cmd.Parameters.AddWithValue("@novoEstoque", novoEstoque);
                    cmd.Parameters.AddWithValue("@cod", codigoBarras);

                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                _databaseService.GetSemaphore().Release();
            }

            produto.Estoque = novoEstoque;
        }
    }
}
