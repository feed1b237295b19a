/*
 * Lets the operator register restaurant tables one at a time or as a numbered range, rename them,
 * and delete, deactivate or reactivate them, showing every outcome in a single message strip. The
 * host calls Iniciar and then CarregarAsync. AtualizarListaAsync reloads the list and records its
 * size, and AplicarEstado derives the whole layout from three fields: that size, _editandoId and
 * _loteAberto. Every successful write raises Alterou and then reloads the list. Enter is routed
 * through PreviewKeyDown, and Esc reaches the panel through ConsumirEsc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PDV_Galdelia.Services.ComandaLan;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Cadastro das mesas do restaurante: criar uma ou várias de uma vez, renomear, e excluir ou
    /// desativar. Reusa o <see cref="ComandaLanMesaCadastroService"/>, que é o único dono da regra
    /// ("excluir ou desativar", conforme haja histórico). Qualquer falha aparece como mensagem na tela.
    /// </summary>
    public partial class MesasPainel : UserControl, IPainelComanda
    {
        /// <summary>Limite de mesas criadas de uma vez.</summary>
        private const int MaxLote = 200;

        /// <summary>
        /// Set once by Iniciar; every data call dereferences it with "!", so Iniciar must run
        /// before CarregarAsync or any button click.
        /// </summary>
        private ComandaLanMesaCadastroService? _cadastro;
        /// <summary>
        /// Id of the table being renamed; while set, BtnSalvar updates instead of creating and
        /// ConsumirEsc cancels instead of passing Esc on.
        /// </summary>
        private int? _editandoId;
        /// <summary>
        /// Count from the last successful load; AplicarEstado treats zero as the empty-screen
        /// layout, and a failed load leaves the previous count in place.
        /// </summary>
        private int _totalMesas;
        /// <summary>
        /// Whether the user expanded the batch area; it only changes the layout when the list is
        /// not empty, because an empty list always shows the batch.
        /// </summary>
        private bool _loteAberto;

        /// <summary>
        /// "As mesas mudaram." Disparado após uma gravação bem-sucedida.
        /// </summary>
        public event Action? Alterou;

        public MesasPainel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call once: each call subscribes Painel_PreviewKeyDown again, so a second call would make
        /// one Enter run the save twice.
        /// </summary>
        public void Iniciar(ComandaLanMesaCadastroService cadastro)
        {
            _cadastro = cadastro ?? throw new ArgumentNullException(nameof(cadastro));

            // PreviewKeyDown, não KeyDown: pega o Enter antes de o botão padrão da janela tomar o clique.
            PreviewKeyDown += Painel_PreviewKeyDown;
        }

        /// <summary>
        /// Public entry for the host's first fill; it is the same reload used after every write.
        /// </summary>
        public Task CarregarAsync()
        {
            return AtualizarListaAsync();
        }

        private async Task AtualizarListaAsync()
        {
            List<MesaExibicao> mesas;
            // A failed read clears the grid and returns before AplicarEstado, so the layout and
            // _totalMesas stay as they were before the call.
            try
            {
                mesas = await _cadastro!.ListarParaTelaAsync();
            }
            catch (Exception ex)
            {
                MesasGrid.ItemsSource = null;
                MostrarResultado("Não foi possível ler as mesas: " + ex.Message, Tom.Erro);
                return;
            }

            _totalMesas = mesas.Count;
            MesasGrid.ItemsSource = mesas;

            // For example, 12 loaded rows with 2 inactive give "10 mesa(s) ativa(s) de 12
            // cadastrada(s)."
            int ativas = mesas.Count(m => m.Ativa);
            TxtRodape.Text = $"{ativas} mesa(s) ativa(s) de {mesas.Count} cadastrada(s). "
                + "Mesa com comanda aberta ou conta fechada não pode ser excluída. Mesa com venda no histórico é DESATIVADA: "
                + "sai da grade do tablet e as vendas antigas continuam no extrato.";

            AplicarEstado();
        }

        /// <summary>
        /// Três jeitos de a área de cima estar nesta tela, e o botão principal troca junto:
        ///
        ///   • sem mesa nenhuma → intro + "Criar mesas" já aberto como botão principal;
        ///   • editando (vale mesmo com lista vazia) → "Renomear a mesa", sem lote;
        ///   • lista com mesas → o lote aparece só depois do "criar várias de uma vez".
        /// </summary>
        private void AplicarEstado()
        {
            // Editing on an empty list hides the intro, grid and batch, so only the rename row
            // with a primary Salvar remains.
            bool vazio = _totalMesas == 0;
            bool editando = _editandoId.HasValue;

            PnlIntroVazio.Visibility = vazio && !editando ? Visibility.Visible : Visibility.Collapsed;
            MesasGrid.Visibility = vazio ? Visibility.Collapsed : Visibility.Visible;
            TxtRodape.Visibility = vazio ? Visibility.Collapsed : Visibility.Visible;

            // The batch shows when nothing is being edited and the list is either empty or the
            // user opened it.
            bool mostrarLote = !editando && (vazio || _loteAberto);
            PnlLote.Visibility = mostrarLote ? Visibility.Visible : Visibility.Collapsed;
            SepLote.Visibility = mostrarLote ? Visibility.Visible : Visibility.Collapsed;

            BtnAlternarLote.Visibility = !editando && !vazio ? Visibility.Visible : Visibility.Collapsed;
            BtnAlternarLote.Content = _loteAberto ? "Recolher ▴" : "Criar várias de uma vez ▾";

            // Com o lote como principal (sem mesa nenhuma), o botão da linha única vira o contorno.
            BtnLote.Style = (Style)FindResource(vazio ? "PdvBotaoPrimario" : "PdvBotaoContorno");
            // Net result: Salvar is outlined only when the list is empty and nothing is being
            // edited; in every other case it ends primary.
            BtnSalvar.Style = (Style)FindResource(vazio && !editando ? "PdvBotaoContorno" : "PdvBotaoPrimario");
            if (!editando && !vazio)
            {
                BtnSalvar.Style = (Style)FindResource("PdvBotaoPrimario");
            }

            LblUma.Text = editando ? "RENOMEAR A MESA" : "ADICIONAR UMA MESA";
        }

        // ---------------------------
        // CRIAR UMA / VÁRIAS
        // ---------------------------

        private void BtnAlternarLote_Click(object sender, RoutedEventArgs e)
        {
            // Focus goes to the "de" field on opening, so the user can type the range at once.
            _loteAberto = !_loteAberto;
            AplicarEstado();
            if (_loteAberto)
            {
                TxtDe.Focus();
                TxtDe.SelectAll();
            }
        }

        private async void BtnLote_Click(object sender, RoutedEventArgs e)
        {
            // Both fields are trimmed and must parse as integers; blank or non-numeric text stops
            // here.
            if (!int.TryParse(TxtDe.Text.Trim(), out int de) || !int.TryParse(TxtAte.Text.Trim(), out int ate))
            {
                MostrarResultado("Digite dois números, por exemplo: de 1 até 20.", Tom.Erro);
                return;
            }

            // Ranges such as 5 to 3 are rejected, while 7 to 7 creates exactly one table.
            if (de < 1 || ate < de)
            {
                MostrarResultado("O primeiro número precisa ser 1 ou mais, e o segundo não pode ser menor que o primeiro.", Tom.Erro);
                return;
            }

            // The count is inclusive: 1 to 200 gives 200 and passes, 1 to 201 gives 201 and is
            // rejected. With de at least 1, ate - de + 1 cannot exceed int.MaxValue.
            if ((ate - de) + 1 > MaxLote)
            {
                MostrarResultado($"No máximo {MaxLote} mesas de uma vez. Para mais, crie em duas levas (ex.: 1 a 200 e depois 201 a 300).", Tom.Erro);
                return;
            }

            // Disabled for the whole run, so the Enter handler's IsEnabled check and further
            // clicks cannot start a second batch; the finally block re-enables it.
            BtnLote.IsEnabled = false;
            try
            {
                // The list is re-read here, so the range is checked against current data rather
                // than against what the grid shows.
                List<MesaExibicao> existentes = await _cadastro!.ListarParaTelaAsync();
                // Keys match by exact text, so a stored "01" does not match the generated "1". A
                // repeated Numero makes ToDictionary throw, which lands in the catch below.
                Dictionary<string, MesaExibicao> porNumero = existentes.ToDictionary(m => m.Numero, StringComparer.Ordinal);

                int criadas = 0;
                int jaExistiam = 0;
                List<string> desativadas = new List<string>();

                // Trace for 1 to 5 with "2" active and "4" inactive: tables 1, 3 and 5 are
                // created, jaExistiam is 1 and desativadas is ["4"].
                for (int n = de; n <= ate; n++)
                {
                    string numero = n.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    if (porNumero.TryGetValue(numero, out MesaExibicao? atual))
                    {
                        if (atual.Ativa)
                        {
                            jaExistiam++;
                        }
                        else
                        {
                            desativadas.Add(numero);
                        }
                        continue;
                    }

                    // Creations run one at a time, and the first failure stops the loop; tables
                    // created before it are kept.
                    ComandaLanResultado<MesaExibicao> criacao = await _cadastro.CriarAsync(numero, null);
                    if (!criacao.Sucesso)
                    {
                        MostrarResultado($"Parei na mesa {numero}: {criacao.Erro ?? "não foi possível criar."} "
                            + (criadas > 0 ? $"As {criadas} mesas anteriores foram criadas." : "Nenhuma mesa foi criada."), Tom.Erro);
                        // Alterou fires only if something was created before the failure, and the
                        // list is reloaded either way.
                        if (criadas > 0)
                        {
                            Alterou?.Invoke();
                        }
                        await AtualizarListaAsync();
                        return;
                    }

                    criadas++;
                }

                // With the trace above, the message reads "Criadas 3 mesas (da faixa 1 a 5). 1 já
                // existia e foi mantida. A mesa 4 está desativada: use Reativar na lista."
                // followed by the tablet notice.
                List<string> partes = new List<string>
                {
                    criadas == 0 ? "Nenhuma mesa nova foi criada."
                    : criadas == 1 ? $"Criada 1 mesa (da faixa {de} a {ate})."
                    : $"Criadas {criadas} mesas (da faixa {de} a {ate})."
                };

                if (jaExistiam > 0)
                {
                    partes.Add(jaExistiam == 1 ? "1 já existia e foi mantida." : $"{jaExistiam} já existiam e foram mantidas.");
                }

                if (desativadas.Count > 0)
                {
                    partes.Add($"A{(desativadas.Count > 1 ? "s mesas" : " mesa")} {string.Join(", ", desativadas)} "
                        + $"{(desativadas.Count > 1 ? "estão desativadas" : "está desativada")}: use Reativar na lista.");
                }

                if (criadas > 0)
                {
                    partes.Add("Os tablets recebem em alguns segundos.");
                }

                // A range that already existed entirely creates nothing and is shown with the
                // neutral Info tone.
                MostrarResultado(string.Join(" ", partes), criadas > 0 ? Tom.Ok : Tom.Info);

                if (criadas > 0)
                {
                    // The batch area collapses only after something was created; otherwise it
                    // stays open so the range can be corrected.
                    _loteAberto = false;
                    Alterou?.Invoke();
                }
                await AtualizarListaAsync();
            }
            catch (Exception ex)
            {
                // An exception, including one in the middle of the loop, is logged with its full
                // text, and the list is not reloaded here.
                LogService.Registrar("ComandaLAN/Mesas", $"Falha ao criar mesas em lote: {ex}");
                MostrarResultado("Não foi possível criar as mesas: " + ex.Message, Tom.Erro);
            }
            finally
            {
                BtnLote.IsEnabled = true;
            }
        }

        // ---------------------------
        // SALVAR / RENOMEAR
        // ---------------------------

        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Raw field text is passed unchanged; only the rename success message trims the
            // number.
            string numero = TxtNumero.Text;
            string? apelido = TxtApelido.Text;

            BtnSalvar.IsEnabled = false;
            try
            {
                if (_editandoId.HasValue)
                {
                    ComandaLanResultado<bool> resultado = await _cadastro!.AtualizarAsync(_editandoId.Value, numero, apelido);
                    if (!resultado.Sucesso)
                    {
                        MostrarResultado(resultado.Erro ?? "Não foi possível renomear a mesa.", Tom.Erro);
                        // On failure, edit mode and the typed values stay as they are, so the user
                        // can correct them; the finally block re-enables the button.
                        return;
                    }

                    MostrarResultado($"Mesa {numero.Trim()} atualizada. Os tablets recebem o novo nome em alguns segundos.", Tom.Ok);
                }
                else
                {
                    ComandaLanResultado<MesaExibicao> resultado = await _cadastro!.CriarAsync(numero, apelido);
                    if (!resultado.Sucesso)
                    {
                        MostrarResultado(resultado.Erro ?? "Não foi possível criar a mesa.", Tom.Erro);
                        return;
                    }

                    MostrarResultado($"Mesa {resultado.Valor!.Numero} criada. Ela aparece na grade dos tablets em alguns segundos.", Tom.Ok);
                }

                // Leaving edit mode first makes the reload's AplicarEstado draw the create layout.
                SairDoModoEdicao();
                Alterou?.Invoke();
                await AtualizarListaAsync();
                TxtNumero.Focus();
            }
            finally
            {
                BtnSalvar.IsEnabled = true;
            }
        }

        // ---------------------------
        // AÇÕES DA GRADE
        // ---------------------------

        private void BtnRenomear_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the grid row; anything that is not a
            // MesaExibicao is ignored.
            if (ObterLinha(sender) is not MesaExibicao mesa)
            {
                return;
            }

            // Pre-fills the fields, and AplicarEstado then hides the batch and the intro while the
            // rename is in progress.
            _editandoId = mesa.Id;
            TxtNumero.Text = mesa.Numero;
            TxtApelido.Text = mesa.NomeOpcional;
            BtnSalvar.Content = "Salvar mesa";
            BtnCancelarEdicao.Visibility = Visibility.Visible;
            AplicarEstado();

            MostrarResultado($"Renomeando a mesa {mesa.Numero}. Trocar o número é seguro para o histórico: "
                + "as vendas apontam para a mesa, não para o número.", Tom.Info);
            TxtNumero.Focus();
            TxtNumero.SelectAll();
        }

        private void BtnCancelarEdicao_Click(object sender, RoutedEventArgs e)
        {
            SairDoModoEdicao();
            MostrarResultado("Edição cancelada.", Tom.Info);
        }

        /// <summary>
        /// Undoes everything BtnRenomear_Click set, so cancel, Esc and a successful save all return
        /// to the same create layout.
        /// </summary>
        private void SairDoModoEdicao()
        {
            _editandoId = null;
            TxtNumero.Text = string.Empty;
            TxtApelido.Text = string.Empty;
            BtnSalvar.Content = "Adicionar mesa";
            BtnCancelarEdicao.Visibility = Visibility.Collapsed;
            AplicarEstado();
        }

        private async void BtnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (ObterLinha(sender) is not MesaExibicao mesa)
            {
                return;
            }

            // Mesa desativada não tem o que decidir: reativa na hora.
            if (!mesa.Ativa)
            {
                ComandaLanResultado<bool> reativada = await _cadastro!.ReativarAsync(mesa.Id);
                MostrarResultado(reativada.Sucesso
                    ? $"Mesa {mesa.Numero} reativada — ela volta para a grade dos tablets."
                    : reativada.Erro ?? "Não foi possível reativar a mesa.", reativada.Sucesso ? Tom.Ok : Tom.Erro);
                if (reativada.Sucesso)
                {
                    Alterou?.Invoke();
                }
                await AtualizarListaAsync();
                return;
            }

            // Uses the count from the loaded row to pick the dialog text; for example, 3 billed
            // comandas produce the deactivate wording.
            bool temHistorico = mesa.ComandasFaturadas > 0;
            string corpo = temHistorico
                ? "A mesa " + mesa.Numero + " tem " + mesa.ComandasFaturadas + " comanda(s) no histórico, então ela será DESATIVADA, não apagada:\n\n"
                  + "• sai da grade dos tablets e não aceita comanda nova;\n"
                  + "• as vendas já faturadas continuam inteiras, e o número da mesa continua aparecendo no extrato delas.\n\n"
                  + "Você pode reativá-la depois, nesta mesma tela."
                : "A mesa " + mesa.Numero + " nunca teve comanda nenhuma, então ela será APAGADA do cadastro.\n\n"
                  + "Nada de histórico se perde — não há histórico. Ela sai da grade dos tablets em alguns segundos.";

            ConfirmacaoWindow dialog = new ConfirmacaoWindow(corpo, TipoConfirmacao.Perigo,
                temHistorico ? "Desativar mesa" : "Apagar mesa", "Manter",
                "Excluir a mesa " + mesa.Numero)
            {
                Owner = Window.GetWindow(this)
            };
            // Blocks until the dialog closes; anything other than a confirmation keeps the table.
            dialog.ShowDialog();
            if (!dialog.Confirmado)
            {
                MostrarResultado("A mesa " + mesa.Numero + " foi mantida.", Tom.Info);
                return;
            }

            // The service makes the final choice: Valor true means the table was deleted, false
            // means it was deactivated, and the message follows Valor rather than temHistorico.
            ComandaLanResultado<bool> resultado = await _cadastro!.ExcluirOuDesativarAsync(mesa.Id);
            if (!resultado.Sucesso)
            {
                MostrarResultado(resultado.Erro ?? "Não foi possível excluir a mesa.", Tom.Erro);
                // The list is reloaded after a failure too, so the grid matches the current data.
                await AtualizarListaAsync();
                return;
            }

            MostrarResultado(resultado.Valor
                ? "Mesa " + mesa.Numero + " apagada do cadastro. Ela sai da grade dos tablets em alguns segundos."
                : "Mesa " + mesa.Numero + " DESATIVADA (tem venda no histórico). Ela sai da grade dos tablets, e as vendas antigas continuam no extrato.",
                Tom.Ok);
            Alterou?.Invoke();
            await AtualizarListaAsync();
        }

        /// <summary>
        /// Returns the row object bound to the clicked element, or null when the sender is not a
        /// FrameworkElement.
        /// </summary>
        private static object? ObterLinha(object sender)
        {
            return (sender as FrameworkElement)?.DataContext;
        }

        // ---------------------------
        // MENSAGEM
        // ---------------------------

        private enum Tom
        {
            Info,
            Ok,
            Erro
        }

        /// <summary>
        /// Ok maps to the success brush, Erro to the danger brush and Info to the accent brush;
        /// once shown, the strip stays visible, since no code here collapses it.
        /// </summary>
        private void MostrarResultado(string mensagem, Tom tom)
        {
            TxtResultado.Text = mensagem;
            BrdMsg.BorderBrush = (Brush)FindResource(tom == Tom.Ok ? "PdvSucessoBrush" : tom == Tom.Erro ? "PdvPerigoBrush" : "PdvAcentoBrush");
            BrdMsg.Visibility = Visibility.Visible;
        }

        // ---------------------------
        // ESC / ENTER
        // ---------------------------

        public bool ConsumirEsc()
        {
            // Only edit mode consumes Esc; otherwise false tells the host to carry on with it.
            if (!_editandoId.HasValue)
            {
                return false;
            }

            SairDoModoEdicao();
            MostrarResultado("Edição cancelada.", Tom.Info);
            return true;
        }

        private void Painel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Enter in the number or name field acts as Salvar, and it is marked handled even
            // while the button is disabled, so the window's default button never gets it.
            if (TxtNumero.IsKeyboardFocusWithin || TxtApelido.IsKeyboardFocusWithin)
            {
                if (BtnSalvar.IsEnabled)
                {
                    // The async handler disables the button before its first await, so a second
                    // Enter is stopped by the IsEnabled check.
                    BtnSalvar_Click(BtnSalvar, new RoutedEventArgs());
                }
                e.Handled = true;
                return;
            }

            // Enter in the range fields runs the batch; Enter anywhere else is left unhandled and
            // continues normally.
            if (TxtDe.IsKeyboardFocusWithin || TxtAte.IsKeyboardFocusWithin)
            {
                if (BtnLote.IsEnabled)
                {
                    BtnLote_Click(BtnLote, new RoutedEventArgs());
                }
                e.Handled = true;
            }
        }
    }
}
