/*
 * Declares the JSON shapes for the cash-register routes. It has request bodies for login, opening,
 * closing and balance queries, and response bodies for login (paged), order tickets, balance,
 * closing and sale-with-PDF results. It also has the withdrawal (Sangria), paged product and
 * payment types. Most properties are bound by JsonPropertyName to snake_case keys, and those
 * without the attribute use their C# names. Request amounts and the balance travel as strings,
 * while Sangria and Pagamento hold decimals.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using PDV_Galdelia.Models.Entities;

namespace PDV_Galdelia.Models
{
    // ========================================================================
    //  Requisições (dados recebidos na rota)
    // ========================================================================
    public class RequisicaoAbertura
    {
        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = string.Empty;

        [JsonPropertyName("usuario")]
        public string UsuarioCaixa { get; set; } = string.Empty;

        [JsonPropertyName("senha")]
        public string Senha { get; set; } = string.Empty;

        [JsonPropertyName("valor_abertura")]
        public string ValorAbertura { get; set; } = string.Empty;
    }

    public class RequisicaoFechamento
    {
        /// <summary>
        /// This property has no JsonPropertyName, so it binds to the key "Rpo", not the "rpo" used
        /// by the other requests. Whether a lowercase key still matches depends on the serializer's
        /// case-sensitivity options.
        /// </summary>
        public string Rpo { get; set; } = string.Empty;

        /// <summary>
        /// The session id is nullable, so a closing request may leave it out.
        /// </summary>
        [JsonPropertyName("id_sessao_local")]
        public string? IdSessaoLocal { get; set; }

        [JsonPropertyName("usuario_caixa")]
        public string UsuarioCaixa { get; set; } = string.Empty;

        [JsonPropertyName("finalizar_caixa")]
        public string FinalizarCaixa { get; set; } = string.Empty;

        /// <summary>
        /// The withdrawal amount and description are both nullable, and the amount arrives as text
        /// rather than a number.
        /// </summary>
        [JsonPropertyName("sangria")]
        public string? ValorSangria { get; set; }

        [JsonPropertyName("desc_sangria")]
        public string? DescricaoSangria { get; set; }
    }

    public class RequisicaoLogin
    {
        [JsonPropertyName("rpo")]
        public string Rpo { get; set; } = string.Empty;

        [JsonPropertyName("usuario")]
        public string Usuario { get; set; } = string.Empty;

        [JsonPropertyName("senha")]
        public string Senha { get; set; } = string.Empty;

        /// <summary>
        /// Suprimento arrives as text next to the credentials, and nothing here checks that it is
        /// numeric.
        /// </summary>
        [JsonPropertyName("suprimento")]
        public string Suprimento { get; set; } = string.Empty;
    }

    public class RequisicaoSaldoCaixa
    {
        [JsonPropertyName("rpo")]
        public string? Rpo { get; set; }

        [JsonPropertyName("usuario_caixa")]
        public string UsuarioCaixa { get; set; } = string.Empty;
    }
    // ========================================================================
    //  RESPOSTAS DA API (Login / Abertura)
    // ========================================================================
    public class RespostaComanda
    {
        [JsonPropertyName("id_comanda")]
        public string? IdComanda { get; set; }

        [JsonPropertyName("itens")]
        public List<ItemComanda> Itens { get; set; } = new();
    }

    public class RespostaLoginPaginada
    {
        [JsonPropertyName("id_usuario")]
        public string IdUsuario { get; set; } = string.Empty;

        [JsonPropertyName("chave_pix")]
        public string ChavePix { get; set; } = string.Empty;

        /// <summary>
        /// Products come as pages. Each ProdutoPagina carries its page number, the total page count
        /// and that page's items.
        /// </summary>
        [JsonPropertyName("produtos")]
        public List<ProdutoPagina> Produtos { get; set; } = new();
    }

    public class RespostaSaldoApi
    {
        [JsonPropertyName("saldo")]
        public string Saldo { get; set; } = "0.00";
    }

    // ========================================================================
    //  RESPOSTAS DA API (Fechamento / Sincronização)
    // ========================================================================

    public class RespostaFechamentoApi
    {
        /// <summary>
        /// The outcome is reported as text in erro or sucesso, and either one stays null when its
        /// key is absent.
        /// </summary>
        [JsonPropertyName("erro")]
        public string? Erro { get; set; }

        [JsonPropertyName("sucesso")]
        public string? Sucesso { get; set; }
    }

    public class RespostaVendaComPdf
    {
        [JsonPropertyName("resposta")]
        public string? Resposta { get; set; }

        /// <summary>
        /// Holds the PDF as a Base64 string, and decoding it is left to whoever reads this model.
        /// </summary>
        [JsonPropertyName("pdf_base64")]
        public string? PdfBase64 { get; set; }

        [JsonPropertyName("erro")]
        public string? Erro { get; set; }
    }
    // ========================================================================
    // DTO UNIFICADO DE SANGRIA (Para Heartbeat E Fechamento)
    // ========================================================================
    public class Sangria
    {
        /// <summary>
        /// Only Descricao is renamed (desc_sangria). Id, Valor, Data, Sincronizada, SessaoId and
        /// UsuarioId serialize under their C# names.
        /// </summary>
        public int Id { get; set; }
        public decimal Valor { get; set; }
        [JsonPropertyName("desc_sangria")]
        public string? Descricao { get; set; }
        /// <summary>
        /// With no converter attribute, System.Text.Json writes and reads this DateTime in ISO 8601
        /// format.
        /// </summary>
        public DateTime Data { get; set; }
        public bool Sincronizada { get; set; }
        public int SessaoId { get; set; }
        public string UsuarioId { get; set; } = string.Empty;
    }

    // ========================================================================
    //  DTO DE CONSULTA PAGINADA/ESCALABLE
    // ========================================================================
    public class ProdutoPagina
    {
        [JsonPropertyName("pagina")]
        public int Pagina { get; set; }
        [JsonPropertyName("total_paginas")]
        public int TotalPaginas { get; set; }

        [JsonPropertyName("itens")]
        public List<Produto> Itens { get; set; } = new();
    }

    public class Pagamento
    {
        /// <summary>
        /// Pagamento has no JsonPropertyName attributes, so its keys are FormaPagamento and Valor.
        /// </summary>
        public string? FormaPagamento { get; set; }
        public decimal Valor { get; set; }
    }
}
