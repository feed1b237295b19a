/*
 * Balance response. Saldo is text and reads "0.00" when the JSON omits it.
 */
using System.Text.Json.Serialization;
using PDV_Galdelia.Models.Entities;

namespace PDV_Galdelia.Models.DTOs
{
    public class RespostaSaldoApi
    {
        [JsonPropertyName("saldo")]
        public string Saldo { get; set; } = "0.00";
    }
}
