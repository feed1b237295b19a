/*
 * A product lookup dialog used during a sale, bound to a ConsultaProdutosViewModel built from the
 * sale's items, the initial search term and the operation. The view model raises
 * FecharRequisitado, which closes the window with DialogResult true, so the caller then reads
 * ProdutoSelecionado. On load the window sizes itself to its owner and reads the
 * "MostrarControleEstoqueTurno" setting once per process into a static cache, which decides which
 * stock columns are shown. It then reloads the list, mirrors the current sort onto the radio
 * buttons and focuses the filter box, while window-level key handlers move the grid selection. The
 * sync button refuses to refresh products while unsynced sales exist and can hand one back to
 * MainWindow to be redone.
 */
using PDV_Galdelia.Models;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Models.ViewModels;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;
using ConsultaProdutosViewModel = PDV_Galdelia.Models.ViewModels.ConsultaProdutosViewModel;

namespace PDV_Galdelia.Views
{
    public partial class ConsultaProdutosWindow : Window
    {
        private readonly ConsultaProdutosViewModel _viewModel;
        private readonly VendaService _vendaService;
        private readonly string _usuarioId;
        /// <summary>
        /// Shared by every instance of the window: null means the setting has not been read yet,
        /// and Loaded fills it on first use. LimparCacheConfiguracoes resets it to null so the next
        /// window that opens reads the setting from the database again.
        /// </summary>
        private static bool? _mostrarControleTurnoCache;
        public static void LimparCacheConfiguracoes()
        {
            _mostrarControleTurnoCache = null;
        }
        /// <summary>
        /// Forwarded from the view model so the caller can read the chosen product after ShowDialog
        /// returns true.
        /// </summary>
        public Produto? ProdutoSelecionado => _viewModel.ProdutoSelecionado;

        public ConsultaProdutosWindow(
            ProdutoService produtoService,
            VendaService vendaService,
            List<ItemVenda> itensDaVenda,
            string termoDeBuscaInicial,
            TipoOperacao operacao,
            string usuarioId)
        {
            InitializeComponent();

            // Kept invisible until the end of Loaded, so the window is never shown at its default
            // size and position before it is resized to its owner.
            this.Opacity = 0;

            _vendaService = vendaService;
            _usuarioId = usuarioId;

            // INICIALIZAÇÃO DO VIEWMODEL
            _viewModel = new ConsultaProdutosViewModel(produtoService, itensDaVenda, termoDeBuscaInicial, operacao);
            this.DataContext = _viewModel;

            // FecharJanela closes with DialogResult true; this is the only close path that signals
            // a confirmed selection.
            _viewModel.FecharRequisitado += FecharJanela;
            this.Loaded += ConsultaProdutosWindow_Loaded;
            // Reloads the master list every time the window becomes active again, for example when
            // a child dialog such as the sync or pending-sales window closes.
            this.Activated += (s, e) => _viewModel.RecarregarListaMestra();
        }
        /// <summary>
        /// The backdrop is shown first and hidden in the finally block, so every path, including
        /// the early returns, removes it.
        /// </summary>
        private async void BtnSincronizar_Click(object sender, RoutedEventArgs e)
        {
            // 1. Bloqueio Visual
            ToggleBackdrop(true);

            try
            {
                // 2. Verifica Pendências
                var pendentes = await _vendaService.GetVendasPendentesAsync();

                // A null or empty result both count as "no pending sales", and only then is the
                // product sync offered.
                if (pendentes != null && pendentes.Count > 0)
                {
                    System.Media.SystemSounds.Exclamation.Play();

                    var resp = MessageBox.Show(
                        $"ATENÇÃO: Existem {pendentes.Count} vendas não sincronizadas!\n\n" +
                        "Atualizar produtos agora pode causar erros de estoque.\n" +
                        "Deseja resolver as pendências agora?",
                        "Sincronização Bloqueada",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    // Answering No ends the handler without syncing; the finally block only
                    // removes the backdrop.
                    if (resp == MessageBoxResult.Yes)
                    {
                        // --- LÓGICA DE REFAZER VENDA ---
                        var db = DatabaseService.Instance;
                        // The pending-sales window gets the "IdUsuarioLocal" setting, falling back
                        // to "0", not the _usuarioId passed to this window.
                        string idUsuario = await db.LerConfigAsync("IdUsuarioLocal") ?? "0";

                        var winPend = new VendasPendentesWindow(idUsuario, _vendaService);
                        winPend.Owner = this;
                        winPend.ShowDialog();

                        // Se o usuário pediu para refazer uma venda, envia para a tela principal
                        if (winPend.SolicitouRefazer && winPend.VendaParaRefazer != null)
                        {
                            // If the owner is not a MainWindow the sale is not reloaded, but this
                            // window still closes.
                            var mainWin = this.Owner as MainWindow;
                            if (mainWin != null)
                            {
                                await mainWin.RecarregarVendaParaEdicaoAsync(winPend.VendaParaRefazer);
                            }
                            // DialogResult false keeps the caller from treating this close as a
                            // product selection.
                            this.DialogResult = false;
                            this.Close();
                            return;
                        }
                        else
                        {
                            // Não resolveu, força atualização da lista visual da consulta
                            _viewModel.RecarregarListaMestra();
                            return;
                        }
                    }
                }
                else
                {
                    // 3. Inicia a Sincronização (somente se não havia pendências)
                    var syncWindow = new SincronizacaoWindow(new ProdutoService())
                    {
                        Owner = this
                    };

                    // Only an explicit true result reloads the grid; false or null leaves the
                    // current list untouched.
                    bool? resultado = syncWindow.ShowDialog();

                    // 4. Pós-Sincronização: Atualiza a Grid
                    if (resultado == true)
                    {
                        NotificationService.ShowSuccess("Produtos sincronizados com sucesso!", this);
                        _viewModel.RecarregarListaMestra(); // Fundamental!
                        FiltroTextBox.Focus();
                    }
                }
            }
            finally
            {
                ToggleBackdrop(false);
            }
        }
        private async void ConsultaProdutosWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Example: an owner 1200×800 at Left 100, Top 50 gives Width 1020, Height 680, Left
            // 100 + (1200 − 1020) / 2 = 190 and Top 50 + (800 − 680) / 2 = 110. Without an owner
            // the XAML size and position are kept.
            if (this.Owner != null)
            {
              
                // 1. Largura Absoluta (85%)
                this.Width = this.Owner.ActualWidth * 0.85;

                // 2. Altura Absoluta (85%)
                this.Height = this.Owner.ActualHeight * 0.85;

                // 3. Posição (Centralizado)
                this.Left = this.Owner.Left + (this.Owner.ActualWidth - this.Width) / 2;
                this.Top = this.Owner.Top + (this.Owner.ActualHeight - this.Height) / 2;
            }


            // --- LÓGICA HÍBRIDA ---
            if (!_mostrarControleTurnoCache.HasValue)
            {
                // Only "1" or "true" in any letter case turns the mode on; a missing value or
                // anything else caches false.
                string strConfig = await DatabaseService.Instance.LerConfigAsync("MostrarControleEstoqueTurno");
                _mostrarControleTurnoCache = (strConfig == "1" || strConfig?.ToLower() == "true");
            }
            if (_mostrarControleTurnoCache.Value)
                {
                    // --- MODO TURNO ---
                    // Simples: OCULTA (Evita poluição visual e confusão de contexto)
                    ColEstoqueSimples.Visibility = Visibility.Collapsed;

                    // Turno: MOSTRA
                    ColEstoqueOriginal.Visibility = Visibility.Visible;
                    ColNoCaixa.Visibility = Visibility.Visible;
                    ColEstoqueAtual.Visibility = Visibility.Visible; // Mostra "Atual(Base)"
                }
                else
                {
                    // --- MODO SIMPLES ---
                    // Simples: MOSTRA
                    ColEstoqueSimples.Visibility = Visibility.Visible;

                    // Turno: OCULTA
                    ColEstoqueOriginal.Visibility = Visibility.Collapsed;
                    ColNoCaixa.Visibility = Visibility.Collapsed;
                    ColEstoqueAtual.Visibility = Visibility.Collapsed; // Oculta Atual(Base)
                }

                // Recarrega a lista com a configuração correta em mãos
                _viewModel.RecarregarListaMestra();

            
            // --- SINCRONIZAÇÃO DE ESTADO (UI) ---
            // Aqui forçamos a seleção do RadioButton correspondente ao que está salvo no ViewModel.
            switch (_viewModel.ColunaOrdenacaoAtual)
            {
                // Setting IsChecked can raise that button's Checked handler, which calls
                // OrdenarPor again with the same column. A column not listed here leaves the radio
                // buttons as the XAML sets them.
                case "Descricao":
                    RbNome.IsChecked = true;
                    break;
                case "CodigoBarras":
                    RbCodigo.IsChecked = true;
                    break;
                case "Preco":
                    RbPreco.IsChecked = true;
                    break;
                case "IndiceNoCarrinho":
                    RbBipados.IsChecked = true;
                    break;
            }

            // LÓGICA DE SELEÇÃO AUTOMÁTICA
            if (ProdutosDataGrid.Items.Count > 0)
            {
                // The first row is preselected so Enter confirms immediately without touching the
                // grid.
                ProdutosDataGrid.SelectedIndex = 0; // Seleciona o primeiro item
                ProdutosDataGrid.ScrollIntoView(ProdutosDataGrid.Items[0]); // Garante visualização
            }

            // The layout is forced before the window becomes visible, so the first frame shown
            // already has its final size.
            this.UpdateLayout();
            this.Opacity = 1;

            FiltroTextBox.Focus();
            // The caret is put at the end so typing continues the initial search term instead of
            // replacing it.
            FiltroTextBox.CaretIndex = FiltroTextBox.Text.Length;
        }
        public void ToggleBackdrop(bool show)
        {
            // A null check, so callers can invoke the method even when ModalBackdrop has not been
            // created.
            if (ModalBackdrop != null)
            {
                ModalBackdrop.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Handled at window level through the Preview event, so the keys reach this code before
        /// the focused filter TextBox consumes them.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // ENTER: Confirma a seleção
            if (e.Key == Key.Enter)
            {
                // Só tenta selecionar se tiver algo marcado
                if (ProdutosDataGrid.SelectedItem != null)
                {
                    // Enter with nothing selected is left unhandled and reaches the focused
                    // control.
                    _viewModel.SelecionarProduto();
                    e.Handled = true;
                }
            }
            // ESC: Cancela
            else if (e.Key == Key.Escape)
            {
                // Esc closes with DialogResult false, the same as the close button.
                FecharButton_Click(null, null);
                e.Handled = true;
            }

            // SETA BAIXO: Desce na lista
            else if (e.Key == Key.Down)
            {
                e.Handled = true; // Impede o cursor do texto de ir pra direita

                if (ProdutosDataGrid.Items.Count > 0)
                {
                    // With no selection SelectedIndex is −1, so Down selects row 0; on the last
                    // row the index equals Count and nothing changes.
                    int index = ProdutosDataGrid.SelectedIndex + 1;
                    // Verifica se não é o último item
                    if (index < ProdutosDataGrid.Items.Count)
                    {
                        ProdutosDataGrid.SelectedIndex = index;
                        ProdutosDataGrid.ScrollIntoView(ProdutosDataGrid.SelectedItem);
                    }
                }
            }
            // SETA CIMA: Sobe na lista
            else if (e.Key == Key.Up)
            {
                e.Handled = true; // Impede o cursor do texto de ir pra esquerda

                if (ProdutosDataGrid.Items.Count > 0)
                {
                    // On row 0 the index becomes −1 and nothing changes; with no selection it
                    // becomes −2 and is ignored too.
                    int index = ProdutosDataGrid.SelectedIndex - 1;
                    // Verifica se não é o primeiro item (0)
                    if (index >= 0)
                    {
                        ProdutosDataGrid.SelectedIndex = index;
                        ProdutosDataGrid.ScrollIntoView(ProdutosDataGrid.SelectedItem);
                    }
                }
            }
        }

      

        private void ProdutosDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel.ProdutoSelecionado != null)
            {
                _viewModel.SelecionarProduto();
            }
        }

        private void FecharJanela()
        {
            this.DialogResult = true;
            this.Close();
        }
        private void BtnUltimosBipados_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                // This sorts by the same key and direction as OrdenarPorMovimentacao_Checked, then
                // clears all radio buttons. Clearing them raises no sort, because only Checked
                // handlers are wired.
                _viewModel.OrdenarPor("IndiceNoCarrinho", ListSortDirection.Descending);

                // Desmarca as opções de ordenação
                foreach (var child in OrdemStackPanel.Children)
                {
                    if (child is RadioButton rb)
                    {
                        rb.IsChecked = false;
                    }
                }
            }
        }

        private void FecharButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        private void OrdenarPorMovimentacao_Checked(object sender, RoutedEventArgs e)
        {
            // The null check matters because a button marked checked in XAML can raise Checked
            // during InitializeComponent, before the constructor assigns _viewModel.
            if (_viewModel != null)
            {
                _viewModel.OrdenarPor("IndiceNoCarrinho", ListSortDirection.Descending);
            }
        }

        private void OrdenarPorNome_Checked(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.OrdenarPor("Descricao", ListSortDirection.Ascending);
            }
        }

        private void OrdenarPorCodigo_Checked(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.OrdenarPor("CodigoBarras", ListSortDirection.Ascending);
            }
        }

        private void OrdenarPorPreco_Checked(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.OrdenarPor("Preco", ListSortDirection.Ascending);
            }
        }
    }
}
