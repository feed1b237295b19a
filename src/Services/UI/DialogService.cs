/*
 * Opens the Windows file dialog titled for choosing a logo and filtered to PNG, JPG, JPEG and BMP.
 * It returns the chosen path, or null when the dialog is cancelled or closed.
 */
using Microsoft.Win32;
using PDV_Galdelia.Interfaces;

namespace PDV_Galdelia.Services.UI
{
    /// <summary>
    /// Diálogos do Windows para as telas do PDV.
    /// </summary>
    public class DialogService : IDialogService
    {
        public string? SelecionarImagem()
        {
            var dialogo = new OpenFileDialog
            {
                Title = "Selecionar logo",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
            };
            return dialogo.ShowDialog() == true ? dialogo.FileName : null;
        }
    }
}
