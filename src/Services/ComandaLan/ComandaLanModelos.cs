namespace PDV_Galdelia.Services.ComandaLan
{
    /// <summary>
    /// Um cardápio na lista da tela, ativo ou não. Nome é o nome puro, sem marcação de situação.
    /// </summary>
    public class CardapioExibicao
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public bool Ativo { get; set; }
    }

    /// <summary>
    /// Uma sessão do cardápio na lista da tela. Titulo e Detalhe são textos prontos; QtdItens conta
    /// só os itens cujo produto ainda está no catálogo (os que a grade mostra).
    /// </summary>
    public class SessaoExibicao
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Detalhe { get; set; } = string.Empty;
        public string? Icone { get; set; }
        /// <summary>null = setor padrão da casa, 0 = não imprime, &gt;0 = um setor.</summary>
        public int? SetorId { get; set; }
        public bool Ativo { get; set; }
        public int QtdItens { get; set; }
    }

    /// <summary>
    /// Um produto do catálogo, dentro de uma sessão ou fora do cardápio. Descrição e preço vêm
    /// sempre da tabela Produtos.
    /// </summary>
    public class ProdutoCardapioLinha
    {
        public string ProdutoId { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public decimal Preco { get; set; }
        public bool Disponivel { get; set; } = true;
        public bool Favorito { get; set; }
    }

    /// <summary>
    /// Uma mesa no cadastro, ativa ou desativada, com quantas comandas encerradas tem no histórico.
    /// </summary>
    public class MesaExibicao
    {
        public int Id { get; set; }
        public string Numero { get; set; } = string.Empty;
        public string? NomeOpcional { get; set; }
        public bool Ativa { get; set; }
        /// <summary>Comandas faturadas ou descartadas da mesa; com alguma, ela é desativada em vez de apagada.</summary>
        public int ComandasFaturadas { get; set; }
    }

    // ------------------------------------------------------------------
    // O que os tablets recebem
    // ------------------------------------------------------------------

    /// <summary>
    /// Árvore do cardápio para os tablets: só cardápios e sessões ativos, na ordem da tela, e só
    /// itens cujo produto está no catálogo.
    /// </summary>
    public class ComandaLanCardapioResponse
    {
        public List<ComandaLanCardapio>? Cardapios { get; set; }
    }

    public class ComandaLanCardapio
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public bool Ativo { get; set; }
        public List<ComandaLanSessao> Sessoes { get; set; } = new();
    }

    public class ComandaLanSessao
    {
        public int Id { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string? Icone { get; set; }
        public bool Ativo { get; set; }
        public List<ComandaLanItem> Itens { get; set; } = new();
    }

    /// <summary>
    /// Um produto lançável. Indisponível continua na árvore, marcado, e o garçom não lança.
    /// </summary>
    public class ComandaLanItem
    {
        public string ProdutoId { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public decimal Preco { get; set; }
        public bool Disponivel { get; set; }
        public bool Favorito { get; set; }
        /// <summary>
        /// Setor que imprime o pedido: o do item, se tiver, senão o da sessão. null = setor padrão
        /// da casa, 0 = não imprime.
        /// </summary>
        public int? SetorId { get; set; }
    }

    /// <summary>
    /// Grade de mesas dos tablets: só as mesas ativas, na ordem do número.
    /// </summary>
    public class ComandaLanMesasResponse
    {
        public List<ComandaLanMesa> Mesas { get; set; } = new();
    }

    public class ComandaLanMesa
    {
        public int Id { get; set; }
        public string Numero { get; set; } = string.Empty;
        public string? NomeOpcional { get; set; }
        public bool Ativa { get; set; }
    }
}
