using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.Layouts;

namespace PDV_Galdelia.Services.Hardware
{
    /// <summary>
    /// Impressão dos cupons em texto (gerencial e fiscal) pelo WPF: o texto do leiaute vira um
    /// FlowDocument, que vai para a fila da impressora configurada.
    /// </summary>
    public static partial class ImpressaoService
    {
        /// <summary>
        /// Colunas de uma linha de cupom, e a largura de um caractere da fonte monoespaçada em
        /// relação ao tamanho da fonte.
        /// </summary>
        private const int ColunasCupom = 48;
        private const double ProporcaoCaractere = 0.6;

        /// <summary>
        /// O texto do cupom num FlowDocument com fonte monoespaçada, mantendo espaços e quebras de
        /// linha. Na térmica a fonte é do tamanho que faz 48 colunas caberem em larguraPapel; no A4
        /// o tamanho é o de leitura. As margens viram o PagePadding. No preview a largura do papel
        /// aparece como uma borda fina.
        /// </summary>
        public static FlowDocument ConverterTextoParaFlowDocument(string texto, double margemEsquerda, double margemTopo, double larguraPapel, bool ehA4, bool modoPreview = false)
        {
            var paragrafo = new Paragraph { Margin = new Thickness(0) };
            var linhas = texto.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
            for (int i = 0; i < linhas.Length; i++)
            {
                paragrafo.Inlines.Add(new Run(linhas[i]));
                if (i < linhas.Length - 1) paragrafo.Inlines.Add(new LineBreak());
            }

            if (modoPreview)
            {
                paragrafo.BorderBrush = Brushes.LightGray;
                paragrafo.BorderThickness = new Thickness(1);
            }

            return new FlowDocument(paragrafo)
            {
                FontFamily = new FontFamily("Consolas, Courier New"),
                FontSize = ehA4 ? 12 : larguraPapel / (ColunasCupom * ProporcaoCaractere),
                PagePadding = new Thickness(margemEsquerda, margemTopo, 0, 0),
                TextAlignment = TextAlignment.Left,
                Background = Brushes.White,
                Foreground = Brushes.Black
            };
        }

        /// <summary>
        /// Imprime o cupom da venda: leiaute pelo tipo (F fiscal; qualquer outro, gerencial), as
        /// configurações de impressão (impressora, papel, largura, margens, logo), o documento na
        /// fila da impressora e, na térmica, o corte ou avanço e a gaveta como no PDF. Volta quando
        /// o trabalho está na fila. Nunca lança exceção: a falha vem no retorno e fica no log.
        /// </summary>
        public static async Task<(bool Sucesso, string Erro)> RoteadorDeImpressaoAsync(Venda venda, List<ItemVenda> itens, List<ItemVendaPagamento> pagamentos, string tipo)
        {
            try
            {
                // Impresso aqui, o cupom fiscal nunca é a NFC-e autorizada (essa vem da retaguarda
                // em PDF), então sai marcado sem valor fiscal.
                string texto = tipo == "F"
                    ? await new CupomFiscalService().GerarCupomAsync(venda, itens, pagamentos, true)
                    : await new CupomGerencialService().GerarCupomAsync(venda, itens, pagamentos);

                var db = DatabaseService.Instance;
                string? impressora = await db.LerConfigAsync("ImpressoraTermica");
                if (string.IsNullOrEmpty(impressora))
                    return (false, "Impressora não configurada.");

                bool ehA4 = await db.LerConfigAsync("TipoPapelImpressora") == "A4";
                double largura = LerNumero(await db.LerConfigAsync("LarguraPapelImpressao"), 345);
                double margemEsquerda = LerNumero(await db.LerConfigAsync("MargemEsquerdaImpressao"), 0);
                double margemTopo = LerNumero(await db.LerConfigAsync("MargemTopoImpressao"), 30);
                string? logoPath = await db.LerConfigAsync("LogoPath");

                // O FlowDocument e a fila de impressão do WPF só funcionam numa thread STA.
                await ExecutarEmStaAsync(() =>
                {
                    var documento = ConverterTextoParaFlowDocument(texto, margemEsquerda, margemTopo, largura, ehA4);

                    // A mesma conta de página do preview; na térmica a altura acompanha o cupom.
                    int linhas = texto.Split('\n').Length;
                    documento.PageWidth = ehA4 ? 793 : largura + margemEsquerda + 50;
                    documento.PageHeight = ehA4 ? 1122 : margemTopo + linhas * documento.FontSize * 1.2 + 200;
                    documento.ColumnWidth = largura;
                    documento.ColumnGap = 0;

                    if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
                    {
                        var logo = new BitmapImage();
                        logo.BeginInit();
                        logo.CacheOption = BitmapCacheOption.OnLoad;
                        logo.UriSource = new Uri(logoPath);
                        logo.EndInit();
                        documento.Blocks.InsertBefore(documento.Blocks.FirstBlock,
                            new BlockUIContainer(new Image { Source = logo, MaxWidth = largura, MaxHeight = 120 }));
                    }

                    var dialogo = new PrintDialog { PrintQueue = new PrintQueue(new LocalPrintServer(), impressora) };
                    dialogo.PrintDocument(((IDocumentPaginatorSource)documento).DocumentPaginator, $"PDV Cupom {venda.Id}");
                });

                if (!ehA4)
                    await EnviarCorteEGavetaAsync(impressora);

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                LogService.Registrar("Impressao", $"Falha ao imprimir o cupom {tipo} da venda {venda.Id}: {ex}");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// As medidas foram gravadas com double.ToString() na cultura da máquina; vazias ou
        /// inválidas ficam no padrão.
        /// </summary>
        private static double LerNumero(string? valor, double padrao)
            => double.TryParse(valor, NumberStyles.Float, CultureInfo.CurrentCulture, out double numero) ? numero : padrao;

        private static Task ExecutarEmStaAsync(Action acao)
        {
            var conclusao = new TaskCompletionSource();
            var thread = new Thread(() =>
            {
                try
                {
                    acao();
                    conclusao.SetResult();
                }
                catch (Exception ex)
                {
                    conclusao.SetException(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return conclusao.Task;
        }
    }
}
