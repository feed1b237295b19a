/*
 * Maps a login response to a user id and a flat product list; IdUsuario is nullable but defaults
 * to empty.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using PDV_Galdelia.Models.Entities;

namespace PDV_Galdelia.Models
{
    public class RespostaLogin
    {
        [JsonPropertyName("id_usuario")]
        public string? IdUsuario { get; set; } = string.Empty;

        [JsonPropertyName("produtos")]
        public List<Produto> Produtos { get; set; } = new();
    }
}
