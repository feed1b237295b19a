/*
 * Builds the DANFE NFC-e layout as 48-column plain text and returns it without printing anything.
 * Width, pt-BR culture, the company header, Alinhar, Cortar and the change calculation come from
 * CupomGerencialService. Centering and payment names come from CupomFechamentoService. Company
 * data is read from the configuration on every call, so the header always matches what is stored
 * now. The text runs in this order: title, an optional homologation mark, items, totals, payments,
 * change, then the consumer and number line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;

namespace PDV_Galdelia.Services.Layouts
{
    /// <summary>
    /// Cupom no leiaute do DANFE NFC-e, em texto de 48 colunas. A NFC-e autorizada vem da
    /// retaguarda em PDF; este texto serve ao preview e aos testes de impressão.
    /// </summary>
    public class CupomFiscalService
    {
        /// <summary>
        /// semValorFiscal (preview ou teste) põe a marca de documento sem valor fiscal logo abaixo
        /// do título, como no DANFE emitido em homologação.
        /// </summary>
        public async Task<string> GerarCupomAsync(Venda venda, List<ItemVenda> itens, List<ItemVendaPagamento> pagamentos, bool semValorFiscal = false)
        {
            int largura = CupomGerencialService.LarguraCupom;
            var brasil = CupomGerencialService.Brasil;
            var sb = new StringBuilder();
            string tracejado = new string('-', largura);

            CupomGerencialService.AdicionarCabecalhoEmpresa(sb, await CupomGerencialService.LerDadosEmpresaAsync());
            sb.AppendLine(CupomFechamentoService.Centralizar("DANFE NFC-e - Documento Auxiliar da", largura));
            sb.AppendLine(CupomFechamentoService.Centralizar("Nota Fiscal de Consumidor Eletrônica", largura));
            // The preview or test mark adds one dashed line and two centered lines between the
            // title and the item list. It changes nothing else in the layout.
            if (semValorFiscal)
            {
                sb.AppendLine(tracejado);
                sb.AppendLine(CupomFechamentoService.Centralizar("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO", largura));
                sb.AppendLine(CupomFechamentoService.Centralizar("SEM VALOR FISCAL", largura));
            }
            sb.AppendLine(tracejado);

            // The two header lines match the two lines printed per item: number, code and
            // description first, then quantity, unit price and total.
            sb.AppendLine("#   CÓDIGO DESCRIÇÃO");
            sb.AppendLine(CupomGerencialService.Alinhar("    QTD UN x VL UNIT", "VL TOTAL"));
            int numero = 0;
            foreach (var item in itens)
            {
                // The pre-increment numbers the first item 001, and the "000" format pads to three
                // digits, so item 1000 prints as "1000". A null Produto leaves the code empty.
                // Cortar cuts the line at 48 columns.
                sb.AppendLine(CupomGerencialService.Cortar($"{++numero:000} {item.Produto?.Id} {item.Descricao}"));
                // Quantity uses "0.###", so 1.5 prints "1,5" and 2 prints "2". Prices use N2, so
                // 1234.5 prints "1.234,50". The unit label is always the literal "UN". Alinhar
                // never truncates, so a very long left part can push the line past 48 columns.
                sb.AppendLine(CupomGerencialService.Alinhar($"    {item.Quantidade.ToString("0.###", brasil)} UN x {item.ValorUnitario.ToString("N2", brasil)}", item.SubTotal.ToString("N2", brasil)));
            }
            sb.AppendLine(tracejado);

            // This counts item lines, not units: two lines of 3 units each print 2.
            sb.AppendLine(CupomGerencialService.Alinhar("QTD. TOTAL DE ITENS", itens.Count.ToString()));
            sb.AppendLine(CupomGerencialService.Alinhar("VALOR TOTAL R$", venda.ValorTotal.ToString("N2", brasil)));
            if (venda.ValorTotalDesconto > 0)
                sb.AppendLine(CupomGerencialService.Alinhar("DESCONTO R$", venda.ValorTotalDesconto.ToString("N2", brasil)));
            // The amount payable is the gross total minus the discount: 100.00 − 10.00 prints
            // "90,00".
            sb.AppendLine(CupomGerencialService.Alinhar("VALOR A PAGAR R$", (venda.ValorTotal - venda.ValorTotalDesconto).ToString("N2", brasil)));
            sb.AppendLine(CupomGerencialService.Alinhar("FORMA DE PAGAMENTO", "VALOR PAGO R$"));
            foreach (var pagamento in pagamentos)
                sb.AppendLine(CupomGerencialService.Alinhar(CupomFechamentoService.NomeFormaPagamento(pagamento.FormaPagamento), pagamento.Valor.ToString("N2", brasil)));
            // Troco is payments minus the payable amount. Paying 100 on 90 gives 10,00. Zero or
            // negative change prints no line.
            decimal troco = CupomGerencialService.Troco(venda, pagamentos);
            if (troco > 0)
                sb.AppendLine(CupomGerencialService.Alinhar("TROCO R$", troco.ToString("N2", brasil)));
            sb.AppendLine(tracejado);

            sb.AppendLine(string.IsNullOrWhiteSpace(venda.CpfNota) ? "CONSUMIDOR NÃO IDENTIFICADO" : $"CONSUMIDOR - CPF: {venda.CpfNota}");
            // The number is venda.Id with the series always "1", and the date uses a 24-hour
            // clock.
            sb.AppendLine(CupomGerencialService.Alinhar($"NFC-e Nº {venda.Id} Série 1", $"{venda.DataVenda:dd/MM/yyyy HH:mm:ss}"));
            return sb.ToString();
        }
    }
}
