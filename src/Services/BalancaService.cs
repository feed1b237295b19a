/*
 * Reads one weight from a serial scale. LerPesoAsync opens the configured COM port and sends the
 * protocol's request byte when GetComandoRequisicao returns one. It then waits briefly, takes
 * whatever bytes have arrived and hands them to ParsePeso, which picks a parsing rule by protocol
 * name and turns the extracted text into a decimal. Every outcome comes back as a success flag,
 * weight and message rather than as an exception, and the port is opened and closed within the
 * single call.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using System.Threading.Tasks;
using System.Linq;

namespace PDV_Galdelia.Services.Hardware
{
    public static partial class BalancaService
    {
        /// <summary>
        /// Matches the first run of digits, then a dot or comma, then more digits. A bare integer
        /// such as 12 does not match, so a reading without a decimal separator fails in every
        /// branch that uses this pattern.
        /// </summary>
        [GeneratedRegex("(\\d+[\\.,]\\d+)")]
        private static partial Regex DigitsWithDecimalSeparator(); // Regex para extrair valores como 12.34 ou 12,34

        /// <summary>
        /// Returns false with weight 0 and a message for a missing port, no data, unparsable data
        /// or any exception. On success the message is empty. Nothing needs to be opened beforehand
        /// and nothing stays open afterwards.
        /// </summary>
        public static async Task<(bool Sucesso, decimal Peso, string Mensagem)> LerPesoAsync(ConfigBalanca config)
        {
            // An unset port returns early with a configuration message, before any SerialPort is
            // created.
            if (string.IsNullOrEmpty(config.PortaCOM))
            {
                return (false, 0, "A porta COM da balança não está configurada.");
            }

            SerialPort? serialPort = null;
            try
            {
                // The timeouts cover blocking reads and writes. ReadExisting below returns
                // immediately with what is buffered, so it does not wait on ReadTimeout.
                serialPort = new SerialPort(config.PortaCOM, config.BaudRate)
                {
                    ReadTimeout = config.TimeoutMs,
                    WriteTimeout = config.TimeoutMs
                };

                serialPort.Open();
                // Protocols without a request command are read passively: nothing is written, and
                // only data the scale sends on its own is collected.
                string? comandoRequisicao = GetComandoRequisicao(config.Protocolo);
                if (comandoRequisicao != null)
                {
                    // The Toledo command is the literal text "<ENQ>", which is replaced here by
                    // the ENQ control character (0x05). As a result, Toledo and Elgin both send
                    // the same single byte.
                    var bytes = System.Text.Encoding.ASCII.GetBytes(comandoRequisicao.Replace("<ENQ>", "\x05"));
                    serialPort.Write(bytes, 0, bytes.Length);
                }

                // This is a fixed wait for the reply: 100 ms for Toledo and 50 ms for any other
                // protocol. A reply that is slower, or split across the deadline, reaches
                // ParsePeso empty or partial.
                await Task.Delay(config.Protocolo == "Toledo (P05)" ? 100 : 50);
                string rawData = serialPort.ReadExisting();
                // The port is closed before parsing, so it is released whatever the parse result.
                serialPort.Close();

                if (string.IsNullOrWhiteSpace(rawData))
                {
                    return (false, 0, "Não foram recebidos dados da balança na porta " + config.PortaCOM + ".");
                }

                var (parseSuccess, pesoLido) = ParsePeso(rawData, config.Protocolo);

                if (parseSuccess)
                {
                    return (true, pesoLido, string.Empty);
                }
                else
                {
                    return (false, 0, "Não foi possível extrair um valor de peso válido dos dados recebidos.");
                }
            }
            catch (Exception ex)
            {
                // The port is closed only if Open had succeeded before the failure.
                if (serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                return (false, 0, $"Falha ao comunicar com a balança: {ex.Message}");
            }
        }

        private static string? GetComandoRequisicao(string protocolo)
        {
            // Any unlisted protocol name gets null, which makes LerPesoAsync skip the write.
            return protocolo switch
            {
                "Toledo (P05)" => "<ENQ>",
                "Elgin (DP30)" => "\x05",
                _ => null,
            };
        }

        /// <summary>
        /// Succeeds only when text was extracted and it parses to a weight above zero. A parsed 0
        /// gives false with 0, and a negative value gives false with that value. LerPesoAsync then
        /// reports 0.
        /// </summary>
        private static (bool Sucesso, decimal Peso) ParsePeso(string data, string protocolo)
        {
            data = data.Trim();
            string pesoStr = string.Empty;

            try
            {
                switch (protocolo)
                {
                    case "Toledo (P05)":
                    case "Padrão 1 (STX/ETX)":
                        data = Regex.Replace(data, @"[\u0002\u0003]", string.Empty); // Remove STX/ETX
                        var match = DigitsWithDecimalSeparator().Match(data);
                        if (match.Success) pesoStr = match.Value;
                        break;

                    case "Filizola (ID-e / E-line)":
                        // Takes the six characters after the first and puts a comma after the
                        // third. For "S001234" the slice is "001234", giving "001,234", which is
                        // 1.234. If the slice holds anything but digits, the parse below fails and
                        // the reading is rejected.
                        if (data.Length >= 7)
                        {
                            // Exemplo: ST,GS,+0001.23
                            string rawFiliz = data.Substring(1, 6); // Ignora status e pega dígitos
                            pesoStr = rawFiliz.Substring(0, 3) + "," + rawFiliz.Substring(3);
                        }
                        break;

                    case "Urano (Pop-Z)":
                        // Ex: PESO: 001.200 KG
                        data = data.Replace("\"", "");
                        var matchUrano = DigitsWithDecimalSeparator().Match(data);
                        if (matchUrano.Success) pesoStr = matchUrano.Value;
                        break;

                    case "Elgin (DP30)":
                    case "Padrão 2 (Peso Fixo 6 dígitos)":
                    case "Micheletti":
                    case "Ramuzza":
                        // All digits in the reply are joined, and the last six are read as three
                        // integer and three decimal places. "P 001200 kg" gives "001200", then
                        // "001,200", which is 1.2. Status digits before the weight are dropped
                        // only because the weight is taken from the end.
                        if (data.Length >= 6)
                        {
                            // Assumimos padrão de peso com 6 dígitos (3 inteiros, 3 decimais)
                            // Ex: 001200 para representar 001,200
                            // Extrair apenas os números da string recebida.
                            string numbersOnly = new string(data.Where(char.IsDigit).ToArray());

                            if (numbersOnly.Length >= 6)
                            {
                                string rawWeight = numbersOnly.Substring(numbersOnly.Length - 6); // Pega os últimos 6 dígitos
                                pesoStr = rawWeight.Substring(0, 3) + "," + rawWeight.Substring(3);
                            }
                        }
                        break;

                    case "Magellan / Datalogic":
                        data = Regex.Replace(data, @"[\u0001\u0004]", string.Empty);
                        // After stripping SOH and EOT, the first six characters are read as two
                        // integer and four decimal places. "012345" becomes "01,2345", which is
                        // 1.2345.
                        if (data.Length >= 6)
                        {
                            string raw = data.Substring(0, 6); // Primeiros 6 dígitos
                            pesoStr = raw.Substring(0, 2) + "," + raw.Substring(2);
                        }
                        break;

                    case "Padrão 3 (Regex)":
                    default:
                        // Unknown protocol names fall through to the same first-decimal-number
                        // match as "Padrão 3 (Regex)".
                        var generalMatch = DigitsWithDecimalSeparator().Match(data);
                        if (generalMatch.Success)
                        {
                            pesoStr = generalMatch.Value;
                        }
                        break;
                }

                // Commas become dots and the text is parsed with the invariant culture. So
                // "001,200" and "1.200" both give 1.2 whatever the machine's locale.
                if (!string.IsNullOrEmpty(pesoStr) && decimal.TryParse(pesoStr.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal peso))
                {
                    return (peso > 0, peso);
                }
            }
            catch (Exception)
            {
                // Ignora erros de parsing e retorna falha.
                return (false, 0);
            }

            return (false, 0);
        }

    }
}
