using System;
using System.Windows;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Views;

namespace PDV_Galdelia
{
    /// <summary>
    /// Início do PDV: login na retaguarda, caixa (retomado ou aberto com o suprimento), cache de
    /// produtos e, por fim, a tela de venda.
    /// </summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Até a tela de venda abrir, fechar o login não pode encerrar o programa sozinho.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            try
            {
                var db = DatabaseService.Instance;
                var caixaService = new CaixaService();

                // Um caixa que ficou aberto (programa fechado sem fechamento) continua valendo.
                await caixaService.RetomarSessaoAbertaAsync();

                bool.TryParse(await db.LerConfigAsync("LembrarLogin"), out bool lembrarLogin);
                bool.TryParse(await db.LerConfigAsync("PularAberturaCaixa"), out bool pularAbertura);
                bool temCredenciais = !string.IsNullOrEmpty(await db.LerConfigAsync("RPO"))
                                      && !string.IsNullOrEmpty(await db.LerConfigAsync("UltimoUsuario"))
                                      && !string.IsNullOrEmpty(await db.LerConfigAsync("SenhaHashLocal"));

                decimal suprimento = 0;
                // O suprimento só é pedido no login: ele é pulado quando não há o que pedir (caixa
                // retomado ou abertura pulada).
                if (!(lembrarLogin && temCredenciais && (CaixaService.GetSessaoAtual() != null || pularAbertura)))
                {
                    var login = new LoginWindow();
                    if (login.ShowDialog() != true)
                    {
                        Shutdown();
                        return;
                    }
                    suprimento = login.Suprimento;
                }

                if (CaixaService.GetSessaoAtual() == null)
                {
                    await caixaService.AbrirNovoCaixa(new SessaoCaixa
                    {
                        DataAbertura = DateTime.Now,
                        ValorAbertura = pularAbertura ? 0 : suprimento,
                        NomeUsuario = await db.LerConfigAsync("UltimoUsuario") ?? string.Empty
                    });
                }

                await ProdutoCacheService.Instance.CarregarCacheDoBancoAsync();

                var main = new MainWindow();
                MainWindow = main;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                main.Show();
            }
            catch (Exception ex)
            {
                LogService.Registrar("Inicio", $"Falha ao iniciar o PDV: {ex}");
                MessageBox.Show($"Não foi possível iniciar o PDV.\n\n{ex.Message}", "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }
}
