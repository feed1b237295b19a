namespace PDV_Galdelia.Models.Entities
{
    /// <summary>
    /// Cabeçalho de uma venda para os layouts de cupom e para a impressão.
    /// </summary>
    public class Venda
    {
        public long Id { get; set; }
        public DateTime DataVenda { get; set; }
        public decimal ValorTotal { get; set; }
        public decimal ValorTotalDesconto { get; set; }
        public string? CpfNota { get; set; }
    }
}
