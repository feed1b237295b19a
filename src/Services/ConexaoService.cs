using System.Net.NetworkInformation;

namespace PDV_Galdelia.Services.Business
{
    /// <summary>
    /// GetIsNetworkAvailable reports only that some non-loopback interface is up. It does not prove
    /// the remote service is reachable.
    /// </summary>
    public static class ConexaoService
    {
        /// <summary>
        /// Verifica rapidamente se existe alguma interface de rede com internet disponível.
        /// Baseado na camada de OS (NetworkInterface) para evitar overhead de ping ICMP.
        /// </summary>
        /// <returns>True se houver conexão de rede ativa.</returns>
        public static bool VerificarInternet()
        {
            // No .NET 8 (Windows), usar NetworkInterface é extremamente mais rápido 
            // e no-blocking comparado a um Ping tradicional, pois consulta o kernel do SO.
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
