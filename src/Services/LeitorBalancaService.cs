/*
 * Reads one weight from a serial scale. LerPesoAsync opens the port with the settings in
 * ConfigBalanca and sends a request chosen by protocol name; some protocols send nothing and wait
 * for the scale. It then polls for a reply until the timeout and hands the raw text to
 * ParseRespostaBalanca. The parser picks an extraction method by the same protocol string, each
 * pulling digits out of the reply and turning them into a decimal, most of them dividing by 1000.
 * TestarConexaoAvancadaAsync reuses the same path with a short timeout.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PDV_Galdelia.Services.Hardware;

public partial class LeitorBalancaService
{
    /// <summary>
    /// Matches the first number in the reply, with at most one dot or comma: in "PESO 1,250kg" it
    /// captures "1,250".
    /// </summary>
    [GeneratedRegex(@"(\d+[\.,]?\d*)")]
    private static partial Regex SimplesApenasNumerosRegex();

    /// <summary>
    /// Two digits, a dot and three digits, as in "01.250", which is parsed as 1.250 with no
    /// divisor.
    /// </summary>
    [GeneratedRegex(@"(\d{2}\.\d{3})")]
    private static partial Regex FilizolaRegex();

    /// <summary>
    /// A W followed by six digits: "W001250" captures 1250, which is later divided by 1000 to give
    /// 1.25.
    /// </summary>
    [GeneratedRegex(@"W(\d{6})")]
    private static partial Regex ElginRegex();

    /// <summary>
    /// An equals sign and five digits: "=01250" captures 1250, which becomes 1.25.
    /// </summary>
    [GeneratedRegex(@"=(\d{5})")]
    private static partial Regex MichelettiRegex();

    /// <summary>
    /// The lazy match captures only the text between the first STX and the next ETX.
    /// </summary>
    [GeneratedRegex(@"\x02(.*?)\x03")]
    private static partial Regex StxEtxRegex();

    /// <summary>
    /// Opens the port for one reading and closes it in the finally block, even on timeout or parse
    /// error. The port name, baud rate, parity, data and stop bits, protocol and timeout come from
    /// config.
    /// </summary>
    public async Task<decimal> LerPesoAsync(ConfigBalanca config)
    {
        SerialPort? serialPort = null;
        try
        {
            serialPort = new SerialPort(
                config.PortaCOM,
                config.BaudRate,
                config.Paridade,
                config.DataBits,
                config.StopBits)
            {
                ReadTimeout = config.TimeoutMs,
                WriteTimeout = config.TimeoutMs,
                Handshake = Handshake.None,
                DtrEnable = true,
                RtsEnable = true
            };

            serialPort.Open();
            // Both buffers are cleared right after opening so bytes left from earlier traffic are
            // not read as this reply.
            serialPort.DiscardOutBuffer();
            serialPort.DiscardInBuffer();

            byte[]? comandoReq = GetComandoRequisicao(config.Protocolo);
            // Protocols that map to null send nothing and rely on the scale transmitting by
            // itself.
            if (comandoReq != null)
                serialPort.Write(comandoReq, 0, comandoReq.Length);

            string resposta = string.Empty;
            var stopwatch = Stopwatch.StartNew();

            // Polls every 20 ms until the first bytes arrive or TimeoutMs elapses; a 500 ms
            // timeout allows about 25 checks.
            while (stopwatch.ElapsedMilliseconds < config.TimeoutMs)
            {
                if (serialPort.BytesToRead > 0)
                {
                    // Waits 200 ms after the first bytes so the rest of the frame can arrive, then
                    // reads once. Bytes arriving after that read are not used.
                    await Task.Delay(200);
                    resposta = serialPort.ReadExisting();
                    break;
                }
                await Task.Delay(20);
            }

            stopwatch.Stop();

            // A reply that is empty or only whitespace within the time limit counts as a timeout.
            if (string.IsNullOrWhiteSpace(resposta))
                throw new TimeoutException("A balança não respondeu a tempo. Verifique a velocidade (Baud Rate) e o protocolo.");

            return ParseRespostaBalanca(resposta, config.Protocolo);
        }
        finally
        {
            if (serialPort?.IsOpen == true)
                serialPort.Close();
            serialPort?.Dispose();
        }
    }

    /// <summary>
    /// Uma tentativa da varredura de auto-detecção: lê o peso com a paridade e os bits de dados
    /// dados, e um timeout curto (500 ms) para a varredura andar rápido. Lança exceção na falha,
    /// como LerPesoAsync.
    /// </summary>
    public Task<decimal> TestarConexaoAvancadaAsync(string porta, int baudRate, Parity paridade, int dataBits, string protocolo)
    {
        return LerPesoAsync(new ConfigBalanca
        {
            PortaCOM = porta,
            BaudRate = baudRate,
            Paridade = paridade,
            DataBits = dataBits,
            Protocolo = protocolo,
            TimeoutMs = 500
        });
    }

    /// <summary>
    /// Protocol names must match these strings exactly. Any other name, including "Padrão 1
    /// (STX/ETX)", sends no request.
    /// </summary>
    private static byte[]? GetComandoRequisicao(string protocolo) => protocolo switch
    {
        "Toledo (P05)" => [0x05],
        "Elgin (DP30)" => [0x05],
        "Filizola (ID-e / E-line)" => [0x05],
        "Urano (Pop-Z)" => null,
        "Micheletti" => null,
        "Simples (Apenas Números)" => null,
        "Padrão 2 (Peso Fixo 6 dígitos)" => [0x05],
        _ => null
    };

    private static decimal ParseRespostaBalanca(string resposta, string protocolo)
    {
        try
        {
            // Uses the same exact strings as GetComandoRequisicao. An unknown name throws
            // NotSupportedException, which the filter below lets through unchanged.
            return protocolo switch
            {
                "Toledo (P05)" => ExtrairApenasNumeros(resposta, 1000m),
                "Urano (Pop-Z)" => ExtrairApenasNumeros(resposta, 1000m),
                "Filizola (ID-e / E-line)" => ExtrairPesoComRegex(resposta, FilizolaRegex()),
                "Elgin (DP30)" => ExtrairPesoComRegex(resposta, ElginRegex(), 1000m),
                "Micheletti" => ExtrairPesoComRegex(resposta, MichelettiRegex(), 1000m),
                "Padrão 1 (STX/ETX)" => ParseStxEtx(resposta),
                "Simples (Apenas Números)" => ExtrairPesoSimples(resposta),
                "Padrão 2 (Peso Fixo 6 dígitos)" => ExtrairApenasNumeros(resposta, 1000m),
                _ => throw new NotSupportedException($"O protocolo '{protocolo}' não é suportado.")
            };
        }
        catch (Exception ex) when (ex is not NotSupportedException)
        {
            // Every other failure is rethrown as a FormatException that includes the reply, with
            // control characters removed so it can be shown as text.
            string respostaLimpa = Regex.Replace(resposta, @"\p{C}+", string.Empty).Trim();
            throw new FormatException($"Não foi possível extrair o peso para o protocolo '{protocolo}'. Resposta recebida: '{respostaLimpa}'", ex);
        }
    }


    private static decimal ExtrairApenasNumeros(string input, decimal divisor)
    {
        if (string.IsNullOrWhiteSpace(input))
            throw new FormatException("A resposta da balança estava vazia.");

        // Keeps every digit in the reply and drops everything else, joining separate numbers
        // together. "P 01.250 kg" becomes "01250", then 1250 / 1000 = 1.25. A reply with no digits
        // leaves an empty string, which fails to parse.
        string numerosApenas = new string(input.Where(char.IsDigit).ToArray());

        if (decimal.TryParse(numerosApenas, out decimal peso))
            return peso / divisor;

        throw new FormatException("Nenhum número válido foi encontrado na resposta após a filtragem.");
    }


    private static decimal ExtrairPesoSimples(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            throw new FormatException("A resposta da balança estava vazia.");

        var match = SimplesApenasNumerosRegex().Match(input);

        if (match.Success)
        {
            string valorStr = match.Groups[1].Value.Replace(',', '.');
            if (decimal.TryParse(valorStr, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valor))
            {
                // A value with no separator is taken as thousandths, so "1250" gives 1.25. "1,250"
                // becomes "1.250" and is returned as 1.250.
                return !valorStr.Contains('.') ? (valor / 1000) : valor;
            }
        }
        throw new FormatException("Nenhum padrão de peso numérico foi encontrado na resposta.");
    }
    private static decimal ExtrairPesoComRegex(string input, Regex pattern, decimal divisor = 1)
    {
        var match = pattern.Match(input);
        if (match.Success)
            return decimal.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / divisor;

        throw new FormatException($"Padrão Regex '{pattern}' não encontrado na resposta.");
    }

    private static decimal ParseStxEtx(string r)
    {
        var match = StxEtxRegex().Match(r);
        // The captured text is trimmed and parsed with the invariant culture, then divided by
        // 1000: STX " 1250 " ETX gives 1.25.
        if (match.Success && decimal.TryParse(match.Groups[1].Value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal peso))
            return peso / 1000;

        throw new FormatException("Padrão STX/ETX não encontrado ou conteúdo inválido.");
    }
}
