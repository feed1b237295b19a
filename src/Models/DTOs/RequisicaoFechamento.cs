/*
 * Request body for closing a cash session or recording a withdrawal (sangria), identified by
 * operator and local session id.
 */
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class RequisicaoFechamento
    {
        /// <summary>
        /// Rpo has no JsonPropertyName, so it serializes under its C# name unless serializer
        /// options apply a naming policy.
        /// </summary>
        public string Rpo { get; set; } = string.Empty;

        [JsonPropertyName("usuario_caixa")]
        public string UsuarioCaixa { get; set; } = string.Empty;

        [JsonPropertyName("id_sessao_local")]
        public string IdSessaoLocal { get; set; }

        [JsonPropertyName("finalizar_caixa")]
        public string FinalizarCaixa { get; set; } = string.Empty;

        /// <summary>
        /// The withdrawal amount and description are text with no default, so they stay null when
        /// unset.
        /// </summary>
        [JsonPropertyName("sangria")]
        public string ValorSangria { get; set; }
        [JsonPropertyName("desc_sangria")]
        public string DescricaoSangria { get; set; }
    }
}
