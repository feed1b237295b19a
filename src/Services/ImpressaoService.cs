/*
 * Prints receipts on the thermal printer named in the "ImpressoraTermica" setting. A PDF's first
 * page is drawn through GDI by PdfiumViewer inside a PrintDocument job. EnviarCorteEGavetaAsync
 * then sends cut or feed bytes and, if enabled, the drawer bytes as separate RAW spool jobs. Every
 * raw send goes through EnviarComandoRawAsync, which runs RawPrinterHelper on a worker thread and
 * turns failures into a (success, message) pair instead of throwing. AbrirGavetaAsync can also
 * open the drawer on its own.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using PdfiumViewer;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.Hardware
{
    public static partial class ImpressaoService
    {
        // --- COMANDOS RAW (Texto Puro OEM) ---
        private static readonly byte[] CMD_CORTE_TOTAL = { 0x1D, 0x56, 0x42, 0x00 }; // GS V B 0
        /// <summary>
        /// EnviarCorteEGavetaAsync sends this instead of the cut when cutting is switched off in
        /// the settings.
        /// </summary>
        private static readonly byte[] CMD_AVANCO_PADRAO = { 0x1B, 0x64, 0x05 };     // ESC d 5 (Avança 5 linhas)
        /// <summary>
        /// Sent by AbrirGavetaAsync, and also at the end of each printed receipt when the drawer
        /// setting is on.
        /// </summary>
        private static readonly byte[] CMD_ABRIR_GAVETA = { 0x1B, 0x70, 0x00, 0x19, 0xFA };

        public static async Task<(bool, string)> AbrirGavetaAsync()
        {
            // The name is not checked here; an empty or missing setting reaches
            // EnviarComandoRawAsync, which returns (false, "Impressora inválida").
            string nomeImpressora = await DatabaseService.Instance.LerConfigAsync("ImpressoraTermica");
            return await EnviarComandoRawAsync(nomeImpressora, CMD_ABRIR_GAVETA);
        }

        /// <summary>
        /// Imprime o PDF via GDI e envia comandos de fechamento via RAW
        /// </summary>
        public static async Task<(bool Sucesso, string Erro)> ImprimirPdfAsync(string caminhoPdf)
        {
            var dbService = DatabaseService.Instance;
            string nomeImpressora = await dbService.LerConfigAsync("ImpressoraTermica");

            if (string.IsNullOrEmpty(nomeImpressora) || !File.Exists(caminhoPdf))
                return (false, "Impressora não configurada ou arquivo PDF inexistente.");

            // The name is compared with the installed printers, ignoring case, so a renamed or
            // removed printer fails here with a message instead of inside the print job.
            if (!PrinterDriverService.PrinterExists(nomeImpressora))
                return (false, $"A impressora '{nomeImpressora}' não foi encontrada.");

            try
            {
                // Loading, rendering and the synchronous Print call run on a worker thread. The
                // PDF document and the PrintDocument are disposed only after Print returns, and
                // the PrintPage handler needs the open document until then.
                await Task.Run(() =>
                {
                    using (var document = PdfDocument.Load(caminhoPdf))
                    using (var printDoc = new PrintDocument())
                    {
                        printDoc.PrinterSettings.PrinterName = nomeImpressora;

                        printDoc.DocumentName = $"PDV Cupom - {DateTime.Now:HH:mm}";

                        // With zero margins the rendered page starts at the paper edge.
                        printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

                        printDoc.PrintPage += (sender, e) =>
                        {
                            float dpiX = e.PageSettings.PrinterResolution.X;
                            float dpiY = e.PageSettings.PrinterResolution.Y;

                            // Some drivers report no usable resolution, so anything below 100 dpi
                            // on either axis is replaced by 203 on both.
                            if (dpiX < 100 || dpiY < 100) { dpiX = 203; dpiY = 203; }

                            // Only page 0 of the PDF is measured and drawn, and HasMorePages is
                            // set to false below, so each job prints one page.
                            SizeF pdfSize = document.PageSizes[0];

                            // PrintableArea is in hundredths of an inch, so this gives the width
                            // in dots: a 280-wide area at 203 dpi gives 2.8 × 203 = 568.4,
                            // truncated to 568.
                            int larguraFisica = (int)((e.PageSettings.PrintableArea.Width / 100) * dpiX);

                            float proporcao = pdfSize.Height / pdfSize.Width;
                            // The height keeps the PDF page's aspect ratio: a 226 by 800 page
                            // gives a ratio of about 3.54, so 568 dots wide becomes about 2010
                            // dots tall.
                            int alturaFisica = (int)(larguraFisica * proporcao);

                            // The page is drawn a tenth of an inch higher; at 203 dpi that is
                            // -20.3, truncated to -20 in the rectangle below.
                            float yOffset = -0.10f * dpiY;

                            Rectangle rect = new Rectangle(0, (int)yOffset, larguraFisica, alturaFisica);

                            document.Render(0, e.Graphics, dpiX, dpiY, rect, PdfRenderFlags.ForPrinting);

                            e.HasMorePages = false;
                        };

                        printDoc.Print();
                    }
                });

                // Runs only after Print has returned. If loading or printing threw, control goes
                // straight to the catch and nothing is sent.
                await EnviarCorteEGavetaAsync(nomeImpressora);

                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                // Any exception from loading, rendering or the print call is returned as its
                // message rather than propagated.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Fim de um cupom na térmica, depois do documento impresso: corte ou avanço, conforme a
        /// configuração, e então a gaveta, se estiver ligada.
        /// </summary>
        public static async Task EnviarCorteEGavetaAsync(string nomeImpressora)
        {
            var dbService = DatabaseService.Instance;

            // Waits 250 ms after the preceding job before the raw commands go out as their own
            // spool jobs.
            await Task.Delay(250);

            // The setting must equal "True", ignoring case; a missing or different value means a
            // feed instead of a cut.
            bool cortar = string.Equals(await dbService.LerConfigAsync("ImpressoraCortarPapel"), "True", StringComparison.OrdinalIgnoreCase);
            if (cortar)
                await EnviarComandoRawAsync(nomeImpressora, CMD_CORTE_TOTAL);
            else
                await EnviarComandoRawAsync(nomeImpressora, CMD_AVANCO_PADRAO);

            // This setting is read after the cut or feed was sent, so the drawer command is always
            // the last job.
            bool gaveta = string.Equals(await dbService.LerConfigAsync("ImpressoraAbrirGaveta"), "True", StringComparison.OrdinalIgnoreCase);
            if (gaveta)
                await EnviarComandoRawAsync(nomeImpressora, CMD_ABRIR_GAVETA);
        }

        /// <summary>
        /// An empty name fails at once without a thread hop; otherwise the send runs on a worker
        /// thread and any exception becomes (false, message).
        /// </summary>
        private static async Task<(bool Sucesso, string Erro)> EnviarComandoRawAsync(string impressora, byte[] comando)
        {
            if (string.IsNullOrEmpty(impressora)) return (false, "Impressora inválida");

            return await Task.Run(() =>
            {
                try
                {
                    if (RawPrinterHelper.SendBytesToPrinter(impressora, comando))
                        return (true, string.Empty);
                    else
                        return (false, "Falha ao enviar comando raw.");
                }
                catch (Exception ex) { return (false, ex.Message); }
            });
        }

        // --- HELPER RAW (MAPA DE BYTES) ---
        internal static class RawPrinterHelper
        {
            /// <summary>
            /// The ANSI entry points with CharSet.Ansi marshal the printer name and the DOCINFOA
            /// strings as ANSI.
            /// </summary>
            [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

            [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            private static extern bool ClosePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

            [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            private static extern bool EndDocPrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            private static extern bool StartPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            private static extern bool EndPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
            private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

            /// <summary>
            /// Copies the bytes into unmanaged memory, opens the printer and starts a level 1
            /// document and one page. It then writes the bytes and ends the page, the document and
            /// the handle in reverse order. Each End call runs only if its Start succeeded, the
            /// handle is closed in a finally block and the buffer is freed in the outer finally.
            /// The result is exactly what WritePrinter returned, and it is false if any earlier
            /// step failed.
            /// </summary>
            public static bool SendBytesToPrinter(string szPrinterName, byte[] data)
            {
                IntPtr pUnmanagedBytes = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, pUnmanagedBytes, data.Length);
                Int32 dwWritten = 0;
                bool bSuccess = false;

                try
                {
                    if (OpenPrinter(szPrinterName, out IntPtr hPrinter, IntPtr.Zero))
                    {
                        try
                        {
                            // The "RAW" data type makes the spooler pass the bytes to the printer
                            // unchanged, so control sequences arrive as sent.
                            var di = new DOCINFOA { pDocName = "PDV_RAW_CMD", pDataType = "RAW" };
                            if (StartDocPrinter(hPrinter, 1, di))
                            {
                                if (StartPagePrinter(hPrinter))
                                {
                                    bSuccess = WritePrinter(hPrinter, pUnmanagedBytes, data.Length, out dwWritten);
                                    EndPagePrinter(hPrinter);
                                }
                                EndDocPrinter(hPrinter);
                            }
                        }
                        finally { ClosePrinter(hPrinter); }
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pUnmanagedBytes);
                }
                return bSuccess;
            }

            /// <summary>
            /// Envia texto cru (com comandos ESC/POS embutidos) como um único documento RAW. O
            /// texto vira bytes na página de código 850 das impressoras térmicas, que mantém os
            /// acentos em um byte e os bytes de controle como estão.
            /// </summary>
            public static bool SendStringToPrinter(string szPrinterName, string szString)
            {
                var codePage850 = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(850)!;
                return SendBytesToPrinter(szPrinterName, codePage850.GetBytes(szString));
            }

            /// <summary>
            /// Sequential layout in the field order of the Win32 DOC_INFO_1 structure, which
            /// StartDocPrinter expects at level 1.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public class DOCINFOA
            {
                [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
                /// <summary>
                /// Left null so the spooler sends the job to the printer's port instead of to a
                /// file.
                /// </summary>
                [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile = null!;
                [MarshalAs(UnmanagedType.LPStr)] public string pDataType = "RAW";
            }
        }
    }
}
