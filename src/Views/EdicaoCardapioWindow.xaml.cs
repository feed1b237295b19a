/*
 * Edits the name of a menu or a section. For a section it also edits the icon and the print
 * sector. The constructor only stores the initial values, and Loaded copies them into the
 * controls. Save awaits the caller's callback: a null result closes the window with DialogResult
 * true. Any other result is shown as an error and the window stays open for another try.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Nomear e configurar um Cardápio ou uma Sessão.
    ///
    /// Para uma sessão, também mostra o Ícone e o Setor de impressão.
    ///
    /// Uso: passar título, nome, comSessao, ícone, setor, as opções de setor e o callback
    /// aoSalvar no construtor, depois ShowDialog.
    /// aoSalvar recebe (nome, icone, setorId) e devolve null para salvar ou a mensagem de erro.
    /// </summary>
    public partial class EdicaoCardapioWindow : Window
    {
        /// <summary>
        /// Takes (nome, icone, setorId) and returns null on success or the error text to show.
        /// </summary>
        private readonly Func<string?, string?, int?, Task<string?>> _aoSalvar;
        private readonly List<OpcaoSetor> _opcoes;
        private readonly string _nomeInicial;
        private readonly string? _iconeInicial;
        private readonly int? _setorInicial;
        private readonly bool _comSessao;

        public EdicaoCardapioWindow(
            string titulo, string nome, bool comSessao, string? icone, int? setorId,
            List<OpcaoSetor> opcoesSetor,
            Func<string?, string?, int?, Task<string?>> aoSalvar)
        {
            InitializeComponent();

            _aoSalvar = aoSalvar ?? throw new ArgumentNullException(nameof(aoSalvar));
            // A null list becomes empty, so the sector combo has no items and the saved setorId is
            // null.
            _opcoes = opcoesSetor ?? new List<OpcaoSetor>();
            _nomeInicial = nome;
            _iconeInicial = icone;
            _setorInicial = setorId;
            _comSessao = comSessao;

            TxtTitulo.Text = titulo;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TxtNome.Text = _nomeInicial;

            if (_comSessao)
            {
                PnlSessao.Visibility = Visibility.Visible;
                TxtIcone.Text = _iconeInicial;
                CmbSetor.ItemsSource = _opcoes;
                // Selects the option whose Id matches the initial sector. With no match it selects
                // the first option, and with an empty list nothing is selected.
                CmbSetor.SelectedItem = _opcoes.FirstOrDefault(o => o.Id == _setorInicial)
                                        ?? _opcoes.FirstOrDefault();
            }

            TxtNome.Focus();
            TxtNome.SelectAll();
        }

        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Desabilita para impedir cliques duplos enquanto o callback salva.
            BtnSalvar.IsEnabled = false;
            try
            {
                // Outside a section, or with nothing selected, the sector goes to the callback as
                // null.
                var setorId = _comSessao ? (CmbSetor.SelectedItem as OpcaoSetor)?.Id : null;
                // Outside a section the icon is sent as an empty string, not as the initial value.
                var erro = await _aoSalvar(TxtNome.Text, _comSessao ? TxtIcone.Text : string.Empty, setorId);
                if (erro == null)
                {
                    DialogResult = true;
                    return;
                }

                TxtErro.Text = erro;
                TxtErro.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs after an error result too, so the user can fix the name and save again.
                BtnSalvar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Setting DialogResult to false closes the dialog, and ShowDialog returns false.
        /// </summary>
        private void BtnCancelar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
                return;
            }

            // Enter salva.
            if (e.Key == Key.Enter)
            {
                // Enter pressed while a save is in progress finds the button disabled, so the
                // callback is not started a second time.
                if (BtnSalvar.IsEnabled)
                    BtnSalvar_Click(BtnSalvar, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
