using Microsoft.Data.Sqlite;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.ComandaLan
{
    /// <summary>
    /// Acesso ao banco dos serviços da ComandaLAN: cada chamada segura o semáforo do
    /// DatabaseService do começo ao fim e roda numa transação só, confirmada quando a ação termina.
    /// Uma exceção descarta tudo o que a ação gravou.
    /// </summary>
    internal static class ComandaLanBanco
    {
        internal static async Task<T> ExecutarAsync<T>(DatabaseService dbService, string chamador,
            Func<SqliteConnection, SqliteTransaction, Task<T>> acao)
        {
            await dbService.GetSemaphore().WaitAsync(); // Semáforo adquirido
            try
            {
                dbService.VerificarConexao(chamador);
                using var connection = dbService.GetConnection();
                using var transaction = connection.BeginTransaction();
                // As recusas são decididas antes de qualquer gravação, então confirmar aqui nunca
                // deixa uma operação pela metade.
                var resultado = await acao(connection, transaction);
                transaction.Commit();
                return resultado;
            }
            finally
            {
                dbService.GetSemaphore().Release(); // Semáforo liberado
            }
        }
    }
}
