namespace PDV_Galdelia.Models.Entities
{
    using System.IO.Ports;

    /// <summary>
    /// Serial settings for the scale; the defaults apply until other values are assigned.
    /// </summary>
    public class ConfigBalanca
    {
        // Porta serial da balança
        public string PortaCOM { get; set; } = "COM1";

        // Parâmetros de comunicação
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Parity Paridade { get; set; } = Parity.None;

        // Configurações de protocolo e timeout
        public string Protocolo { get; set; } = "Toledo (P05)";
        /// <summary>
        /// Read timeout in milliseconds.
        /// </summary>
        public int TimeoutMs { get; set; } = 1000;
    }
}
