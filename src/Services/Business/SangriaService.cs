using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PDV_Galdelia.Models;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.Business
{
    /// <summary>
    /// Retiradas de dinheiro (sangrias) da sessão de caixa, na tabela Sangrias. Cada método segura
    /// o semáforo do DatabaseService durante todo o seu acesso ao banco.
    /// </summary>
    public class SangriaService
    {
        private readonly DatabaseService _dbService = DatabaseService.Instance;

        /// <summary>
        /// Grava a sangria na sessão de caixa atual, ainda não sincronizada. Lança exceção quando
        /// não há caixa aberto, e então nada é gravado.
        /// </summary>
        public async Task RegistrarSangriaLocal(Sangria sangria)
        {
            var sessaoAtual = CaixaService.GetSessaoAtual();
            if (sessaoAtual == null)
            {
                throw new InvalidOperationException("Não há uma sessão de caixa aberta para registrar a sangria.");
            }

            sangria.SessaoId = sessaoAtual.Id;
            sangria.Sincronizada = false;

            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido
            try
            {
                _dbService.VerificarConexao("SangriaService.RegistrarSangriaLocal");
                using var connection = _dbService.GetConnection();
                using var command = connection.CreateCommand();
                command.CommandText = @"INSERT INTO Sangrias (Valor, Descricao, Data, UsuarioId, Sincronizada, SessaoId) VALUES (@Valor, @Descricao, @Data, @UsuarioId, 0, @SessaoId);";

                command.Parameters.AddWithValue("@Valor", sangria.Valor);
                command.Parameters.AddWithValue("@Descricao", (object?)sangria.Descricao ?? DBNull.Value);
                // Mesmo formato de Vendas.DataVenda (round-trip), lido de volta com DateTime.Parse.
                command.Parameters.AddWithValue("@Data", sangria.Data.ToString("o"));
                command.Parameters.AddWithValue("@UsuarioId", sangria.UsuarioId);
                command.Parameters.AddWithValue("@SessaoId", sangria.SessaoId);
                await command.ExecuteNonQueryAsync();

                command.CommandText = "SELECT last_insert_rowid();";
                sangria.Id = Convert.ToInt32(await command.ExecuteScalarAsync());
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }
        }

        /// <summary>
        /// Soma síncrona das sangrias da sessão atual, sincronizadas ou não. Retorna 0 sem caixa
        /// aberto. Bloqueia a thread enquanto espera o semáforo.
        /// </summary>
        public decimal ObterTotalSangriasSessaoAtual()
        {
            var sessao = CaixaService.GetSessaoAtual();
            if (sessao == null) return 0.00m; // Nenhuma sessão aberta

            _dbService.GetSemaphore().Wait(); // Semáforo adquirido
            try
            {
                _dbService.VerificarConexao("SangriaService.ObterTotalSangriasSessaoAtual");
                using var connection = _dbService.GetConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COALESCE(SUM(Valor), 0) FROM Sangrias WHERE SessaoId = @SessaoId;";
                command.Parameters.AddWithValue("@SessaoId", sessao.Id);

                return Convert.ToDecimal(command.ExecuteScalar());
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }
        }

        /// <summary>
        /// Todas as sangrias de uma sessão, em ordem de registro, sincronizadas ou não.
        /// </summary>
        public async Task<List<Sangria>> ObterSangriasDaSessaoAsync(int sessaoId)
        {
            var sangrias = new List<Sangria>();

            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido
            try
            {
                _dbService.VerificarConexao("SangriaService.ObterSangriasDaSessaoAsync");
                using var connection = _dbService.GetConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT Id, Valor, Descricao, Data, UsuarioId, Sincronizada, SessaoId FROM Sangrias WHERE SessaoId = @SessaoId ORDER BY Id";
                command.Parameters.AddWithValue("@SessaoId", sessaoId);

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    sangrias.Add(new Sangria
                    {
                        Id = reader.GetInt32(0),
                        Valor = reader.GetDecimal(1),
                        Descricao = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Data = DateTime.Parse(reader.GetString(3)),
                        UsuarioId = reader.GetString(4),
                        Sincronizada = reader.GetBoolean(5),
                        SessaoId = reader.GetInt32(6)
                    });
                }
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }

            return sangrias;
        }

        /// <summary>
        /// Marca uma sangria como enviada. Um Id desconhecido não altera nenhuma linha.
        /// </summary>
        public async Task MarcarSangriaComoSincronizada(int sangriaId)
        {
            await _dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido
            try
            {
                _dbService.VerificarConexao("SangriaService.MarcarSangriaComoSincronizada");
                using var connection = _dbService.GetConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "UPDATE Sangrias SET Sincronizada = 1 WHERE Id = @Id";
                command.Parameters.AddWithValue("@Id", sangriaId);
                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                _dbService.GetSemaphore().Release(); // Semáforo liberado
            }
        }
    }
}
