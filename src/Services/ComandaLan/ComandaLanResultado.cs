namespace PDV_Galdelia.Services.ComandaLan
{
    /// <summary>
    /// Resposta das gravações da ComandaLAN. Uma recusa não é exceção: Sucesso fica false e Erro
    /// traz uma frase pronta para a tela, terminada em ponto.
    /// </summary>
    public class ComandaLanResultado<T>
    {
        public bool Sucesso { get; private init; }
        public string? Erro { get; private init; }
        /// <summary>
        /// O id criado, a contagem de linhas alteradas ou o objeto gravado. Numa falha fica com o
        /// valor padrão do tipo.
        /// </summary>
        public T? Valor { get; private init; }

        public static ComandaLanResultado<T> Ok(T valor) => new() { Sucesso = true, Valor = valor };

        public static ComandaLanResultado<T> Falha(string erro) => new() { Erro = erro };
    }
}
