// Stand-in da biblioteca PdfiumViewer (não servida no NuGet). Só tem o que o ImpressaoService
// chama: PdfDocument.Load, PageSizes, Render para um Graphics e PdfRenderFlags.ForPrinting. Quem
// abre e desenha o PDF é o PDFium, pelo pacote Docnet.Core.
using System.Drawing;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    /// <summary>
    /// Opções de desenho; os valores são os do PDFium.
    /// </summary>
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        ForPrinting = 0x800
    }

    /// <summary>
    /// Um PDF aberto para desenhar as páginas num Graphics (por exemplo o da impressora).
    /// </summary>
    public sealed class PdfDocument : IDisposable
    {
        private readonly IDocReader _leitor;

        /// <summary>
        /// Tamanho de cada página em pontos (1/72 de polegada), na ordem das páginas.
        /// </summary>
        public IList<SizeF> PageSizes { get; }

        private PdfDocument(string caminho)
        {
            // Com escala 1 o PDFium devolve as medidas da página em pontos, como estão no PDF.
            _leitor = DocLib.Instance.GetDocReader(caminho, new PageDimensions(1.0));

            var tamanhos = new List<SizeF>();
            for (int i = 0; i < _leitor.GetPageCount(); i++)
            {
                using var pagina = _leitor.GetPageReader(i);
                tamanhos.Add(new SizeF(pagina.GetPageWidth(), pagina.GetPageHeight()));
            }
            PageSizes = tamanhos;
        }

        public static PdfDocument Load(string path) => new PdfDocument(path);

        /// <summary>
        /// Desenha a página no dispositivo do Graphics, dentro de bounds, que já vêm em pontos do
        /// dispositivo (dpiX e dpiY são a resolução com que o chamador os calculou).
        /// </summary>
        public void Render(int page, Graphics graphics, float dpiX, float dpiY, Rectangle bounds, PdfRenderFlags flags)
        {
            using var pagina = _leitor.GetPageReader(page);
            IntPtr hdc = graphics.GetHdc();
            try
            {
                pagina.RenderDeviceContext(hdc, bounds, (RenderFlags)flags);
            }
            finally
            {
                graphics.ReleaseHdc(hdc);
            }
        }

        public void Dispose() => _leitor.Dispose();
    }
}
