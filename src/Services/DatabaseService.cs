/*
 * Keeps the local SQLite file as one shared instance: the constructor switches the file to WAL and
 * creates every table, and each later call opens its own short-lived connection from the same
 * connection string. One SemaphoreSlim with a single slot serializes the schema setup, the query
 * helper and the settings calls. It is also handed out so other services can take the same lock.
 * Settings live in the Configuracoes table as text key/value pairs, and the logo is stored there
 * as one more key. The instance is built on the first read of Instance and is not replaced
 * afterwards.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Windows;

namespace PDV_Galdelia.Services.Data
{
    public class DatabaseService : IDisposable
    {
        /// <summary>
        /// Assigned only after the constructor returns, so a constructor that throws leaves it null
        /// and the next read of Instance runs the constructor again.
        /// </summary>
        private static DatabaseService? _instance;
        public static DatabaseService Instance => _instance ??= new DatabaseService();

        /// <summary>
        /// Configuracoes key under which the logo text is saved and read; changing it makes a logo
        /// saved under the old key unreachable through LerLogoBase64Async.
        /// </summary>
        public const string LogoBase64Key = "LogoClienteBase64";

        private readonly string _connectionString;
        /// <summary>
        /// One slot, so only one holder at a time. It is not reentrant: code that already holds it
        /// and then calls ConsultarAsync, SalvarConfigAsync or LerConfigAsync waits five seconds
        /// and gets a TimeoutException.
        /// </summary>
        private readonly SemaphoreSlim _dbSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Any failure during setup, such as an unreadable file or folder, surfaces as the wrapped
        /// exception below, so the first read of Instance throws and nothing is stored in
        /// _instance.
        /// </summary>
        private DatabaseService()
        {
            try
            {
                // The database file sits in the application's base folder, next to the executable,
                // not in a per-user folder.
                var dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdv_database.db");
                _connectionString = $"Data Source={dbPath};";

                // This connection exists only for setup and is disposed once the tables exist;
                // later work always opens fresh connections through CreateConnection.
                using (var conn = CreateConnection())
                {
                    // O WAL serve para o SQLite não travar o arquivo inteiro durante gravações
                    using (var cmd = conn.CreateCommand())
                    {
                        // SQLite keeps the WAL journal mode in the database file itself, so
                        // setting it once here also covers the connections opened later.
                        cmd.CommandText = "PRAGMA journal_mode=WAL;";
                        cmd.ExecuteNonQuery();
                    }
                    // Runs on the same open connection, after WAL is set.
                    InitializeDatabase(conn);
                }
            }
            catch (Exception ex)
            {
                // Repassa o erro real como exceção interna, para facilitar o diagnóstico
                throw new Exception("Falha catastrófica ao iniciar o DatabaseService. Verifique as permissões do arquivo/pasta ou se o arquivo 'pdv_database.db' está corrompido.", ex);
            }
        }

        private void InitializeDatabase(SqliteConnection conn)
        {
            // Synchronous wait with no timeout. At construction nothing else can hold the lock,
            // because the instance is not published until the constructor returns.
            _dbSemaphore.Wait();
            try
            {
                using (var command = conn.CreateCommand())
                {
                    // Every statement uses CREATE TABLE IF NOT EXISTS, so a later start changes
                    // nothing. Editing a column list here does not alter a table that already
                    // exists in the file.
                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS SessaoCaixa (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, DataAbertura TEXT NOT NULL,
                    ValorAbertura REAL NOT NULL, NomeUsuario TEXT NOT NULL,
                    AberturaSincronizada INTEGER NOT NULL DEFAULT 0, DataFechamento TEXT NULL,
                    ValorFechamento REAL NULL, TotalVendas REAL NULL, TotalSangrias REAL NULL,
                    ObservacaoFechamento TEXT NULL, FechamentoSincronizado INTEGER NOT NULL DEFAULT 0
                );";
                    command.ExecuteNonQuery();

                    // Each sale points to its cash session through SessaoId. Sincronizada starts
                    // at 0, so a new row counts as not yet sent.
                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Vendas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, DataVenda TEXT NOT NULL,
                    Total REAL NOT NULL, FormaPagamento TEXT, CpfNota TEXT NULL,
                    TipoVenda TEXT, Pagamentos TEXT, TipoDesconto TEXT NULL,
                    ValorDesconto REAL NOT NULL DEFAULT 0, Sincronizada INTEGER NOT NULL DEFAULT 0,
                    SessaoId INTEGER, 
                    FOREIGN KEY (SessaoId) REFERENCES SessaoCaixa(Id)
                );";
                    command.ExecuteNonQuery();

                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS ItensVenda (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, VendaId INTEGER NOT NULL,
                    Descricao TEXT NOT NULL, Quantidade REAL NOT NULL, ValorUnitario REAL NOT NULL,
                    FOREIGN KEY (VendaId) REFERENCES Vendas(Id)
                );";
                    command.ExecuteNonQuery();

                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Produtos (
                    IdApi TEXT PRIMARY KEY, Descricao TEXT NOT NULL,
                    CodigoBarras TEXT, Preco REAL NOT NULL, Estoque REAL NOT NULL
                );";
                    command.ExecuteNonQuery();

                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Configuracoes (
                    Chave TEXT PRIMARY KEY NOT NULL, Valor TEXT
                );";
                    command.ExecuteNonQuery();

                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Sangrias (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, Valor REAL NOT NULL,
                    Descricao TEXT, Data TEXT NOT NULL, UsuarioId TEXT NOT NULL,
                    Sincronizada INTEGER NOT NULL DEFAULT 0,
                    SessaoId INTEGER,
                    FOREIGN KEY (SessaoId) REFERENCES SessaoCaixa(Id)
                );";
                    command.ExecuteNonQuery();

                    // --- ComandaLAN: o que os tablets dos garçons recebem ---

                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Cardapios (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, Nome TEXT NOT NULL,
                    Ativo INTEGER NOT NULL DEFAULT 1, Posicao INTEGER NOT NULL DEFAULT 0
                );";
                    command.ExecuteNonQuery();

                    // SetorId: NULL = setor padrão da casa, 0 = não imprime, >0 = Setores.Id.
                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS CardapioSessoes (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, CardapioId INTEGER NOT NULL,
                    Nome TEXT NOT NULL, Icone TEXT NULL, SetorId INTEGER NULL,
                    Ativo INTEGER NOT NULL DEFAULT 1, Posicao INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (CardapioId) REFERENCES Cardapios(Id)
                );";
                    command.ExecuteNonQuery();

                    // Uma linha por produto. Sem chave estrangeira para Produtos: a carga do ERP
                    // apaga e regrava Produtos, e o item precisa sobreviver para o produto voltar
                    // na mesma sessão. SetorIdOverride: NULL = herda da sessão, 0 = não imprime.
                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS CardapioItens (
                    ProdutoId TEXT PRIMARY KEY NOT NULL, SessaoId INTEGER NOT NULL,
                    Posicao INTEGER NOT NULL DEFAULT 0, Disponivel INTEGER NOT NULL DEFAULT 1,
                    Favorito INTEGER NOT NULL DEFAULT 0, SetorIdOverride INTEGER NULL,
                    FOREIGN KEY (SessaoId) REFERENCES CardapioSessoes(Id)
                );";
                    // ProdutoId is the primary key, so a product sits in at most one menu section
                    // at a time; inserting it again under another section fails.
                    command.ExecuteNonQuery();

                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Setores (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, Nome TEXT NOT NULL,
                    Impressora TEXT NULL, Ativo INTEGER NOT NULL DEFAULT 1
                );";
                    command.ExecuteNonQuery();

                    // Numero is UNIQUE, so adding a second table with the same number fails.
                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Mesas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, Numero TEXT NOT NULL UNIQUE,
                    NomeOpcional TEXT NULL, Ativa INTEGER NOT NULL DEFAULT 1
                );";
                    command.ExecuteNonQuery();

                    // Aberta e Fechada (conta fechada, esperando cobrança) prendem a mesa;
                    // Faturada (virou venda) e Descartada (encerrada sem cobrança, com motivo)
                    // são o histórico dela.
                    command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Comandas (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, MesaId INTEGER NOT NULL,
                    Situacao TEXT NOT NULL DEFAULT 'Aberta'
                        CHECK (Situacao IN ('Aberta', 'Fechada', 'Faturada', 'Descartada')),
                    DataAbertura TEXT NOT NULL, DataFechamento TEXT NULL,
                    VendaId INTEGER NULL, Motivo TEXT NULL,
                    FOREIGN KEY (MesaId) REFERENCES Mesas(Id),
                    FOREIGN KEY (VendaId) REFERENCES Vendas(Id)
                );";
                    // The CHECK constraint rejects any Situacao outside the four listed values; a
                    // row inserted without one gets 'Aberta'.
                    command.ExecuteNonQuery();

                }
            }
            finally
            {
                // Released in finally so a failing CREATE still frees the slot before the
                // constructor wraps and rethrows the error.
                _dbSemaphore.Release();
            }
        }

        /// <summary>
        /// Each call returns a new connection that is already open; the caller owns it and must
        /// dispose it, since nothing here keeps track of it.
        /// </summary>
        public SqliteConnection CreateConnection()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Same as CreateConnection: the connection comes back open and owned by the caller.
        /// </summary>
        internal SqliteConnection GetConnection()
        {
            return CreateConnection();
        }

        /// <summary>
        /// Retorna o semáforo de controle de escrita para uso por serviços acoplados (ex: Fiscal/NFC-e)
        /// </summary>
        public SemaphoreSlim GetSemaphore()
        {
            // Returning the same instance means a holder elsewhere makes the timed waits here fail
            // after five seconds, and the lock never frees unless that holder calls Release
            // exactly once.
            return _dbSemaphore;
        }

        /// <summary>
        /// Valida o estado da conexão logo após a solicitação ao pool antes de iniciar qualquer operação.
        /// </summary>
        public void VerificarConexao(string metodoChamador)
        {
            try
            {
                // Opens a separate connection only to prove the file can be opened; it is disposed
                // at the end of the try and nothing is returned.
                using var connection = this.CreateConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    throw new InvalidOperationException($"A PORTA FOI FECHADA! Conexão encontrada fechada antes de executar: {metodoChamador}");
                }
            }
            catch (Exception ex)
            {
                // Catches everything, including the exception thrown just above, so callers always
                // get this outer message with the cause in InnerException.
                throw new InvalidOperationException($"A PORTA FOI FECHADA! Conexão inválida antes de executar: {metodoChamador}", ex);
            }
        }

        // =========================================================
        // IMPLEMENTAÇÃO DO IDISPOSABLE
        // =========================================================
        public void Dispose()
        {
            // As conexões são descartadas com using(); não há recursos a liberar aqui.
        }

        // --- MÉTODOS OTIMIZADOS COM SEMÁFORO ---

        public async Task<IEnumerable<T>> ConsultarAsync<T>(string sql, object? param = null)
        {
            // Waits at most five seconds for the lock; on timeout the query never runs and
            // TimeoutException reaches the caller.
            if (!await _dbSemaphore.WaitAsync(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("O banco de dados está ocupado e não respondeu a tempo.");

            try
            {
                using var connection = CreateConnection();
                // Awaited inside the try, so the lock is released only after the rows are read.
                // Dapper buffers results by default, so they stay usable after the connection is
                // disposed.
                return await connection.QueryAsync<T>(sql, param);
            }
            finally
            {
                _dbSemaphore.Release();
            }
        }

        public async Task SalvarConfigAsync(string chave, string valor)
        {
            if (!await _dbSemaphore.WaitAsync(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("O banco de dados está ocupado e não respondeu a tempo.");

            try
            {
                // If the file cannot be opened, this throws InvalidOperationException before
                // anything is written; the finally still releases the lock.
                VerificarConexao("DatabaseService.SalvarConfigAsync");
                using var conn = CreateConnection();
                using var command = conn.CreateCommand();
                // Chave is the primary key, so saving an existing key replaces its row. Saving A=1
                // and then A=2 leaves one row holding 2.
                command.CommandText = "INSERT OR REPLACE INTO Configuracoes (Chave, Valor) VALUES (@chave, @valor)";
                command.Parameters.AddWithValue("@chave", chave);
                command.Parameters.AddWithValue("@valor", valor);
                await command.ExecuteNonQueryAsync();
            }
            finally
            {
                _dbSemaphore.Release();
            }
        }

        public async Task<string?> LerConfigAsync(string chave)
        {
            if (!await _dbSemaphore.WaitAsync(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("O banco de dados está ocupado e não respondeu a tempo.");

            try
            {
                VerificarConexao("DatabaseService.LerConfigAsync");
                using var conn = CreateConnection();
                using var command = conn.CreateCommand();
                command.CommandText = "SELECT Valor FROM Configuracoes WHERE Chave = @chave";
                command.Parameters.AddWithValue("@chave", chave);
                // ExecuteScalarAsync gives null when no row matches and DBNull for a NULL Valor.
                // The 'as string' turns both into null, so a missing key and a NULL value look the
                // same.
                return await command.ExecuteScalarAsync() as string;
            }
            finally
            {
                _dbSemaphore.Release();
            }
        }

        public async Task SalvarLogoBase64Async(string base64)
        {
            // Goes through the same locked settings path, so it can also time out or throw on a
            // connection failure.
            await SalvarConfigAsync(LogoBase64Key, base64);
        }

        public async Task<string?> LerLogoBase64Async()
        {
            return await LerConfigAsync(LogoBase64Key);
        }
    }
}
