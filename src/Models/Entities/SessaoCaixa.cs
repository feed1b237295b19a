namespace PDV_Galdelia.Models.Entities
{
    /// <summary>
    /// Uma sessão de caixa, com as colunas da tabela SessaoCaixa. Os campos de fechamento ficam
    /// nulos enquanto o caixa está aberto.
    /// </summary>
    public class SessaoCaixa
    {
        public int Id { get; set; }
        public DateTime DataAbertura { get; set; }
        public decimal ValorAbertura { get; set; }
        public string NomeUsuario { get; set; } = string.Empty;
        public DateTime? DataFechamento { get; set; }
        public decimal? ValorFechamento { get; set; }
        public decimal? TotalVendas { get; set; }
        public decimal? TotalSangrias { get; set; }
        public string? ObservacaoFechamento { get; set; }
        public bool AberturaSincronizada { get; set; }
        public bool FechamentoSincronizado { get; set; }
    }
}
