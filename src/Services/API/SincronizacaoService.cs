/*
 * Pushes locally recorded cash-register activity to the back office, but only when an internet
 * connection and an RPO are available. Closed sessions whose closing is not yet synced are handled
 * one after another: opening, then sales, then withdrawals, then a closing signal. The session
 * still open gets the same steps except the closing. Each item is marked as synced locally only
 * after the service accepts it, so anything that fails stays pending for a later run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.DTOs;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;
using ItemVendaInformacoes = PDV_Galdelia.Models.DTOs.ItemVendaInformacoes;
using ItemVendaResposta = PDV_Galdelia.Models.DTOs.ItemVendaResposta;
using RequisicaoAbertura = PDV_Galdelia.Models.DTOs.RequisicaoAbertura;
using RequisicaoFechamento = PDV_Galdelia.Models.DTOs.RequisicaoFechamento;

namespace PDV_Galdelia.Services.API
{
    public class SincronizacaoService
    {
        private readonly DatabaseService _dbService = DatabaseService.Instance;
        private readonly CaixaService _caixaService = new();
        private readonly VendaService _vendaService = new();
        private readonly SangriaService _sangriaService = new();

        private readonly AberturaCaixaApiService _aberturaApiService = new();
        private readonly FechamentoApiService _fechamentoApiService = new();

        /// <summary>
        /// Returns without any status message when offline or when no RPO is set; atualizarStatus
        /// is called before each session's work.
        /// </summary>
        public async Task SincronizarPendenciasAsync(Action<string> atualizarStatus)
        {
            if (!ConexaoService.VerificarInternet()) return;

            string rpo = await _dbService.LerConfigAsync("RPO");
            if (string.IsNullOrEmpty(rpo)) return;

            var fechados = await _caixaService.ObterFechamentosNaoSincronizadosAsync();
            // Closed sessions are finished before the current one, and the steps within each run
            // in sequence, never in parallel.
            foreach (var sessao in fechados)
            {
                atualizarStatus($"Sincronizando Sessão {sessao.Id}...");
                await ProcessarFilaIndianaDaSessao(sessao, rpo);
            }

            var sessaoAtual = CaixaService.GetSessaoAtual();
            if (sessaoAtual != null)
            {
                atualizarStatus($"Sincronizando dados da sessão atual...");

                // Unlike with closed sessions, a failed opening here does not hold back the sales
                // and withdrawals.
                if (!sessaoAtual.AberturaSincronizada)
                {
                    await SincronizarAbertura(sessaoAtual, rpo);
                }

                await SincronizarVendasDaSessao(sessaoAtual, rpo);

                await SincronizarSangriasDaSessao(sessaoAtual.Id, rpo);
            }
        }

        private async Task ProcessarFilaIndianaDaSessao(SessaoCaixa sessao, string rpo)
        {
            // A failed opening stops this session for this run; nothing else of it is sent until a
            // later run gets the opening through.
            if (!sessao.AberturaSincronizada)
            {
                bool ok = await SincronizarAbertura(sessao, rpo);
                if (!ok) return;
            }

            // The sales and withdrawal outcomes are not checked, so the closing signal follows
            // them even when some were left pending.
            await SincronizarVendasDaSessao(sessao, rpo);

            await SincronizarSangriasDaSessao(sessao.Id, rpo);

            if (!sessao.FechamentoSincronizado)
            {
                await EnviarSinalDeFechamentoFinal(sessao, rpo);
            }
        }

        private async Task<bool> SincronizarAbertura(SessaoCaixa sessao, string rpo)
        {
            // Amounts are sent as text with two decimals and a dot, so 150 becomes 150.00.
            var req = new RequisicaoAbertura
            {
                Rpo = rpo,
                UsuarioCaixa = sessao.NomeUsuario,
                ValorAbertura = sessao.ValorAbertura.ToString("F2", CultureInfo.InvariantCulture)
            };

            var res = await _aberturaApiService.EnviarAberturaAsync(req);
            // An Erro value in the response leaves the opening unmarked and returns false.
            if (res?.Erro == null)
            {
                await _caixaService.MarcarAberturaComoSincronizadaAsync(sessao.Id);
                // A sessão aberta é a mesma instância da memória: sem isto a próxima rodada
                // enviaria a abertura de novo.
                sessao.AberturaSincronizada = true;
                return true;
            }
            return false;
        }

        private async Task<bool> SincronizarVendasDaSessao(SessaoCaixa sessao, string rpo)
        {
            var vendas = await _vendaService.GetVendasDaSessaoAsync(sessao.Id);

            // A null IdUsuarioLocal setting is sent as user 0.
            string idUsuarioLocal = await _dbService.LerConfigAsync("IdUsuarioLocal");
            string idUsuario = idUsuarioLocal ?? "0";

            // Sales are sent one at a time in the order returned, and a rejected sale does not
            // stop the rest.
            foreach (var venda in vendas)
            {
                var envio = MontarEnvio(venda, rpo, idUsuario);

                var (status, _) = await VendaApiService.EnviarVendaAsync(envio);

                // Aceita is the only outcome that marks the sale as synced; other statuses
                // leave it for retry.
                if (status == VendaApiService.Aceita)
                {
                    await _vendaService.MarcarVendaComoSincronizadaAsync(venda.IdVendaLocal);
                }
            }
            return true;
        }

        /// <summary>
        /// A venda local no formato que a retaguarda importa (importa_venda). Também é o que a tela
        /// de venda e a de vendas pendentes enviam.
        /// </summary>
        public static ItemVendaResposta MontarEnvio(VendaService.VendaPendente venda, string rpo, string idUsuario)
        {
            // ValorTotal is the sum of item subtotals before discount, and the discount is sent
            // separately: subtotals 10.00 and 5.50 with 1.00 off send 15.50 and 1.00. Lines
            // without a product id are left out of Itens but still count toward ValorTotal.
            // Financeiro is parsed from the stored payments JSON using the valor and forma_pag
            // keys, and a stored literal null becomes an empty list.
            return new ItemVendaResposta
            {
                Rpo = rpo,
                IdVenda = venda.IdVendaLocal.ToString(),
                IdUsuario = idUsuario,
                ValorTotalDesconto = venda.ValorDesconto,
                ValorTotal = venda.Itens?.Sum(i => i.SubTotal) ?? 0,
                CpfNota = venda.CpfNota,
                TipoVenda = venda.TipoVenda,
                DataVenda = venda.DataVenda.ToString("yyyy-MM-dd"),

                Itens = (venda.Itens ?? new List<ItemVenda>())
                    .Where(item => item.Produto?.Id != null)
                    .Select(item => new ItemVendaInformacoes
                    {
                        IdProduto = item.Produto.Id,
                        Quantidade = item.Quantidade,
                        ValorItem = item.ValorUnitario
                    })
                    .ToList(),

                Financeiro = JsonSerializer.Deserialize<List<ItemVendaPagamento>>(venda.PagamentosJson) ?? new()
            };
        }

        private async Task SincronizarSangriasDaSessao(int sessaoId, string rpo)
        {
            var sangrias = await _sangriaService.ObterSangriasDaSessaoAsync(sessaoId);

            // Sent in Id order so the service receives withdrawals in the order they were
            // recorded. Those already accepted are skipped, or each run would send them again.
            foreach (var sangria in sangrias.Where(s => !s.Sincronizada).OrderBy(s => s.Id))
            {
                // Sent with FinalizarCaixa set to 0, unlike the closing signal's 1; a null
                // description goes as empty text.
                bool sucesso = await EnviarSangriaUnica(sangria, rpo, "0", sangria.Descricao ?? string.Empty);

                if (sucesso)
                {
                    await _sangriaService.MarcarSangriaComoSincronizada(sangria.Id);
                }
            }
        }

        private async Task EnviarSinalDeFechamentoFinal(SessaoCaixa sessao, string rpo)
        {
            // Falls back to the session's user name when IdUsuarioLocal is null, whereas
            // withdrawals fall back to 0.
            string idUsuarioLocal = await _dbService.LerConfigAsync("IdUsuarioLocal") ?? sessao.NomeUsuario;

            // The closing reuses the withdrawal request shape, with a zero amount and
            // FinalizarCaixa set to 1.
            var reqFim = new RequisicaoFechamento
            {
                Rpo = rpo,
                UsuarioCaixa = idUsuarioLocal,
                FinalizarCaixa = "1",
                ValorSangria = "0.00",
                DescricaoSangria = "Fechamento de Caixa",
                IdSessaoLocal = sessao.Id.ToString()
            };

            var resFim = await _fechamentoApiService.EnviarFechamentoAsync(reqFim);
            // Only a closing without Erro is marked; otherwise the session's
            // FechamentoSincronizado stays unset locally.
            if (resFim?.Erro == null)
            {
                await _caixaService.MarcarFechamentoComoSincronizadoAsync(sessao.Id);
            }
        }

        private async Task<bool> EnviarSangriaUnica(Sangria sangria, string rpo, string flagFinalizar, string descricao)
        {
            try
            {
                // The withdrawal's own user id wins; an empty one falls back to IdUsuarioLocal,
                // and then to 0.
                string idUsuarioParaEnvio = string.IsNullOrEmpty(sangria.UsuarioId)
                    ? await _dbService.LerConfigAsync("IdUsuarioLocal") ?? "0"
                    : sangria.UsuarioId;

                var request = new RequisicaoFechamento
                {
                    Rpo = rpo,
                    UsuarioCaixa = idUsuarioParaEnvio,
                    FinalizarCaixa = flagFinalizar,
                    ValorSangria = sangria.Valor.ToString("F2", CultureInfo.InvariantCulture),
                    DescricaoSangria = descricao,
                    IdSessaoLocal = sangria.SessaoId.ToString()
                };

                var resposta = await _fechamentoApiService.EnviarFechamentoAsync(request);
                return resposta?.Erro == null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
