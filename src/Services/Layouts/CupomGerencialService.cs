/*
 * Builds the non-fiscal receipt as 48-column text. It also holds the internal static helpers that
 * CupomFiscalService reuses, so both layouts share width, culture, header, column alignment,
 * truncation and change. GerarCupomAsync first reads the company data, then appends the header,
 * the title, the sale id and date, an optional CPF, items, subtotal, discount and total, payments,
 * change and a closing line. Money lines in the totals and payments go through
 * CupomFechamentoService.FormatarLinhaValores. Item lines go through Alinhar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.Layouts
{
    /// <summary>
    /// Cupom gerencial (não fiscal) em texto de 48 colunas: a empresa gravada no login, os itens,
    /// os totais com desconto, o CPF e os pagamentos pelo nome da forma.
    /// </summary>
    public class CupomGerencialService
    {
        /// <summary>
        /// Every dashed and '=' rule, every centering call, Alinhar and Cortar depend on this
        /// width, so changing it changes both receipts.
        /// </summary>
        internal const int LarguraCupom = 48;
        /// <summary>
        /// pt-BR gives comma decimals, dot thousands and the R$ symbol under "C", whatever the
        /// machine's current culture is.
        /// </summary>
        internal static readonly CultureInfo Brasil = new CultureInfo("pt-BR");

        public async Task<string> GerarCupomAsync(Venda venda, List<ItemVenda> itens, List<ItemVendaPagamento> pagamentos)
        {
            var empresa = await LerDadosEmpresaAsync();
            var sb = new StringBuilder();
            string tracejado = new string('-', LarguraCupom);

            AdicionarCabecalhoEmpresa(sb, empresa);
            sb.AppendLine(CupomFechamentoService.Centralizar("CUPOM NÃO FISCAL", LarguraCupom));
            // The sale id sits on the left and the date and time on the right of the same line.
            sb.AppendLine(Alinhar($"VENDA: {venda.Id}", $"{venda.DataVenda:dd/MM/yyyy HH:mm:ss}"));
            if (!string.IsNullOrWhiteSpace(venda.CpfNota))
                sb.AppendLine($"CPF: {venda.CpfNota}");
            sb.AppendLine(tracejado);

            foreach (var item in itens)
            {
                // Trim drops the leading space left when Produto is null, so the description
                // starts at column one.
                sb.AppendLine(Cortar($"{item.Produto?.Id} {item.Descricao}".Trim()));
                // This layout prints prices with the currency format "C", while the fiscal layout
                // uses N2 without a symbol.
                sb.AppendLine(Alinhar($"   {item.Quantidade.ToString("0.###", Brasil)} x {item.ValorUnitario.ToString("C", Brasil)}", item.SubTotal.ToString("C", Brasil)));
            }
            sb.AppendLine(tracejado);

            // SUBTOTAL is the gross ValorTotal. The discount line appears only when positive, and
            // TOTAL is the net amount.
            sb.AppendLine(CupomFechamentoService.FormatarLinhaValores("SUBTOTAL:", venda.ValorTotal, LarguraCupom));
            if (venda.ValorTotalDesconto > 0)
                sb.AppendLine(CupomFechamentoService.FormatarLinhaValores("DESCONTO:", venda.ValorTotalDesconto, LarguraCupom));
            sb.AppendLine(CupomFechamentoService.FormatarLinhaValores("TOTAL:", venda.ValorTotal - venda.ValorTotalDesconto, LarguraCupom));
            sb.AppendLine(tracejado);

            sb.AppendLine("PAGAMENTO");
            foreach (var pagamento in pagamentos)
                sb.AppendLine(CupomFechamentoService.FormatarLinhaValores(CupomFechamentoService.NomeFormaPagamento(pagamento.FormaPagamento) + ":", pagamento.Valor, LarguraCupom));
            decimal troco = Troco(venda, pagamentos);
            if (troco > 0)
                sb.AppendLine(CupomFechamentoService.FormatarLinhaValores("TROCO:", troco, LarguraCupom));

            sb.AppendLine(new string('=', LarguraCupom));
            sb.AppendLine(CupomFechamentoService.Centralizar("OBRIGADO PELA PREFERÊNCIA!", LarguraCupom));
            return sb.ToString();
        }

        /// <summary>
        /// Dados da empresa que o login gravou nas configurações.
        /// </summary>
        internal static async Task<DadosEmpresa> LerDadosEmpresaAsync()
        {
            // The three keys are read one after another. A missing key becomes an empty string,
            // which makes AdicionarCabecalhoEmpresa skip that line.
            var db = DatabaseService.Instance;
            return new DadosEmpresa
            {
                NomeFantasia = await db.LerConfigAsync("NomeFantasia") ?? string.Empty,
                Cnpj = await db.LerConfigAsync("Cnpj") ?? string.Empty,
                Endereco = await db.LerConfigAsync("Endereco") ?? string.Empty
            };
        }

        /// <summary>
        /// Frames the block with two '=' rules and writes one centered line per non-blank field.
        /// The name is uppercased, and the name and address are cut to 48 columns before centering.
        /// The CNPJ line is not cut.
        /// </summary>
        internal static void AdicionarCabecalhoEmpresa(StringBuilder sb, DadosEmpresa empresa)
        {
            sb.AppendLine(new string('=', LarguraCupom));
            if (!string.IsNullOrWhiteSpace(empresa.NomeFantasia))
                sb.AppendLine(CupomFechamentoService.Centralizar(Cortar(empresa.NomeFantasia.ToUpper()), LarguraCupom));
            if (!string.IsNullOrWhiteSpace(empresa.Cnpj))
                sb.AppendLine(CupomFechamentoService.Centralizar($"CNPJ: {empresa.Cnpj}", LarguraCupom));
            if (!string.IsNullOrWhiteSpace(empresa.Endereco))
                sb.AppendLine(CupomFechamentoService.Centralizar(Cortar(empresa.Endereco), LarguraCupom));
            sb.AppendLine(new string('=', LarguraCupom));
        }

        /// <summary>
        /// Texto à esquerda e valor à direita na mesma linha de 48 colunas.
        /// </summary>
        internal static string Alinhar(string esquerda, string direita)
        {
            // Pads with spaces so the right text ends at column 48. "TOTAL" (5) and "90,00" (5)
            // get 48 − 10 = 38 spaces. When the two texts together take 48 or more columns, one
            // space is kept and the line grows past 48.
            int espacos = Math.Max(1, LarguraCupom - esquerda.Length - direita.Length);
            return esquerda + new string(' ', espacos) + direita;
        }

        /// <summary>
        /// Keeps the first 48 characters. The text must not be null, because Length is read
        /// directly.
        /// </summary>
        internal static string Cortar(string texto) => texto.Length > LarguraCupom ? texto.Substring(0, LarguraCupom) : texto;

        /// <summary>
        /// O que foi pago além do total com desconto.
        /// </summary>
        internal static decimal Troco(Venda venda, List<ItemVendaPagamento> pagamentos)
            => pagamentos.Sum(p => p.Valor) - (venda.ValorTotal - venda.ValorTotalDesconto);
    }
}
