/*
 * Holds one page of a paged product listing: the page number, that page's Produto items and the
 * total page count.
 */
using PDV_Galdelia.Models.Entities;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PDV_Galdelia.Models.DTOs
{
    public class ProdutoPagina
    {
        [JsonPropertyName("pagina")]
        public int Pagina { get; set; }

        [JsonPropertyName("itens")]
        public List<Produto> Itens { get; set; } = new();

        [JsonPropertyName("total_paginas")]
        public int TotalPaginas { get; set; }
    }
}
