/*
 * Runs the cash withdrawal and register closing from one entry point, using the local user id
 * stored in the settings table. A positive amount is stored first as a withdrawal. Then, if
 * closing was requested, the session's sale and withdrawal totals are read and passed to the
 * closing. Feedback goes to the user through MessageBox.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Services.Data;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace PDV_Galdelia.Services.Business
{
    public class FechamentoService
    {
        private readonly DatabaseService _dbService = DatabaseService.Instance;

        // Instanciando os services localmente
        private readonly CaixaService _caixaService = new CaixaService();
        private readonly VendaService _vendaService = new VendaService();
        private readonly SangriaService _sangriaService = new SangriaService();

        public async Task ExecutarOperacaoAsync(decimal valorSangria, string descricao, bool finalizarCaixa)
        {
            // If the id is missing, nothing is recorded, even when a withdrawal amount was given.
            // A settings timeout from LerConfigAsync propagates to the caller.
            string? idUsuario = await _dbService.LerConfigAsync("IdUsuarioLocal");

            if (string.IsNullOrEmpty(idUsuario))
            {
                MessageBox.Show("Não foi possível identificar o usuário logado.", "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 1. Processa Sangria se houver valor
            if (valorSangria > 0)
            {
                // A zero or negative amount skips this step. When both steps run, this one comes
                // first, before the closing totals are read.
                await ProcessarSangriaLocal(valorSangria, descricao, idUsuario);
            }

            // 2. Processa Encerramento Local se solicitado
            if (finalizarCaixa)
            {
                // The same text serves as the withdrawal description and the closing observation.
                // No success message is shown here for the closing.
                await ProcessarFechamentoLocal(idUsuario, descricao);
            }
            else if (valorSangria > 0)
            {
                // Mensagem apenas da Sangria se for só isso
                MessageBox.Show("Sangria registrada com sucesso!", "Operação Concluída", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async Task ProcessarSangriaLocal(decimal valorSangria, string descricao, string idUsuario)
        {
            // An empty or blank description becomes 'Retirada de caixa'. The date uses local time.
            var sangria = new Sangria
            {
                Valor = valorSangria,
                Descricao = string.IsNullOrWhiteSpace(descricao) ? "Retirada de caixa" : descricao,
                Data = DateTime.Now,
                UsuarioId = idUsuario
            };

            await _sangriaService.RegistrarSangriaLocal(sangria);
        }

        private async Task ProcessarFechamentoLocal(string idUsuario, string observacao)
        {
            // The totals are read right before the closing, after any withdrawal from this call
            // has been stored.
            decimal totalVendas = _vendaService.ObterTotalVendasSessaoAtual();
            decimal totalSangrias = _sangriaService.ObterTotalSangriasSessaoAtual();

            // Finaliza a transação do caixa
            await _caixaService.FecharCaixaAtualAsync(totalVendas, totalSangrias, observacao);
        }
    }
}
