/*
 * Shows the app's modal message and confirmation windows. Each call first drops an owner that has
 * no window handle. When the owner is MainWindow, it dims that window through ToggleBackdrop,
 * blocks in ShowDialog and then removes the dimming; other owners get no backdrop. The short
 * helpers only fix the title, the message type or the confirmation type.
 */
using PDV_Galdelia.Services.Data;
using PDV_Galdelia.Views;
using System.Windows;
using System.Windows.Interop;

namespace PDV_Galdelia.Services.UI;

public static class NotificationService
{
    /// <summary>
    /// Any owner other than MainWindow, including null, is left untouched.
    /// </summary>
    private static void GerenciarBackdrop(Window? owner, bool show)
    {

        if (owner is MainWindow main)
        {
            main.ToggleBackdrop(show);
        }
    }

    /// <summary>
    /// A window that was already closed (or never shown) has no handle and cannot own a dialog;
    /// such an owner counts as none.
    /// </summary>
    private static Window? DonoValido(Window? owner)
        => owner != null && new WindowInteropHelper(owner).Handle != IntPtr.Zero ? owner : null;

    public static void ShowAlert(string message, string title = "Aviso", TipoMensagem tipo = TipoMensagem.Informacao, Window? owner = null)
    {
        owner = DonoValido(owner);
        GerenciarBackdrop(owner, true);

        // With a null owner the dialog opens with no owner window.
        var win = new MessageBoxWindow(message, title, tipo) { Owner = owner };
        win.ShowDialog();

        GerenciarBackdrop(owner, false);
    }

    public static bool AskQuestion(string message, TipoConfirmacao tipo = TipoConfirmacao.Pergunta, Window? owner = null)
    {
        owner = DonoValido(owner);
        GerenciarBackdrop(owner, true);

        var win = new ConfirmacaoWindow(message, tipo) { Owner = owner };
        win.ShowDialog();

        GerenciarBackdrop(owner, false);

        // Read after ShowDialog returns, so it holds the user's choice from the closed window.
        return win.Confirmado;
    }


    public static void ShowInfo(string message, Window? owner = null)
        => ShowAlert(message, "Informação", TipoMensagem.Informacao, owner);

    public static void ShowSuccess(string message, Window? owner = null)
        => ShowAlert(message, "Sucesso", TipoMensagem.Sucesso, owner);

    public static void ShowWarning(string message, Window? owner = null)
        => ShowAlert(message, "Aviso", TipoMensagem.Aviso, owner);

    public static void ShowError(string message, Window? owner = null)
        => ShowAlert(message, "Erro Crítico", TipoMensagem.Erro, owner);

    public static bool AskDanger(string message, Window? owner = null)
        => AskQuestion(message, TipoConfirmacao.Perigo, owner);

    public static bool AskYesNo(string message, Window? owner = null)
        => AskQuestion(message, TipoConfirmacao.Pergunta, owner);
}
