/*
 * Sends one sale to the remote sales endpoint and turns every outcome into a (Sucesso,
 * AlertaMensagem) pair instead of an exception. It shows the user a notification on every failure
 * except a missing internet connection. When the server answers OK with a PDF coupon, the PDF is
 * written to a temporary file, printed if requested and deleted again. Every false result means
 * the server did not accept the sale; the messages shown tell the user it stays saved locally for
 * a later send.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PDV_Galdelia.Models;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Hardware;
using PDV_Galdelia.Services.UI;
using ItemVendaResposta = PDV_Galdelia.Models.DTOs.ItemVendaResposta;
using RespostaVendaComPdf = PDV_Galdelia.Models.DTOs.RespostaVendaComPdf;

namespace PDV_Galdelia.Services.API
{
    public static class EnviaVendaService
    {
        public static async Task<(bool Sucesso, string? AlertaMensagem)> EnviarVendaAsync(ItemVendaResposta dadosVenda, bool imprimirCupom)
        {
            // Checked before anything is serialized; with no connection it returns false without
            // showing a notification.
            if (!ConexaoService.VerificarInternet())
                return (false, "Sem conexão com a internet.");

            string jsonParaEnviar = string.Empty;

            try
            {
                // An empty RPO stops the send before any request is built; the user gets a warning
                // and the result is false.
                if (string.IsNullOrEmpty(dadosVenda.Rpo))
                {
                    NotificationService.ShowWarning("RPO não configurado. A venda foi salva localmente.");
                    return (false, "RPO não configurado.");
                }

                var opcoesJson = new JsonSerializerOptions { WriteIndented = true };
                jsonParaEnviar = JsonSerializer.Serialize(dadosVenda, opcoesJson);

                // A new client for each call, disposed together with the request and response when
                // the method leaves.
                using var client = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.pdv.example/endpoint_pdv/importa_venda.php");
                request.Headers.Add("Token", "YOUR_API_TOKEN");
                request.Content = new StringContent(jsonParaEnviar, Encoding.UTF8, "application/json");

                using var response = await client.SendAsync(request);
                var jsonDeResposta = await response.Content.ReadAsStringAsync();

                // Se a quebra for na internet (API retornar erro de HTTP)
                if (!response.IsSuccessStatusCode)
                {
                    // The user sees ReasonPhrase plus the raw body, while the returned text uses
                    // the status name instead, for example 'Erro BadRequest: {...}'.
                    var mensagemErro = $"O servidor respondeu com um erro: {response.ReasonPhrase}.";
                    NotificationService.ShowWarning($"Não foi possível sincronizar a venda agora.\nMotivo: {mensagemErro}\n\nResposta do Servidor: {jsonDeResposta}\n\nA venda foi salva localmente e será enviada depois.");

                    return (false, $"Erro {response.StatusCode}: {jsonDeResposta}");
                }

                // A body that is not JSON throws here and ends in the general catch. A literal
                // null body gives null and falls through to the unexpected-response branch.
                var respostaObj = JsonSerializer.Deserialize<RespostaVendaComPdf>(jsonDeResposta);

                // Se a API retornar status "success" mas envie de código de erro interno
                if (!string.IsNullOrEmpty(respostaObj?.Erro))
                {
                    var erroApi = respostaObj.Erro;
                    NotificationService.ShowWarning($"Não foi possível sincronizar a venda agora.\nMotivo: {erroApi}\n\nA venda foi salva localmente e será enviada depois.");
                    return (false, erroApi);
                }

                // Venda processada, tenta imprimir cupom se existir
                if (respostaObj?.Resposta == "OK" && !string.IsNullOrEmpty(respostaObj.PdfBase64))
                {
                    // Printing happens only after the server answered OK. Its failures are handled
                    // inside ProcessarImpressaoPdf, so the sale is still reported as synced.
                    if (imprimirCupom)
                    {
                        await ProcessarImpressaoPdf(respostaObj.PdfBase64);
                    }
                    return (true, null); // 🔥 Retorna sucesso
                }

                // OK with an empty or missing PdfBase64 ends here: the sale counts as synced, but
                // there is no coupon to print.
                if (respostaObj?.Resposta == "OK")
                {
                    NotificationService.ShowSuccess("Venda sincronizada com sucesso, mas o cupom não foi gerado no momento.");
                    return (true, null);
                }

                // Sem "OK" e sem erro, a venda não foi aceita: fica para o reenvio.
                NotificationService.ShowWarning($"Não foi possível sincronizar a venda agora.\nResposta do Servidor: {jsonDeResposta}\n\nA venda foi salva localmente e será enviada depois.");
                return (false, $"Resposta inesperada: {jsonDeResposta}");
            }
            catch (Exception ex)
            {
                // Any exception, including a failed HTTP call or invalid JSON, is shown as an
                // error, and the sale counts as not sent.
                NotificationService.ShowError($"Ocorreu um problema inesperado ao sincronizar.\nA venda foi salva localmente para ser enviada depois.");
                return (false, $"Exceção interna: {ex.Message}");
            }
        }

        private static async Task ProcessarImpressaoPdf(string pdfBase64)
        {
            // The Guid in the name keeps two prints from writing to the same temporary file.
            string? tempPdfPath = Path.Combine(Path.GetTempPath(), $"NFCe_{Guid.NewGuid()}.pdf");

            try
            {
                // Invalid base64 throws FormatException, which the catch below turns into an error
                // notification.
                byte[] pdfBytes = Convert.FromBase64String(pdfBase64);
                await File.WriteAllBytesAsync(tempPdfPath, pdfBytes);

                var resultadoImpressao = await ImpressaoService.ImprimirPdfAsync(tempPdfPath);

                if (!resultadoImpressao.Sucesso)
                {
                    NotificationService.ShowWarning($"Venda sincronizada, mas houve um problema na impressão.\nMotivo: {resultadoImpressao.Erro}");
                }
            }
            catch (Exception)
            {
                NotificationService.ShowError("A venda foi sincronizada, mas não foi possível imprimir o cupom. Verifique a impressora.");
            }
            finally
            {
                // The file is deleted whether printing worked or not, and any error while deleting
                // it is ignored.
                if (tempPdfPath != null && File.Exists(tempPdfPath))
                {
                    try { File.Delete(tempPdfPath); } catch { }
                }
            }
        }
    }
}
