/*
 * Holds one payment's method, as text, and its decimal amount.
 */
namespace PDV_Galdelia.Models.Entities
{
    public class Pagamento
    {
        public string FormaPagamento { get; set; }
        public decimal Valor { get; set; }
    }
}
