using Dapper;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.ComandaLan
{
    /// <summary>
    /// Setor de impressão (cozinha, bar...). Os ids começam em 1: o 0 é reservado para "não imprime".
    /// </summary>
    public class Setor
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public bool Ativo { get; set; }
    }

    /// <summary>
    /// Leitura da tabela Setores. Nada no programa cadastra setores: a tabela é lida como está.
    /// </summary>
    public class SetorService
    {
        private readonly DatabaseService _dbService = DatabaseService.Instance;

        /// <summary>
        /// Setores em ordem de nome; com somenteAtivos, só os ativos.
        /// </summary>
        public async Task<List<Setor>> ListarAsync(bool somenteAtivos = false)
        {
            var setores = await _dbService.ConsultarAsync<Setor>(
                "SELECT Id, Nome, Ativo FROM Setores WHERE Ativo = 1 OR @SomenteAtivos = 0 ORDER BY Nome, Id",
                new { SomenteAtivos = somenteAtivos });
            return setores.ToList();
        }
    }
}
