using System;

namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Contrato comum dos painéis de cadastro da comanda. A janela que os hospeda só conhece
    /// isto — quem sabe o que cada painel faz é o próprio painel.
    /// </summary>
    public interface IPainelComanda
    {
        /// <summary>
        /// ESC nesta janela: cancela a edição em curso. Devolve false quando não há nada
        /// a cancelar aqui dentro — a janela então segue com o ESC.
        /// </summary>
        bool ConsumirEsc();

        /// <summary>
        /// O conteúdo deste painel mudou depois de uma gravação bem-sucedida.
        /// </summary>
        event Action? Alterou;
    }
}
