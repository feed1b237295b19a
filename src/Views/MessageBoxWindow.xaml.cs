/*
 * A modal notice with a single OK button. The constructor fills in the title and message, picks an
 * icon glyph and a brush resource key from TipoMensagem, and paints both the icon and the frame
 * border with that brush. After loading it animates in and focuses OK. OK or Esc closes it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Services.UI;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Aviso modal com um único botão OK. O ícone e a cor seguem o tipo da mensagem.
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        public MessageBoxWindow(string mensagem, string titulo, TipoMensagem tipo)
        {
            InitializeComponent();

            Title = titulo;
            TxtTitulo.Text = titulo;
            TxtMensagem.Text = mensagem;

            (string icone, string chaveCor) = tipo switch
            {
                TipoMensagem.Sucesso => ("✔", "PdvSucessoBrush"),
                TipoMensagem.Erro => ("✖", "PdvPerigoBrush"),
                TipoMensagem.Aviso => ("⚠", "PdvAvisoBrush"),
                _ => ("ℹ", "PdvAcentoBrush")
            };
            // FindResource throws when the key is not found in reachable resources, so all four
            // brush keys must exist. Any TipoMensagem outside the three named cases gets the info
            // glyph and the accent brush.
            var cor = (Brush)FindResource(chaveCor);
            TxtIcone.Text = icone;
            TxtIcone.Foreground = cor;
            Moldura.BorderBrush = cor;

            // Focus is set on Loaded, once the window is shown, so that Enter goes to OK straight
            // away.
            Loaded += (_, _) =>
            {
                WindowAnimationHelper.AnimateEntrance(this);
                BtnOk.Focus();
            };
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling Esc in the preview event closes the window wherever the focus is. Marking
            // it handled stops the key from going on to other controls.
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
