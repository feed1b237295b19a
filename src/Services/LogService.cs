using System.Text.Json;

namespace PDV_Galdelia.Services
{
    /// <summary>
    /// Enum values follow declaration order starting at 0.
    /// </summary>
    public enum TipoOperacao { Adicionar, Remover }
    public enum TipoConfirmacao { Pergunta, Perigo, Aviso }
    public enum TipoMensagem { Informacao, Sucesso, Erro, Aviso }
}
