using Dapper;
using Microsoft.Data.Sqlite;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.ComandaLan
{
    /// <summary>
    /// Cadastro das mesas que os tablets mostram, e dono da regra "excluir ou desativar": mesa sem
    /// histórico é apagada, mesa com comanda encerrada é desativada. As gravações nunca lançam
    /// exceção: qualquer falha volta como Sucesso = false com a frase em Erro.
    /// </summary>
    public class ComandaLanMesaCadastroService
    {
        private const int TamanhoMaximoNumero = 12;
        private const int TamanhoMaximoApelido = 36;

        private readonly DatabaseService _dbService = DatabaseService.Instance;

        // =========================================================
        // LEITURAS
        // =========================================================

        /// <summary>
        /// Todas as mesas, ativas e desativadas, em ordem de número (1, 2, ..., 10), com as
        /// comandas encerradas (faturadas ou descartadas) de cada uma.
        /// </summary>
        public async Task<List<MesaExibicao>> ListarParaTelaAsync()
        {
            var mesas = await _dbService.ConsultarAsync<MesaExibicao>(
                @"SELECT m.Id, m.Numero, m.NomeOpcional, m.Ativa,
                     (SELECT COUNT(*) FROM Comandas c WHERE c.MesaId = m.Id AND c.Situacao IN ('Faturada', 'Descartada')) AS ComandasFaturadas
                  FROM Mesas m");
            return mesas.OrderBy(m => OrdemDoNumero(m.Numero)).ToList();
        }

        /// <summary>
        /// A grade dos tablets: só as mesas ativas, em ordem de número.
        /// </summary>
        public async Task<ComandaLanMesasResponse> ListarRosterAsync()
        {
            var mesas = await _dbService.ConsultarAsync<ComandaLanMesa>(
                "SELECT Id, Numero, NomeOpcional, Ativa FROM Mesas WHERE Ativa = 1");
            return new ComandaLanMesasResponse { Mesas = mesas.OrderBy(m => OrdemDoNumero(m.Numero)).ToList() };
        }

        // =========================================================
        // GRAVAÇÕES
        // =========================================================

        /// <summary>
        /// Cria uma mesa ativa. Recusa número vazio, longo demais ou já usado por outra mesa,
        /// inclusive desativada.
        /// </summary>
        public async Task<ComandaLanResultado<MesaExibicao>> CriarAsync(string numero, string? apelido)
        {
            var (limpo, nome, recusa) = Validar(numero, apelido);
            if (recusa is not null)
                return ComandaLanResultado<MesaExibicao>.Falha(recusa);

            return await GravarAsync("CriarAsync", async (conn, tx) =>
            {
                if (await NumeroEmUsoAsync(conn, tx, limpo, null) is { } emUso)
                    return ComandaLanResultado<MesaExibicao>.Falha(emUso);

                var id = await conn.ExecuteScalarAsync<int>(
                    "INSERT INTO Mesas (Numero, NomeOpcional, Ativa) VALUES (@Numero, @Nome, 1); SELECT last_insert_rowid();",
                    new { Numero = limpo, Nome = nome }, tx);
                return ComandaLanResultado<MesaExibicao>.Ok(new MesaExibicao { Id = id, Numero = limpo, NomeOpcional = nome, Ativa = true });
            });
        }

        /// <summary>
        /// Troca número e apelido. O histórico não se perde: as comandas apontam para a mesa, não
        /// para o número.
        /// </summary>
        public async Task<ComandaLanResultado<bool>> AtualizarAsync(int mesaId, string numero, string? apelido)
        {
            var (limpo, nome, recusa) = Validar(numero, apelido);
            if (recusa is not null)
                return ComandaLanResultado<bool>.Falha(recusa);

            return await GravarAsync("AtualizarAsync", async (conn, tx) =>
            {
                if (await NumeroEmUsoAsync(conn, tx, limpo, mesaId) is { } emUso)
                    return ComandaLanResultado<bool>.Falha(emUso);

                return await conn.ExecuteAsync("UPDATE Mesas SET Numero = @Numero, NomeOpcional = @Nome WHERE Id = @Id",
                    new { Id = mesaId, Numero = limpo, Nome = nome }, tx) == 0
                    ? ComandaLanResultado<bool>.Falha("Esta mesa não existe mais.")
                    : ComandaLanResultado<bool>.Ok(true);
            });
        }

        /// <summary>
        /// A mesa volta para a grade dos tablets.
        /// </summary>
        public Task<ComandaLanResultado<bool>> ReativarAsync(int mesaId) =>
            GravarAsync("ReativarAsync", async (conn, tx) =>
                await conn.ExecuteAsync("UPDATE Mesas SET Ativa = 1 WHERE Id = @Id", new { Id = mesaId }, tx) == 0
                    ? ComandaLanResultado<bool>.Falha("Esta mesa não existe mais.")
                    : ComandaLanResultado<bool>.Ok(true));

        /// <summary>
        /// Valor true: a mesa foi apagada (nunca teve comanda). Valor false: foi desativada, porque
        /// tem comanda faturada ou descartada no histórico. Comanda aberta ou conta fechada
        /// esperando cobrança impedem as duas coisas.
        /// </summary>
        public Task<ComandaLanResultado<bool>> ExcluirOuDesativarAsync(int mesaId) =>
            GravarAsync("ExcluirOuDesativarAsync", async (conn, tx) =>
            {
                var numero = await conn.ExecuteScalarAsync<string?>("SELECT Numero FROM Mesas WHERE Id = @Id", new { Id = mesaId }, tx);
                if (numero is null)
                    return ComandaLanResultado<bool>.Falha("Esta mesa não existe mais.");

                var emAberto = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM Comandas WHERE MesaId = @Id AND Situacao IN ('Aberta', 'Fechada')", new { Id = mesaId }, tx);
                if (emAberto > 0)
                    return ComandaLanResultado<bool>.Falha(
                        $"A mesa {numero} tem comanda aberta ou conta fechada esperando cobrança, e não pode ser excluída agora.");

                var historico = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM Comandas WHERE MesaId = @Id AND Situacao IN ('Faturada', 'Descartada')", new { Id = mesaId }, tx);
                if (historico > 0)
                {
                    await conn.ExecuteAsync("UPDATE Mesas SET Ativa = 0 WHERE Id = @Id", new { Id = mesaId }, tx);
                    return ComandaLanResultado<bool>.Ok(false);
                }

                await conn.ExecuteAsync("DELETE FROM Mesas WHERE Id = @Id", new { Id = mesaId }, tx);
                return ComandaLanResultado<bool>.Ok(true);
            });

        // =========================================================
        // APOIO
        // =========================================================

        /// <summary>
        /// Roda a gravação e transforma qualquer falha do banco em recusa, registrada no log: as
        /// telas chamam estes métodos sem try/catch.
        /// </summary>
        private async Task<ComandaLanResultado<T>> GravarAsync<T>(string metodo,
            Func<SqliteConnection, SqliteTransaction, Task<ComandaLanResultado<T>>> acao)
        {
            try
            {
                return await ComandaLanBanco.ExecutarAsync(_dbService, "ComandaLanMesaCadastroService." + metodo, acao);
            }
            catch (Exception ex)
            {
                LogService.Registrar("ComandaLAN/Mesas", $"Falha em {metodo}: {ex}");
                return ComandaLanResultado<T>.Falha("O banco de dados não aceitou a gravação da mesa; tente de novo em alguns segundos.");
            }
        }

        /// <summary>
        /// Número e apelido sem espaços nas pontas; apelido em branco vira null.
        /// </summary>
        private static (string Numero, string? Apelido, string? Recusa) Validar(string? numero, string? apelido)
        {
            var limpo = numero?.Trim() ?? string.Empty;
            var nome = string.IsNullOrWhiteSpace(apelido) ? null : apelido.Trim();
            var recusa = limpo.Length == 0 ? "Digite o número da mesa."
                : limpo.Length > TamanhoMaximoNumero ? $"O número da mesa tem no máximo {TamanhoMaximoNumero} caracteres."
                : nome?.Length > TamanhoMaximoApelido ? $"O nome curto tem no máximo {TamanhoMaximoApelido} caracteres."
                : null;
            return (limpo, nome, recusa);
        }

        /// <summary>
        /// A frase de recusa quando outra mesa, ativa ou desativada, já tem um número equivalente;
        /// null quando o número está livre.
        /// </summary>
        private static async Task<string?> NumeroEmUsoAsync(SqliteConnection conn, SqliteTransaction tx, string numero, int? ignorarId)
        {
            var mesas = await conn.QueryAsync<MesaExibicao>("SELECT Id, Numero, Ativa FROM Mesas", transaction: tx);
            var chave = Chave(numero);
            var outra = mesas.FirstOrDefault(m => m.Id != ignorarId && Chave(m.Numero) == chave);
            return outra is null ? null
                : outra.Ativa ? $"Já existe a mesa {outra.Numero}."
                : $"Já existe a mesa {outra.Numero}, desativada: use Reativar na lista em vez de criar outra.";
        }

        /// <summary>
        /// "07" e "7" são a mesma mesa para o garçom, e "a1" e "A1" também.
        /// </summary>
        private static string Chave(string numero) =>
            numero.All(char.IsAsciiDigit)
                ? (numero.TrimStart('0') is { Length: > 0 } semZeros ? semZeros : "0")
                : numero.ToUpperInvariant();

        /// <summary>
        /// Números puros primeiro, em ordem de valor (menos dígitos vem antes); depois os demais,
        /// em ordem alfabética.
        /// </summary>
        private static (bool, int, string) OrdemDoNumero(string numero)
        {
            var chave = Chave(numero);
            var numerico = chave.All(char.IsAsciiDigit);
            return (!numerico, numerico ? chave.Length : 0, chave);
        }
    }
}
