using System.IO;
using System.Text.Json;

namespace PDV_Galdelia.Services.Data
{
    /// <summary>
    /// Enum values follow declaration order starting at 0.
    /// </summary>
    public enum TipoOperacao { Adicionar, Remover }
    public enum TipoConfirmacao { Pergunta, Perigo, Aviso }
    public enum TipoMensagem { Informacao, Sucesso, Erro, Aviso }

    /// <summary>
    /// Registro de falhas num arquivo de texto ao lado do banco (pdv_log.txt).
    /// </summary>
    public static class LogService
    {
        private static readonly object _travaArquivo = new object();

        /// <summary>
        /// Acrescenta uma linha datada ao arquivo. Nunca lança exceção: é chamado de dentro de
        /// blocos catch, e uma falha ao gravar o log não pode derrubar a tela.
        /// </summary>
        public static void Registrar(string categoria, string mensagem)
        {
            try
            {
                var caminho = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdv_log.txt");
                lock (_travaArquivo)
                {
                    File.AppendAllText(caminho, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{categoria}] {mensagem}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
