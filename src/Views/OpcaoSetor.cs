namespace PDV_Galdelia.Views
{
    /// <summary>
    /// Uma escolha de setor de impressão nas listas da tela. Id null = o padrão (setor da casa, ou
    /// herda da sessão), 0 = não imprime, &gt;0 = um setor.
    /// </summary>
    public class OpcaoSetor
    {
        public int? Id { get; set; }
        public string Texto { get; set; } = string.Empty;

        /// <summary>
        /// A ComboBox do setor não tem DisplayMemberPath: mostra o que sair daqui.
        /// </summary>
        public override string ToString() => Texto;
    }
}
