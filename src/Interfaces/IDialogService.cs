namespace PDV_Galdelia.Interfaces
{
    /// <summary>
    /// Diálogos do sistema que as telas pedem sem depender de uma janela específica.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Caminho da imagem escolhida, ou null quando o operador cancela.
        /// </summary>
        string? SelecionarImagem();
    }
}
