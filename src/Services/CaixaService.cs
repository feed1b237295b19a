/*
 * Manages the cash-register session: opening, resuming, closing, computing the expected balance
 * and flagging sessions for synchronization. The current session lives in one static field shared
 * by all CaixaService instances. RetomarSessaoAbertaAsync and AbrirNovoCaixa set it,
 * FecharCaixaAtualAsync clears it, and both balance methods return 0 while it is null. Database
 * writes take the shared DatabaseService semaphore around their command and release it in finally.
 * The sync flags are written as 0 on open and on close and set to 1 only by the Marcar methods, so
 * a closing keeps appearing in ObterFechamentosNaoSincronizadosAsync until it is marked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.Business
{
    public class CaixaService
    {
        /// <summary>
        /// Every CaixaService gets the same DatabaseService object, and so the same connection and
        /// semaphore.
        /// </summary>
        private readonly DatabaseService _dbService = DatabaseService.Instance;
        // A sessão atual agora é gerenciada como um estado global no serviço
        private static SessaoCaixa? _sessaoAtual;

        /// <summary>
        /// Static, so other code can read the session without a CaixaService. The object returned
        /// is the same one FecharCaixaAtualAsync later fills with closing values.
        /// </summary>
        public static SessaoCaixa? GetSessaoAtual()
        {
            return _sessaoAtual; // Retorna a instância estática
        }

        /// <summary>
        /// Ao iniciar o programa, retoma como atual a última sessão que ficou aberta no banco (sem
        /// DataFechamento). Retorna null quando não há sessão aberta.
        /// </summary>
        public async Task<SessaoCaixa?> RetomarSessaoAbertaAsync()
        {
            // Only the open session with the highest Id is taken. If several are open, the older
            // ones stay open in the database and are not resumed. The closing columns are not
            // selected.
            var abertas = await _dbService.ConsultarAsync<SessaoCaixa>(@"
                SELECT Id, DataAbertura, ValorAbertura, NomeUsuario, AberturaSincronizada, FechamentoSincronizado
                FROM SessaoCaixa WHERE DataFechamento IS NULL ORDER BY Id DESC LIMIT 1");

            // Replaces any current session, with null when no open row exists.
            _sessaoAtual = abertas.FirstOrDefault();
            return _sessaoAtual;
        }

        public async Task<SessaoCaixa> AbrirNovoCaixa(SessaoCaixa novaSessao)
        {
            // The semaphore serializes use of the shared connection. The ID query below must run
            // before another insert on it can change last_insert_rowid.
            await _dbService.GetSemaphore().WaitAsync();
            try
            {
                _dbService.VerificarConexao("AbrirNovoCaixa");
                var connection = _dbService.GetConnection();

                using var command = connection.CreateCommand();
                command.CommandText = @"
                    INSERT INTO SessaoCaixa (DataAbertura, ValorAbertura, NomeUsuario, AberturaSincronizada, FechamentoSincronizado)
                    VALUES (@DataAbertura, @ValorAbertura, @NomeUsuario, 0, 0);";

                // The two sync flags are always stored as 0, whatever the object passed in
                // carries.
                command.Parameters.AddWithValue("@DataAbertura", novaSessao.DataAbertura);
                command.Parameters.AddWithValue("@ValorAbertura", novaSessao.ValorAbertura);
                command.Parameters.AddWithValue("@NomeUsuario", novaSessao.NomeUsuario);

                await command.ExecuteNonQueryAsync();

                // Obter o ID da última inserção de forma confiável
                command.CommandText = "SELECT last_insert_rowid();";
                // Runs on the same connection while the semaphore is still held, so
                // last_insert_rowid returns the row just inserted.
                novaSessao.Id = Convert.ToInt32(await command.ExecuteScalarAsync());

                // Set only after both commands succeed. If either throws, the previous current
                // session is kept.
                _sessaoAtual = novaSessao; // Define a sessão como a atual
                return novaSessao;
            }
            finally
            {
                _dbService.GetSemaphore().Release();
            }
        }

        /// <summary>
        /// Atualiza a sessão de caixa atual no banco de dados com os dados de fechamento, marcando-a para sincronização.
        /// </summary>
        public async Task<SessaoCaixa> FecharCaixaAtualAsync(decimal totalVendas, decimal totalSangrias, string observacao)
        {
            // Throws rather than returning when no session is open.
            var sessaoParaFechar = GetSessaoAtual();
            if (sessaoParaFechar == null)
            {
                throw new InvalidOperationException("Não há sessão de caixa aberta para fechar.");
            }

            // The expected closing amount is the opening plus sales minus withdrawals: 100 + 350 −
            // 80 = 370. The totals come from the caller, which decides which payment forms count.
            decimal valorFechamento = sessaoParaFechar.ValorAbertura + totalVendas - totalSangrias;

            // Atualiza o objeto da sessão
            sessaoParaFechar.DataFechamento = DateTime.Now;
            sessaoParaFechar.ValorFechamento = valorFechamento;
            sessaoParaFechar.TotalVendas = totalVendas;
            sessaoParaFechar.TotalSangrias = totalSangrias;
            // A blank or whitespace observation is stored as null rather than as text.
            sessaoParaFechar.ObservacaoFechamento = string.IsNullOrWhiteSpace(observacao) ? null : observacao;

            // Atualiza os dados no banco de dados
            await _dbService.GetSemaphore().WaitAsync();
            // If the update throws, the session object already carries the closing values yet
            // stays current, because _sessaoAtual is cleared only after this block.
            try
            {
                _dbService.VerificarConexao("FecharCaixaAtualAsync");
                var connection = _dbService.GetConnection();

                using var command = connection.CreateCommand();
                // FechamentoSincronizado goes back to 0, so the closing is returned by
                // ObterFechamentosNaoSincronizadosAsync until
                // MarcarFechamentoComoSincronizadoAsync runs.
                command.CommandText = @"
                UPDATE SessaoCaixa
                SET 
                    DataFechamento = @DataFechamento,
                    ValorFechamento = @ValorFechamento,
                    TotalVendas = @TotalVendas,
                    TotalSangrias = @TotalSangrias,
                    ObservacaoFechamento = @Observacao,
                    FechamentoSincronizado = 0
                WHERE Id = @Id;";

                command.Parameters.AddWithValue("@DataFechamento", sessaoParaFechar.DataFechamento);
                command.Parameters.AddWithValue("@ValorFechamento", sessaoParaFechar.ValorFechamento);
                command.Parameters.AddWithValue("@TotalVendas", sessaoParaFechar.TotalVendas);
                command.Parameters.AddWithValue("@TotalSangrias", sessaoParaFechar.TotalSangrias);
                // A null observation is bound as DBNull.Value so the column is stored as NULL.
                command.Parameters.AddWithValue("@Observacao", (object?)sessaoParaFechar.ObservacaoFechamento ?? DBNull.Value);
                command.Parameters.AddWithValue("@Id", sessaoParaFechar.Id);

                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                _dbService.GetSemaphore().Release();
            }

            // Fecha a sessão atual, para que GetSessaoAtual() retorne null a partir de agora.
            _sessaoAtual = null;

            // Returned with the closing fields filled; it is no longer reachable through
            // GetSessaoAtual.
            return sessaoParaFechar; // Retorna a sessão que foi fechada
        }

        /// <summary>
        /// Calcula o saldo total atual em caixa (dinheiro físico).
        /// Saldo = Fundo de Troco (Abertura) + (Vendas Dinheiro - Trocos) - Sangrias
        /// </summary>
        public decimal ObterSaldoCaixaAtual()
        {
            // With no open session the result is 0, not the last session's balance.
            if (_sessaoAtual == null) return 0;

            // This method relies on VendaService and SangriaService to scope their totals to the
            // current session and adds only the opening amount. For example, an opening of 100
            // with net cash of 250 and withdrawals of 50 gives 300.
            var vendaService = new VendaService();
            var sangriaService = new SangriaService();

            // Obtém os totais detalhados via VendaService (Dinheiro Líquido)
            decimal dinheiroLiquido = vendaService.ObterTotalVendasSessaoAtual();
            decimal totalSangrias = sangriaService.ObterTotalSangriasSessaoAtual();

            return _sessaoAtual.ValorAbertura + dinheiroLiquido - totalSangrias;
        }

        /// <summary>
        /// Saldo do caixa pelos pagamentos gravados em cada venda (PagamentosJson): abertura +
        /// pagamentos da sessão − sangrias da sessão. No modo gaveta só o dinheiro (forma "01")
        /// conta; fora dele, todas as formas. Retorna 0 sem caixa aberto.
        /// </summary>
        public async Task<decimal> ObterSaldoCaixaAtualAsync(bool usarLogicaGaveta)
        {
            // Copied to a local so that a close clearing the static field cannot turn it null
            // between the check and its later uses.
            var sessao = _sessaoAtual;
            if (sessao == null) return 0;

            var vendas = await new VendaService().GetVendasSessaoFechamentoCaixaAsync(sessao.Id);
            // Each sale's PagamentosJson is deserialized into its payment list. A JSON null counts
            // as no payments, while malformed JSON throws out of this method. For payments 01=50
            // and 03=30, drawer mode adds 50; otherwise it adds 80.
            decimal pagamentos = vendas
                .SelectMany(v => JsonSerializer.Deserialize<List<ItemVendaPagamento>>(v.PagamentosJson) ?? new List<ItemVendaPagamento>())
                .Where(p => !usarLogicaGaveta || p.FormaPagamento == "01")
                .Sum(p => p.Valor);

            // Withdrawals are fetched by this session's Id, unlike ObterSaldoCaixaAtual, which
            // takes the services' current-session totals.
            var sangrias = await new SangriaService().ObterSangriasDaSessaoAsync(sessao.Id);

            return sessao.ValorAbertura + pagamentos - sangrias.Sum(s => s.Valor);
        }

        public async Task<List<SessaoCaixa>> ObterFechamentosNaoSincronizadosAsync()
        {
            var sessoes = new List<SessaoCaixa>();

            await _dbService.GetSemaphore().WaitAsync();
            try
            {
                _dbService.VerificarConexao("ObterFechamentosNaoSincronizadosAsync");
                var connection = _dbService.GetConnection();

                using var command = connection.CreateCommand();
                // Only closed sessions whose closing flag is still 0 are returned.
                // AberturaSincronizada is not filtered, so a closing can come back even if its
                // opening was never marked.
                command.CommandText = @"
                    SELECT Id, DataAbertura, ValorAbertura, NomeUsuario, DataFechamento, ValorFechamento, 
                           TotalVendas, TotalSangrias, ObservacaoFechamento, AberturaSincronizada, FechamentoSincronizado 
                    FROM SessaoCaixa 
                    WHERE DataFechamento IS NOT NULL AND FechamentoSincronizado = 0";

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Columns are read by position, so the ordinals must follow the SELECT list.
                    // The closing columns are null-checked, while Id through NomeUsuario and both
                    // flags are read directly.
                    sessoes.Add(new SessaoCaixa
                    {
                        Id = reader.GetInt32(0),
                        DataAbertura = reader.GetDateTime(1),
                        ValorAbertura = reader.GetDecimal(2),
                        NomeUsuario = reader.GetString(3),
                        DataFechamento = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                        ValorFechamento = reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                        TotalVendas = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                        TotalSangrias = reader.IsDBNull(7) ? null : reader.GetDecimal(7),
                        ObservacaoFechamento = reader.IsDBNull(8) ? null : reader.GetString(8),
                        AberturaSincronizada = reader.GetBoolean(9),
                        FechamentoSincronizado = reader.GetBoolean(10)
                    });
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release();
            }

            return sessoes;
        }

        public async Task MarcarAberturaComoSincronizadaAsync(int sessaoId)
        {
            await _dbService.GetSemaphore().WaitAsync();
            try
            {
                _dbService.VerificarConexao("MarcarAberturaComoSincronizadaAsync");
                var connection = _dbService.GetConnection();
                using var command = connection.CreateCommand();
                // An Id with no matching row changes nothing and raises no error.
                command.CommandText = "UPDATE SessaoCaixa SET AberturaSincronizada = 1 WHERE Id = @Id";
                command.Parameters.AddWithValue("@Id", sessaoId);
                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                _dbService.GetSemaphore().Release();
            }
        }

        public async Task MarcarFechamentoComoSincronizadoAsync(int sessaoId)
        {
            await _dbService.GetSemaphore().WaitAsync();
            try
            {
                _dbService.VerificarConexao("MarcarFechamentoComoSincronizadoAsync");
                var connection = _dbService.GetConnection();
                using var command = connection.CreateCommand();
                // After this, the session no longer appears in
                // ObterFechamentosNaoSincronizadosAsync.
                command.CommandText = "UPDATE SessaoCaixa SET FechamentoSincronizado = 1 WHERE Id = @Id";
                command.Parameters.AddWithValue("@Id", sessaoId);
                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                _dbService.GetSemaphore().Release();
            }
        }
    }
}
