/*
 * Holds a business's identifying details: trade and legal names, tax registration numbers, address
 * and city/state, each starting as an empty string rather than null.
 */
namespace PDV_Galdelia.Models.DTOs
{
    public class DadosEmpresa
    {
        public string NomeFantasia { get; set; } = string.Empty;
        public string RazaoSocial { get; set; } = string.Empty;
        public string Cnpj { get; set; } = string.Empty;
        public string InscricaoEstadual { get; set; } = string.Empty;
        public string Endereco { get; set; } = string.Empty;
        public string CidadeUf { get; set; } = string.Empty;
    }
}
