using System;
using System.Diagnostics;
using System.Linq;
using System.Drawing.Printing;
using System.IO;
using System.Windows;

namespace PDV_Galdelia.Services.Hardware
{
    /// <summary>
    /// Gerencia a instalação, verificação e configuração de drivers e impressoras
    /// para suportar o Plug-and-Play em qualquer máquina clone.
    /// </summary>
    public static class PrinterDriverService
    {
        // --- CONFIGURAÇÃO DO DRIVER EMBUTIDO ---
        private const string NOME_EXATO_DRIVER = "Nome do Driver da Sua Impressora";
        /// <summary>
        /// Fixed install paths and port; installation fails on machines where the INF file is not
        /// at this path.
        /// </summary>
        private const string CAMINHO_INF = @"C:\SeuPDV\Drivers\thermal_printer.inf";
        private const string NOME_DA_PORTA = "USB001";

        public static bool PrinterExists(string printerName)
        {
            return PrinterSettings.InstalledPrinters.Cast<string>()
                .Any(p => p.Equals(printerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Tenta instalar o driver embutido e configurar a impressora
        /// usando a ferramenta nativa do Windows (printui.dll).
        /// </summary>
        /// <param name="printerName">Nome que será dado à impressora.</param>
        /// <returns>True se a instalação e configuração for bem-sucedida.</returns>
        public static bool InstalarEConfigurarImpressora(string printerName)
        {
            // Blocks the caller and shows message boxes, so it has to be called from the UI
            // thread.
            if (!File.Exists(CAMINHO_INF))
            {
                MessageBox.Show(
                    $"Erro: Arquivo de driver (.INF) não encontrado em: {CAMINHO_INF}. A instalação automática não é possível.",
                    "Instalação de Driver Falhou",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            try
            {
                // 1. Instalar o Driver (usando o arquivo .INF)
                // Comando principal: /ia (instala driver) /m (modelo do driver) /f (arquivo INF)
                string comandoInstalarDriver = $"/ia /m \"{NOME_EXATO_DRIVER}\" /f \"{CAMINHO_INF}\"";
                // Process.Start does not wait for printui: the driver install is awaited until the
                // process exits, and a fixed sleep gives the printer time to appear.
                using (var instalacaoDriver = Process.Start("rundll32.exe", $"printui.dll,PrintUIEntry {comandoInstalarDriver}"))
                {
                    // Espera o Windows terminar a instalação do driver
                    instalacaoDriver?.WaitForExit();
                }

                // 2. Criar a Impressora Lógica (usando o driver que acabamos de instalar)
                // Comando: /if (instala impressora) /b (nome da impressora) /r (porta) /m (driver)
                string nomeSeguro = (printerName ?? string.Empty).Replace("\"", string.Empty);
                // Double quotes are removed from the name so it cannot break out of the quoted /b
                // argument.
                string comandoCriarImpressora = $"/if /b \"{nomeSeguro}\" /r \"{NOME_DA_PORTA}\" /m \"{NOME_EXATO_DRIVER}\"";
                Process.Start("rundll32.exe", $"printui.dll,PrintUIEntry {comandoCriarImpressora}")?.Dispose();

                // Pausa para a impressora aparecer no sistema
                System.Threading.Thread.Sleep(5000);

                // 3. Checagem de Sucesso
                if (PrinterExists(printerName))
                {
                    MessageBox.Show($"A impressora '{printerName}' foi instalada e configurada com sucesso. Agora você pode tentar imprimir.", "Instalação Concluída", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
                else
                {
                    // Thrown so the catch below shows it as an error message and returns false.
                    throw new Exception("A instalação do driver/impressora não foi concluída. Verifique a conexão USB.");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro crítico ao tentar instalar a impressora: {ex.Message}", "Erro de Configuração", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
