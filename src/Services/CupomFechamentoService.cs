using System;
using System.Collections.Generic;
using System.Linq;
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

        // Largura do papel de 80mm em colunas, a mesma dos relatórios.
        private const int LarguraCupom = 48;

        /// <summary>
        /// Resumo do fechamento. totalSangrias inclui a sangria de fechamento
        /// (valorInformadoPeloUsuario); saldoFinalSistema é o esperado antes dela; diferenca é o
        /// esperado menos o informado, então positiva é falta e negativa é sobra. As sangrias
        /// anteriores da sessão, quando passadas, saem listadas.
        /// </summary>
        public async Task ImprimirRelatorioAsync(SessaoCaixa sessao, decimal totalVendas, decimal totalSangrias, decimal saldoFinalSistema, decimal valorInformadoPeloUsuario, decimal diferenca, List<Sangria>? sangrias = null)
        {
            // Busca nome da impressora configurada
            string? impressora = await _dbService.LerConfigAsync("ImpressoraTermica");
            // With no printer configured nothing is printed, and the method returns without
            // signalling it.
            if (string.IsNullOrEmpty(impressora))
            {
                return;
            }

            // Gera conteúdo do relatório
            var sb = new System.Text.StringBuilder();

            // Configuração de Largura (Padrão 80mm = 48 colunas)
            int larguraCupom = LarguraCupom;
            string tracejado = new string('-', larguraCupom);

            AdicionarCabecalho(sb, "FECHAMENTO DE CAIXA", sessao);

            sb.AppendLine(Centralizar("RESUMO FINANCEIRO", larguraCupom));
            sb.AppendLine("");

            sb.AppendLine(FormatarLinhaValores("(+) SUPRIMENTO INICIAL:", sessao.ValorAbertura, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("(+) TOTAL VENDAS:", totalVendas, larguraCupom));
            // Só as sangrias anteriores entram na conta do esperado; a de fechamento é o valor
            // informado logo abaixo.
            sb.AppendLine(FormatarLinhaValores("(-) SANGRIAS ANTERIORES:", totalSangrias - valorInformadoPeloUsuario, larguraCupom));

            sb.AppendLine(tracejado);

            sb.AppendLine(FormatarLinhaValores("(=) SALDO ESPERADO:", saldoFinalSistema, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("    VALOR INFORMADO:", valorInformadoPeloUsuario, larguraCupom));

            sb.AppendLine("");

            AdicionarDiferenca(sb, diferenca);

            if (sangrias != null)
            {
                AdicionarSangrias(sb, sangrias, valorInformadoPeloUsuario);
            }

            AdicionarRodape(sb);

            await EnviarRelatorioAsync(impressora, sb);
        }

        /// <summary>
        /// Auditoria contábil do fechamento: vendas por forma de pagamento (código NFC-e e nome),
        /// sangrias da sessão e o saldo esperado com todas as formas. diferencaGeral segue a mesma
        /// regra do resumo (esperado menos a sangria de fechamento).
        /// </summary>
        public async Task ImprimirRelatorioDetalhadoAsync(SessaoCaixa sessao, decimal totalVendasGeral, Dictionary<string, decimal> totaisPorForma, decimal totalSangriasAnteriores, decimal saldoEsperadoGeral, decimal valorSangria, decimal diferencaGeral, List<Sangria> sangrias)
        {
            string? impressora = await _dbService.LerConfigAsync("ImpressoraTermica");
            if (string.IsNullOrEmpty(impressora))
            {
                return;
            }

            var sb = new System.Text.StringBuilder();
            int larguraCupom = LarguraCupom;
            string tracejado = new string('-', larguraCupom);

            AdicionarCabecalho(sb, "AUDITORIA CONTÁBIL", sessao);

            sb.AppendLine(Centralizar("VENDAS POR FORMA DE PAGAMENTO", larguraCupom));
            sb.AppendLine("");
            foreach (var forma in totaisPorForma.OrderBy(f => f.Key))
            {
                sb.AppendLine(FormatarLinhaValores($"{forma.Key} {NomeFormaPagamento(forma.Key)}:", forma.Value, larguraCupom));
            }
            sb.AppendLine(FormatarLinhaValores("(=) TOTAL VENDAS:", totalVendasGeral, larguraCupom));

            AdicionarSangrias(sb, sangrias, valorSangria);

            sb.AppendLine(tracejado);
            sb.AppendLine(FormatarLinhaValores("(+) SUPRIMENTO INICIAL:", sessao.ValorAbertura, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("(+) TOTAL VENDAS:", totalVendasGeral, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("(-) SANGRIAS ANTERIORES:", totalSangriasAnteriores, larguraCupom));
            sb.AppendLine(tracejado);
            sb.AppendLine(FormatarLinhaValores("(=) SALDO ESPERADO:", saldoEsperadoGeral, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("    VALOR INFORMADO:", valorSangria, larguraCupom));
            sb.AppendLine("");

            AdicionarDiferenca(sb, diferencaGeral);
            AdicionarRodape(sb);

            await EnviarRelatorioAsync(impressora, sb);
        }

        /// <summary>
        /// Nome da forma de pagamento pelo código tPag da NFC-e; um código desconhecido sai como
        /// "Outros".
        /// </summary>
        public static string NomeFormaPagamento(string codigo) => codigo switch
        {
            "01" => "Dinheiro",
            "02" => "Cheque",
            "03" => "Cartão de Crédito",
            "04" => "Cartão de Débito",
            "05" => "Crédito Loja",
            "10" => "Vale Alimentação",
            "11" => "Vale Refeição",
            "12" => "Vale Presente",
            "13" => "Vale Combustível",
            "15" => "Boleto Bancário",
            "16" => "Depósito Bancário",
            "17" => "PIX",
            "18" => "Transferência",
            "19" => "Programa de Fidelidade",
            "90" => "Sem Pagamento",
            _ => "Outros"
        };

        private void AdicionarCabecalho(System.Text.StringBuilder sb, string titulo, SessaoCaixa sessao)
        {
            int larguraCupom = LarguraCupom;
            string tracejadoDuplo = new string('=', larguraCupom);

            sb.AppendLine(tracejadoDuplo);
            sb.AppendLine(Centralizar(titulo, larguraCupom));
            sb.AppendLine(tracejadoDuplo);

            // This is the print time, not the session's DataFechamento.
            sb.AppendLine($"DATA: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"OPERADOR: {sessao.NomeUsuario.ToUpper()}");
            sb.AppendLine($"SESSÃO ID: {sessao.Id}");
            sb.AppendLine(new string('-', larguraCupom));
        }

        /// <summary>
        /// diferenca é o esperado menos o informado: positiva quer dizer que faltou dinheiro,
        /// negativa que sobrou. O valor sai sempre sem sinal, com o rótulo dizendo qual dos dois.
        /// </summary>
        private void AdicionarDiferenca(System.Text.StringBuilder sb, decimal diferenca)
        {
            int larguraCupom = LarguraCupom;
            if (diferenca == 0)
            {
                sb.AppendLine(Centralizar("CAIXA BATIDO (SEM DIFERENÇAS)", larguraCupom));
            }
            else if (diferenca < 0)
            {
                sb.AppendLine(FormatarLinhaValores("SOBRA DE CAIXA:", -diferenca, larguraCupom));
            }
            else
            {
                sb.AppendLine(FormatarLinhaValores("QUEBRA (FALTA):", diferenca, larguraCupom));
            }
        }

        /// <summary>
        /// Lista as sangrias anteriores (hora, descrição, valor), a de fechamento e o total retirado
        /// na sessão.
        /// </summary>
        private void AdicionarSangrias(System.Text.StringBuilder sb, List<Sangria> sangrias, decimal sangriaFechamento)
        {
            int larguraCupom = LarguraCupom;
            sb.AppendLine(new string('-', larguraCupom));
            sb.AppendLine(Centralizar("SANGRIAS DA SESSÃO", larguraCupom));
            sb.AppendLine("");
            foreach (var sangria in sangrias)
            {
                string descricao = sangria.Descricao ?? string.Empty;
                // Corta a descrição para o valor caber na mesma linha.
                if (descricao.Length > 24) descricao = descricao.Substring(0, 24);
                sb.AppendLine(FormatarLinhaValores($"{sangria.Data:HH:mm} {descricao}", sangria.Valor, larguraCupom));
            }
            sb.AppendLine(FormatarLinhaValores("FECHAMENTO", sangriaFechamento, larguraCupom));
            sb.AppendLine(FormatarLinhaValores("(=) TOTAL SANGRIAS:", sangrias.Sum(s => s.Valor) + sangriaFechamento, larguraCupom));
        }

        private void AdicionarRodape(System.Text.StringBuilder sb)
        {
            int larguraCupom = LarguraCupom;
            string tracejadoDuplo = new string('=', larguraCupom);
            sb.AppendLine(tracejadoDuplo);
            sb.AppendLine(Centralizar("FIM DO RELATÓRIO", larguraCupom));
            sb.AppendLine(tracejadoDuplo);
        }

        /// <summary>
        /// Avanço de papel e corte conforme a configuração, e o texto vai cru para a impressora.
        /// </summary>
        private async Task EnviarRelatorioAsync(string impressora, System.Text.StringBuilder sb)
        {
            // The 5 applies only when the key is missing. A stored value that is not numeric
            // yields 0 feed lines.
            int.TryParse(await _dbService.LerConfigAsync("ImpressoraLinhasAvanco") ?? "5", out int linhasAvanco);
            // A missing or unparsable value leaves cortarPapel false, so the paper is not cut.
            bool.TryParse(await _dbService.LerConfigAsync("ImpressoraCortarPapel"), out bool cortarPapel);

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
            await Task.Run(() => ImprimirRaw(impressora, conteudoFinal));
            // Aguarda 3 segundos extras antes de fechar o processo para garantir que a Windows processou o buffer
            await Task.Delay(3000);
        }

        internal static string Centralizar(string texto, int largura = LarguraCupom)
        {
            if (texto.Length >= largura) return texto;
            // Pads on the left only. "FECHAMENTO DE CAIXA" has 19 characters, so (48 - 19) / 2 =
            // 14 spaces.
            int espacos = (largura - texto.Length) / 2;
            return new string(' ', espacos) + texto;
        }

        internal static string FormatarLinhaValores(string label, decimal valor, int largura = LarguraCupom)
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
