/*
 * Login response whose products arrive split into ProdutoPagina pages. It also carries an error
 * text and store data: trade name, Pix key, CNPJ and address.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace PDV_Galdelia.Models.DTOs
{
    public class RespostaLoginPaginada
    {
        [JsonPropertyName("id_usuario")]
        public string IdUsuario { get; set; }

        /// <summary>
        /// Unlike the unpaged login reply, Produtos has no default, so it is null when the JSON
        /// omits it.
        /// </summary>
        [JsonPropertyName("produtos")]
        public List<ProdutoPagina> Produtos { get; set; }

        [JsonPropertyName("erro")]
        public string Erro { get; set; }

        [JsonPropertyName("nome_fantasia")]
        public string NomeFantasia { get; set; } = string.Empty;

        [JsonPropertyName("chave_pix")]
        public string ChavePix { get; set; }

        [JsonPropertyName("cnpj")]
        public string Cnpj { get; set; }

        [JsonPropertyName("endereco")]
        public string Endereco { get; set; }
    }
}
