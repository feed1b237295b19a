using System;
using System.Threading.Tasks;
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Data;
using static PDV_Galdelia.Services.Hardware.ImpressaoService;

namespace PDV_Galdelia.Services.Business
{
    public class CupomFechamentoService
    {
        private readonly DatabaseService _dbService = DatabaseService.Instance;

        public async Task ImprimirRelatorioAsync(SessaoCaixa sessao, decimal totalVendas, decimal totalSangrias, decimal saldoFinalSistema, decimal valorInformadoPeloUsuario, decimal diferenca)
        {
            // Busca nome da impressora configurada
            string? impressora = await _dbService.LerConfigAsync("ImpressoraTermica");
            // With no printer configured nothing is printed, and the method returns without
            // signalling it.
            if (string.IsNullOrEmpty(impressora))
            {
                return;
            }

            // The 5 applies only when the key is missing. A stored value that is not numeric
            // yields 0 feed lines.
            int.TryParse(await _dbService.LerConfigAsync("ImpressoraLinhasAvanco") ?? "5", out int linhasAvanco);
            // A missing or unparsable value leaves cortarPapel false, so the paper is not cut.
            bool.TryParse(await _dbService.LerConfigAsync("ImpressoraCortarPapel"), out bool cortarPapel);

            // Gera conteúdo do relatório
            var sb = new System.Text.StringBuilder();

            // Configuração de Largura (Padrão 80mm = 48 colunas)
            int larguraCupom = 48;
            string tracejado = new string('-', larguraCupom);
            string doubiteTracejado = new string('=', larguraCupom);

            sb.AppendLine(doubiteTracejado);
            sb.AppendLine(Centralizar("FECHAMENTO DE CAIXA", larguraCupom));
            sb.AppendLine(doubiteTracejado);

            // This is the print time, not the session's DataFechamento.
            sb.AppendLine($"DATA: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"OPERADOR: {sessao.NomeUsuario.ToUpper()}");
            sb.AppendLine($"SESSÃO ID: {sessao.Id}");
            sb.AppendLine(tracejado);

            sb.AppendLine(Centralizar("RESUMO FINANCEIRO", larguraCupom));
            sb.AppendLine("");

            sb.AppendLine(FormatarLinhaValores("(+) SUPRIMENTO INICIAL:", sessao.ValorAbertura, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("(+) TOTAL VENDAS:", totalVendas, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("(-) TOTAL SANGRIAS:", totalSangrias, larguraCupom));

            sb.AppendLine(tracejado);

            sb.AppendLine(FormatarLinhaValores("(=) SALDO ESPERADO:", saldoFinalSistema, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("    VALOR INFORMADO:", valorInformadoPeloUsuario, larguraCupom));

            sb.AppendLine("");

            if (diferenca == 0)
            {
                sb.AppendLine(Centralizar("CAIXA BATIDO (SEM DIFERENÇAS)", larguraCupom));
            }
            else if (diferenca > 0)
            {
                sb.AppendLine(FormatarLinhaValores("SOBRA DE CAIXA:", diferenca, larguraCupom));
            }
            else
            {
                // The negative difference is printed with its minus sign.
                sb.AppendLine(FormatarLinhaValores("QUEBRA (FALTA):", diferenca, larguraCupom));
            }

            sb.AppendLine(doubiteTracejado);
            sb.AppendLine(Centralizar("FIM DO RELATÓRIO", larguraCupom));
            sb.AppendLine(doubiteTracejado);

            // Avanço de Papel Personalizado
            for (int i = 0; i < linhasAvanco; i++)
            {
                sb.AppendLine("");
            }

            string conteudoFinal = sb.ToString();

            // Corte de Papel (GS V B 0)
            if (cortarPapel)
            {
                // The cut command is appended after the feed lines, so the paper advances before
                // it is cut.
                conteudoFinal += "\x1DVB\0";
            }

            // Enviar para impressora
            await System.Threading.Tasks.Task.Run(() => ImprimirRaw(impressora, conteudoFinal));
            // Aguarda 3 segundos extras antes de fechar o processo para garantir que a Windows processou o buffer
            await System.Threading.Tasks.Task.Delay(3000);
        }

        private string Centralizar(string texto, int largura = 48)
        {
            if (texto.Length >= largura) return texto;
            // Pads on the left only. "FECHAMENTO DE CAIXA" has 19 characters, so (48 - 19) / 2 =
            // 14 spaces.
            int espacos = (largura - texto.Length) / 2;
            return new string(' ', espacos) + texto;
        }

        private string FormatarLinhaValores(string label, decimal valor, int largura = 48)
        {
            string valorStr = valor.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
            // Dots fill the gap up to the width. "(+) TOTAL VENDAS:" (17) and "R$ 350,00" (9)
            // leave 22 dots. At least one dot is kept, so longer lines go past 48 columns.
            int pontos = largura - label.Length - valorStr.Length;
            if (pontos < 1) pontos = 1;
            return label + new string('.', pontos) + valorStr;
        }

        private void ImprimirRaw(string nomeImpressora, string texto)
        {
            // Print errors are swallowed, so the report call always completes normally.
            try
            {
                RawPrinterHelper.SendStringToPrinter(nomeImpressora, texto);
            }
            catch (Exception)
            {
            }
        }
    }
}
