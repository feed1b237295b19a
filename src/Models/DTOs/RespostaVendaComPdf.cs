/*
 * Sale response holding a reply message, an error text and a PDF encoded as a Base64 string. None
 * of the three has a default.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RespostaVendaComPdf
    {
        [JsonPropertyName("resposta")]
        public string Resposta { get; set; }

        [JsonPropertyName("pdf_base64")]
        public string PdfBase64 { get; set; }

        [JsonPropertyName("erro")]
        public string Erro { get; set; }
    }
}
