/*
 * Downloads the product catalog page by page from a remote HTTP endpoint and writes each page into
 * local storage through ProdutoService as soon as it arrives. Each request body carries the
 * configured RPO and the page number, and the total page count reported in the responses decides
 * how many pages follow. API items are converted to Produto, with price and stock parsed from
 * text. The outcome is returned as a success flag plus a message for display, not thrown as an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Models.Entities;

namespace PDV_Galdelia.Services.API
{
    internal class ProdutoSyncService
    {
        private const string ApiUrl = "https://sync.loja-pdv.example/endpoint_pdv/retorna_produtos.php";
        private const string ApiToken = "YOUR_API_TOKEN";
        private readonly DatabaseService _databaseService;
        private readonly ProdutoService _produtoService;

        public ProdutoSyncService()
        {
            _databaseService = DatabaseService.Instance;
            _produtoService = new ProdutoService();
        }

        public async Task<(bool Success, string Message)> SincronizarProdutosAsync()
        {
            try
            {
                string rpo = await _databaseService.LerConfigAsync("RPO");
                // Without an RPO, no request is made.
                if (string.IsNullOrEmpty(rpo))
                {
                    return (false, "RPO não configurado. Verifique as configurações (F12).");
                }

                // One client serves the whole run and is disposed at the end. The 30-second
                // timeout applies to each request separately, and the token goes in a Token header
                // on every request.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Token", ApiToken);
                client.Timeout = TimeSpan.FromSeconds(30);

                // totalPaginas starts at 1 so the first request always runs, and it is replaced
                // once a page reports a positive total. With total_paginas 3, pages 1, 2 and 3 are
                // requested.
                int paginaAtual = 1;
                int totalPaginas = 1;
                int totalProdutosProcessados = 0;

                while (paginaAtual <= totalPaginas)
                {
                    var requisicao = new { rpo = rpo, pagina = paginaAtual };
                    var jsonContent = JsonSerializer.Serialize(requisicao);
                    var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(ApiUrl, content);

                    // A failed status stops the whole run. Pages saved earlier stay saved, because
                    // each page is upserted before the next request.
                    if (!response.IsSuccessStatusCode)
                    {
                        var erroCorpo = await response.Content.ReadAsStringAsync();
                        return (false, $"Erro na página {paginaAtual} (Status {response.StatusCode}): {erroCorpo}");
                    }

                    var responseString = await response.Content.ReadAsStringAsync();
                    var resposta = JsonSerializer.Deserialize<RootApiProduto>(responseString, _opcoesJson);

                    // An empty first page is reported as an error; an empty later page simply ends
                    // the loop early.
                    if (resposta?.Produtos == null || resposta.Produtos.Count == 0)
                    {
                        if (paginaAtual == 1) return (false, "Nenhum produto retornado.");
                        break;
                    }

                    // Only the first entry of Produtos is read from each response.
                    var paginaProdutos = resposta.Produtos[0];
                    totalPaginas = (paginaProdutos.TotalPaginas > 0) ? paginaProdutos.TotalPaginas : totalPaginas;

                    if (paginaProdutos.Itens != null && paginaProdutos.Itens.Count > 0)
                    {
                        var listaConvertida = ConverterParaModelDomain(paginaProdutos.Itens);
                        await _produtoService.UpsertPaginaProdutosLocalmenteAsync(listaConvertida);
                        totalProdutosProcessados += listaConvertida.Count;
                    }

                    paginaAtual++;
                }

                return (true, $"Sincronização completa! {totalProdutosProcessados} produtos atualizados.");
            }
            catch (Exception ex)
            {
                return (false, "Erro durante a sincronização: " + ex.Message);
            }
        }

        private List<Produto> ConverterParaModelDomain(List<ItemProdutoApi> itensApi)
        {
            var lista = new List<Produto>();

            foreach (var item in itensApi)
            {
                // Items without an id are dropped, so the count in the final message can be lower
                // than what the API sent.
                if (string.IsNullOrEmpty(item.Id)) continue;

                // Parsed with the invariant culture: "12.50" gives 12.50, a comma counts as a
                // thousands separator, and missing or unparsable text leaves 0.
                decimal.TryParse(item.Preco, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal preco);
                decimal.TryParse(item.Estoque, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal estoque);

                // Names are upper-cased and a missing name becomes SEM DESCRIÇÃO. An item without
                // an EAN uses its id as its barcode, so it still has one.
                var produto = new Produto
                {
                    Id = item.Id,
                    Descricao = item.Nome?.ToUpper() ?? "SEM DESCRIÇÃO",
                    Preco = preco,
                    Estoque = estoque,
                    CodigoBarras = string.IsNullOrWhiteSpace(item.Ean) ? item.Id : item.Ean
                };

                lista.Add(produto);
            }

            return lista;
        }

        /// <summary>
        /// Case-insensitive matching lets the response keys for Produtos, Itens and the item fields
        /// differ in case from the property names.
        /// </summary>
        private static readonly JsonSerializerOptions _opcoesJson = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Top-level shape of a response; Produtos holds the page entries.
    /// </summary>
    public class RootApiProduto
    {
        public List<PaginaProduto> Produtos { get; set; }
    }

    public class PaginaProduto
    {
        [JsonPropertyName("pagina")]
        public int Pagina { get; set; }

        [JsonPropertyName("total_paginas")]
        public int TotalPaginas { get; set; }

        public List<ItemProdutoApi> Itens { get; set; }
    }

    public class ItemProdutoApi
    {
        public string Id { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Price and stock must arrive as JSON strings; a JSON number in these fields makes
        /// deserialization throw.
        /// </summary>
        public string Preco { get; set; }
        public string Estoque { get; set; }
        public string Ean { get; set; }
    }
}
