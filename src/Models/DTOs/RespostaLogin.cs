/*
 * Login response with the user id and the whole product list in one unpaged list, which defaults
 * to empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PDV_Galdelia.Models.Entities;

namespace PDV_Galdelia.Models.DTOs
{
    public class RespostaLogin
    {
        [JsonPropertyName("id_usuario")]
        public string IdUsuario { get; set; } = string.Empty;

        [JsonPropertyName("produtos")]
        public List<Produto> Produtos { get; set; } = new();
    }
}
