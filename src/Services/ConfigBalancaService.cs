/*
 * Saves and loads the scale settings as four string config entries through DatabaseService.
 * Numbers are written with ToString and read back with int.TryParse.
 */
using System.Threading.Tasks;
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.Hardware
{
    public class ConfigBalancaService
    {
        private readonly DatabaseService _dbService = DatabaseService.Instance;

        public async Task SalvarConfiguracaoAsync(ConfigBalanca config)
        {
            // The keys must match those read in LerConfiguracaoAsync. Entries are saved one at a
            // time, so a failure midway leaves the earlier ones already written.
            await _dbService.SalvarConfigAsync("BalancaPorta", config.PortaCOM);
            await _dbService.SalvarConfigAsync("BalancaBaudRate", config.BaudRate.ToString());
            await _dbService.SalvarConfigAsync("BalancaProtocolo", config.Protocolo);
            await _dbService.SalvarConfigAsync("BalancaTimeout", config.TimeoutMs.ToString());
        }

        public async Task<ConfigBalanca> LerConfiguracaoAsync()
        {
            var config = new ConfigBalanca();

            // A missing port falls back to COM1 and a missing protocol to Toledo (P05). A missing
            // or non-numeric baud rate or timeout keeps whatever ConfigBalanca was created with.
            config.PortaCOM = await _dbService.LerConfigAsync("BalancaPorta") ?? "COM1";
            config.Protocolo = await _dbService.LerConfigAsync("BalancaProtocolo") ?? "Toledo (P05)";

            if (int.TryParse(await _dbService.LerConfigAsync("BalancaBaudRate"), out int baud))
                config.BaudRate = baud;

            if (int.TryParse(await _dbService.LerConfigAsync("BalancaTimeout"), out int timeout))
                config.TimeoutMs = timeout;

            return config;
        }
    }
}
