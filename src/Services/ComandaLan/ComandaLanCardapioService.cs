using Dapper;
using Microsoft.Data.Sqlite;
using PDV_Galdelia.Services.Data;

namespace PDV_Galdelia.Services.ComandaLan
{
    /// <summary>
    /// Cardápios, sessões e itens que os tablets da ComandaLAN recebem. Um produto fica em uma
    /// sessão só, de qualquer cardápio, por isso os itens são endereçados pelo id do produto.
    /// Item cujo produto saiu da tabela Produtos é órfão: some das listas e do tablet, e volta na
    /// mesma sessão se o produto voltar ao catálogo.
    /// </summary>
    public class ComandaLanCardapioService
    {
        private readonly DatabaseService _dbService = DatabaseService.Instance;

        /// <summary>
        /// Itens cujo produto ainda está no catálogo, os únicos que as telas e o tablet mostram.
        /// </summary>
        private const string ItensNoCatalogo = "CardapioItens i JOIN Produtos p ON p.IdApi = i.ProdutoId";

        // =========================================================
        // LEITURAS
        // =========================================================

        /// <summary>
        /// Todos os cardápios, inclusive os desativados, na ordem da lista.
        /// </summary>
        public Task<List<CardapioExibicao>> ListarCardapiosAsync() =>
            ExecutarAsync("ListarCardapiosAsync", async (conn, tx) => (await conn.QueryAsync<CardapioExibicao>(
                "SELECT Id, Nome, Ativo FROM Cardapios ORDER BY Posicao, Id", transaction: tx)).ToList());

        /// <summary>
        /// Produtos do catálogo que não estão em sessão nenhuma, de nenhum cardápio.
        /// </summary>
        public Task<List<ProdutoCardapioLinha>> ListarSemSessaoAsync() =>
            ExecutarAsync("ListarSemSessaoAsync", async (conn, tx) => (await conn.QueryAsync<ProdutoCardapioLinha>(
                @"SELECT p.IdApi AS ProdutoId, p.Descricao, p.Preco FROM Produtos p
                  WHERE NOT EXISTS (SELECT 1 FROM CardapioItens i WHERE i.ProdutoId = p.IdApi)
                  ORDER BY p.Descricao, p.IdApi", transaction: tx)).ToList());

        /// <summary>
        /// As sessões de um cardápio, inclusive as desativadas (para poderem ser reativadas), na
        /// ordem da lista, com o título e o detalhe já montados.
        /// </summary>
        public Task<List<SessaoExibicao>> ListarSessoesAsync(int cardapioId) =>
            ExecutarAsync("ListarSessoesAsync", async (conn, tx) =>
            {
                var sessoes = (await conn.QueryAsync<SessaoExibicao>(
                    $@"SELECT s.Id, s.Nome, s.Icone, s.SetorId, s.Ativo,
                          (SELECT COUNT(*) FROM {ItensNoCatalogo} WHERE i.SessaoId = s.Id) AS QtdItens
                       FROM CardapioSessoes s WHERE s.CardapioId = @CardapioId ORDER BY s.Posicao, s.Id",
                    new { CardapioId = cardapioId }, tx)).ToList();
                var setores = (await conn.QueryAsync<Setor>("SELECT Id, Nome FROM Setores", transaction: tx))
                    .ToDictionary(s => s.Id, s => s.Nome);

                foreach (var s in sessoes)
                {
                    s.Titulo = (string.IsNullOrEmpty(s.Icone) ? s.Nome : s.Icone + " " + s.Nome)
                               + (s.Ativo ? string.Empty : " (desativada)");
                    var partes = new List<string>
                    {
                        s.QtdItens switch { 0 => "vazia", 1 => "1 produto", _ => $"{s.QtdItens} produtos" },
                        s.SetorId switch
                        {
                            null => "setor padrão da casa",
                            0 => "não imprime",
                            int id => setores.TryGetValue(id, out var nome) ? "setor " + nome : $"setor {id} (não cadastrado)"
                        }
                    };
                    if (!s.Ativo)
                        partes.Add("desativada");
                    s.Detalhe = string.Join(" · ", partes);
                }
                return sessoes;
            });

        /// <summary>
        /// Os itens de uma sessão na ordem de exibição, sem os órfãos.
        /// </summary>
        public Task<List<ProdutoCardapioLinha>> ListarItensDaSessaoAsync(int sessaoId) =>
            ExecutarAsync("ListarItensDaSessaoAsync", async (conn, tx) => (await conn.QueryAsync<ProdutoCardapioLinha>(
                $@"SELECT i.ProdutoId, p.Descricao, p.Preco, i.Disponivel, i.Favorito FROM {ItensNoCatalogo}
                   WHERE i.SessaoId = @SessaoId ORDER BY i.Posicao, i.ProdutoId",
                new { SessaoId = sessaoId }, tx)).ToList());

        /// <summary>
        /// Itens, de todos os cardápios, cujo produto saiu do catálogo.
        /// </summary>
        public Task<int> ContarOrfaosAsync() =>
            ExecutarAsync("ContarOrfaosAsync", (conn, tx) => conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM CardapioItens WHERE ProdutoId NOT IN (SELECT IdApi FROM Produtos)", transaction: tx));

        /// <summary>
        /// A árvore que os tablets recebem: cardápios e sessões ativos, na ordem da tela, com os
        /// itens que estão no catálogo. Indisponível continua na árvore, marcado.
        /// </summary>
        public Task<ComandaLanCardapioResponse> ObterCardapioAsync() =>
            ExecutarAsync("ObterCardapioAsync", async (conn, tx) =>
            {
                var cardapios = (await conn.QueryAsync<ComandaLanCardapio>(
                    "SELECT Id, Nome, Ativo FROM Cardapios WHERE Ativo = 1 ORDER BY Posicao, Id", transaction: tx)).ToList();
                foreach (var cardapio in cardapios)
                {
                    cardapio.Sessoes = (await conn.QueryAsync<ComandaLanSessao>(
                        "SELECT Id, Nome, Icone, Ativo FROM CardapioSessoes WHERE CardapioId = @Id AND Ativo = 1 ORDER BY Posicao, Id",
                        new { cardapio.Id }, tx)).ToList();
                    foreach (var sessao in cardapio.Sessoes)
                    {
                        // O setor do item vale sobre o da sessão; null segue para o padrão da casa.
                        sessao.Itens = (await conn.QueryAsync<ComandaLanItem>(
                            $@"SELECT i.ProdutoId, p.Descricao, p.Preco, i.Disponivel, i.Favorito,
                                  COALESCE(i.SetorIdOverride, s.SetorId) AS SetorId
                               FROM {ItensNoCatalogo} JOIN CardapioSessoes s ON s.Id = i.SessaoId
                               WHERE i.SessaoId = @Id ORDER BY i.Posicao, i.ProdutoId",
                            new { sessao.Id }, tx)).ToList();
                    }
                }
                return new ComandaLanCardapioResponse { Cardapios = cardapios };
            });

        // =========================================================
        // CARDÁPIOS
        // =========================================================

        /// <summary>
        /// Cria um cardápio ativo no fim da lista e devolve o id dele.
        /// </summary>
        public async Task<ComandaLanResultado<int>> CriarCardapioAsync(string? nome)
        {
            var limpo = nome?.Trim();
            if (string.IsNullOrEmpty(limpo))
                return ComandaLanResultado<int>.Falha("Digite o nome do cardápio.");

            return await ExecutarAsync("CriarCardapioAsync", async (conn, tx) => ComandaLanResultado<int>.Ok(
                await conn.ExecuteScalarAsync<int>(
                    @"INSERT INTO Cardapios (Nome, Ativo, Posicao)
                      VALUES (@Nome, 1, (SELECT COALESCE(MAX(Posicao), -1) + 1 FROM Cardapios));
                      SELECT last_insert_rowid();", new { Nome = limpo }, tx)));
        }

        /// <summary>
        /// Troca o nome do cardápio, com as mesmas regras da criação.
        /// </summary>
        public async Task<ComandaLanResultado<bool>> RenomearCardapioAsync(int cardapioId, string? nome)
        {
            var limpo = nome?.Trim();
            if (string.IsNullOrEmpty(limpo))
                return ComandaLanResultado<bool>.Falha("Digite o nome do cardápio.");

            return await AlterarAsync("RenomearCardapioAsync", "UPDATE Cardapios SET Nome = @Valor WHERE Id = @Id",
                cardapioId, limpo, "Este cardápio não existe mais.");
        }

        /// <summary>
        /// Desativado, o cardápio some do tablet com tudo o que tem; nada se perde.
        /// </summary>
        public Task<ComandaLanResultado<bool>> DefinirAtivoCardapioAsync(int cardapioId, bool ativo) =>
            AlterarAsync("DefinirAtivoCardapioAsync", "UPDATE Cardapios SET Ativo = @Valor WHERE Id = @Id",
                cardapioId, ativo, "Este cardápio não existe mais.");

        /// <summary>
        /// Exclui o cardápio só quando ele não tem sessão nenhuma, ativa ou não.
        /// </summary>
        public Task<ComandaLanResultado<bool>> ExcluirCardapioAsync(int cardapioId) =>
            ExecutarAsync("ExcluirCardapioAsync", async (conn, tx) =>
            {
                var sessoes = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM CardapioSessoes WHERE CardapioId = @Id", new { Id = cardapioId }, tx);
                if (sessoes > 0)
                    return ComandaLanResultado<bool>.Falha(
                        $"O cardápio ainda tem {sessoes} sessão(ões). Exclua as sessões antes, ou desative o cardápio para tirá-lo do tablet.");

                return await conn.ExecuteAsync("DELETE FROM Cardapios WHERE Id = @Id", new { Id = cardapioId }, tx) == 0
                    ? ComandaLanResultado<bool>.Falha("Este cardápio não existe mais.")
                    : ComandaLanResultado<bool>.Ok(true);
            });

        /// <summary>
        /// Sobe (delta -1) ou desce (+1) o cardápio na lista. Nas pontas, recusa com o motivo.
        /// </summary>
        public Task<ComandaLanResultado<bool>> MoverCardapioAsync(int cardapioId, int delta) =>
            ExecutarAsync("MoverCardapioAsync", async (conn, tx) => await ReordenarAsync(conn, tx,
                (await conn.QueryAsync<int>("SELECT Id FROM Cardapios ORDER BY Posicao, Id", transaction: tx)).ToList(),
                cardapioId, delta, "UPDATE Cardapios SET Posicao = @Posicao WHERE Id = @Chave",
                "Este cardápio não existe mais.", "Este cardápio já é o primeiro da lista.", "Este cardápio já é o último da lista."));

        // =========================================================
        // SESSÕES
        // =========================================================

        /// <summary>
        /// Cria uma sessão ativa no fim do cardápio e devolve o id dela. setorId: null = setor
        /// padrão da casa, 0 = não imprime, &gt;0 = um setor cadastrado.
        /// </summary>
        public async Task<ComandaLanResultado<int>> CriarSessaoAsync(int cardapioId, string? nome, string? icone, int? setorId)
        {
            var limpo = nome?.Trim();
            if (string.IsNullOrEmpty(limpo))
                return ComandaLanResultado<int>.Falha("Digite o nome da sessão.");

            return await ExecutarAsync("CriarSessaoAsync", async (conn, tx) =>
            {
                if (await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Cardapios WHERE Id = @Id", new { Id = cardapioId }, tx) == 0)
                    return ComandaLanResultado<int>.Falha("Este cardápio não existe mais.");
                if (!await SetorValidoAsync(conn, tx, setorId))
                    return ComandaLanResultado<int>.Falha("O setor escolhido não está cadastrado.");

                return ComandaLanResultado<int>.Ok(await conn.ExecuteScalarAsync<int>(
                    @"INSERT INTO CardapioSessoes (CardapioId, Nome, Icone, SetorId, Ativo, Posicao)
                      VALUES (@CardapioId, @Nome, @Icone, @SetorId, 1,
                              (SELECT COALESCE(MAX(Posicao), -1) + 1 FROM CardapioSessoes WHERE CardapioId = @CardapioId));
                      SELECT last_insert_rowid();",
                    new { CardapioId = cardapioId, Nome = limpo, Icone = LimparIcone(icone), SetorId = setorId }, tx));
            });
        }

        /// <summary>
        /// Troca nome, ícone e setor de impressão da sessão, com as mesmas regras da criação.
        /// </summary>
        public async Task<ComandaLanResultado<bool>> AtualizarSessaoAsync(int sessaoId, string? nome, string? icone, int? setorId)
        {
            var limpo = nome?.Trim();
            if (string.IsNullOrEmpty(limpo))
                return ComandaLanResultado<bool>.Falha("Digite o nome da sessão.");

            return await ExecutarAsync("AtualizarSessaoAsync", async (conn, tx) =>
            {
                if (!await SetorValidoAsync(conn, tx, setorId))
                    return ComandaLanResultado<bool>.Falha("O setor escolhido não está cadastrado.");

                return await conn.ExecuteAsync(
                    "UPDATE CardapioSessoes SET Nome = @Nome, Icone = @Icone, SetorId = @SetorId WHERE Id = @Id",
                    new { Id = sessaoId, Nome = limpo, Icone = LimparIcone(icone), SetorId = setorId }, tx) == 0
                    ? ComandaLanResultado<bool>.Falha("Esta sessão não existe mais.")
                    : ComandaLanResultado<bool>.Ok(true);
            });
        }

        /// <summary>
        /// Desativada, a sessão some do tablet; os produtos continuam nela.
        /// </summary>
        public Task<ComandaLanResultado<bool>> DefinirAtivoSessaoAsync(int sessaoId, bool ativo) =>
            AlterarAsync("DefinirAtivoSessaoAsync", "UPDATE CardapioSessoes SET Ativo = @Valor WHERE Id = @Id",
                sessaoId, ativo, "Esta sessão não existe mais.");

        /// <summary>
        /// Exclui a sessão só quando ela não tem produto do catálogo. Os órfãos que ela guardava
        /// saem junto: sem a sessão, não teriam para onde voltar.
        /// </summary>
        public Task<ComandaLanResultado<bool>> ExcluirSessaoAsync(int sessaoId) =>
            ExecutarAsync("ExcluirSessaoAsync", async (conn, tx) =>
            {
                var produtos = await conn.ExecuteScalarAsync<int>(
                    $"SELECT COUNT(*) FROM {ItensNoCatalogo} WHERE i.SessaoId = @Id", new { Id = sessaoId }, tx);
                if (produtos > 0)
                    return ComandaLanResultado<bool>.Falha(
                        $"A sessão ainda tem {produtos} produto(s). Tire-os da sessão ou mova-os para outra antes de excluí-la.");

                await conn.ExecuteAsync("DELETE FROM CardapioItens WHERE SessaoId = @Id", new { Id = sessaoId }, tx);
                return await conn.ExecuteAsync("DELETE FROM CardapioSessoes WHERE Id = @Id", new { Id = sessaoId }, tx) == 0
                    ? ComandaLanResultado<bool>.Falha("Esta sessão não existe mais.")
                    : ComandaLanResultado<bool>.Ok(true);
            });

        /// <summary>
        /// Sobe (delta -1) ou desce (+1) a sessão dentro do cardápio dela.
        /// </summary>
        public Task<ComandaLanResultado<bool>> MoverSessaoAsync(int sessaoId, int delta) =>
            ExecutarAsync("MoverSessaoAsync", async (conn, tx) => await ReordenarAsync(conn, tx,
                (await conn.QueryAsync<int>(
                    @"SELECT Id FROM CardapioSessoes
                      WHERE CardapioId = (SELECT CardapioId FROM CardapioSessoes WHERE Id = @Id) ORDER BY Posicao, Id",
                    new { Id = sessaoId }, tx)).ToList(),
                sessaoId, delta, "UPDATE CardapioSessoes SET Posicao = @Posicao WHERE Id = @Chave",
                "Esta sessão não existe mais.", "Esta sessão já é a primeira da lista.", "Esta sessão já é a última da lista."));

        // =========================================================
        // ITENS
        // =========================================================

        /// <summary>
        /// Põe os produtos no fim da sessão: os que estavam fora do cardápio entram, os que
        /// estavam em outra sessão (de qualquer cardápio) mudam para cá e mantêm disponível,
        /// favorito e setor. Os que já estão nela e os que saíram do catálogo ficam como estão.
        /// Valor é quantos foram posicionados.
        /// </summary>
        public Task<ComandaLanResultado<int>> PosicionarProdutosAsync(int sessaoId, IEnumerable<string> produtoIds) =>
            ExecutarAsync("PosicionarProdutosAsync", async (conn, tx) =>
            {
                if (await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM CardapioSessoes WHERE Id = @Id", new { Id = sessaoId }, tx) == 0)
                    return ComandaLanResultado<int>.Falha("Esta sessão não existe mais.");

                // Um comando por produto, então a posição calculada já enxerga os anteriores.
                return ComandaLanResultado<int>.Ok(await ExecutarPorItemAsync(conn, tx,
                    @"INSERT INTO CardapioItens (ProdutoId, SessaoId, Posicao)
                      SELECT p.IdApi, @Valor, (SELECT COALESCE(MAX(Posicao), -1) + 1 FROM CardapioItens WHERE SessaoId = @Valor)
                      FROM Produtos p WHERE p.IdApi = @ProdutoId
                      ON CONFLICT(ProdutoId) DO UPDATE SET SessaoId = excluded.SessaoId, Posicao = excluded.Posicao
                      WHERE CardapioItens.SessaoId <> excluded.SessaoId",
                    produtoIds, sessaoId));
            });

        /// <summary>
        /// Tira os produtos do cardápio: voltam a ficar fora dele e podem ser adicionados de novo.
        /// </summary>
        public Task<ComandaLanResultado<int>> RemoverDaSessaoAsync(IEnumerable<string> produtoIds) =>
            ExecutarAsync("RemoverDaSessaoAsync", async (conn, tx) => ComandaLanResultado<int>.Ok(await conn.ExecuteAsync(
                "DELETE FROM CardapioItens WHERE ProdutoId = @ProdutoId",
                produtoIds.Distinct(StringComparer.Ordinal).Select(id => new { ProdutoId = id }).ToList(), tx)));

        /// <summary>
        /// Indisponível fica na sessão e aparece no tablet, mas o garçom não lança.
        /// </summary>
        public Task<ComandaLanResultado<int>> DefinirDisponivelAsync(IEnumerable<string> produtoIds, bool disponivel) =>
            AlterarItensAsync("DefinirDisponivelAsync", "UPDATE CardapioItens SET Disponivel = @Valor WHERE ProdutoId = @ProdutoId",
                produtoIds, disponivel);

        /// <summary>
        /// Marca ou desmarca os favoritos; Valor é quantos itens do cardápio foram alterados.
        /// </summary>
        public Task<ComandaLanResultado<int>> DefinirFavoritoAsync(IEnumerable<string> produtoIds, bool favorito) =>
            AlterarItensAsync("DefinirFavoritoAsync", "UPDATE CardapioItens SET Favorito = @Valor WHERE ProdutoId = @ProdutoId",
                produtoIds, favorito);

        /// <summary>
        /// Setor de impressão próprio dos itens. null tira o setor próprio (o item herda o da
        /// sessão), 0 = não imprime, &gt;0 = um setor cadastrado.
        /// </summary>
        public Task<ComandaLanResultado<int>> DefinirSetorOverrideAsync(IEnumerable<string> produtoIds, int? setorId) =>
            ExecutarAsync("DefinirSetorOverrideAsync", async (conn, tx) => !await SetorValidoAsync(conn, tx, setorId)
                ? ComandaLanResultado<int>.Falha("O setor escolhido não está cadastrado.")
                : ComandaLanResultado<int>.Ok(await ExecutarPorItemAsync(conn, tx,
                    "UPDATE CardapioItens SET SetorIdOverride = @Valor WHERE ProdutoId = @ProdutoId", produtoIds, setorId)));

        /// <summary>
        /// Sobe (delta -1) ou desce (+1) o produto dentro da sessão dele, entre os itens visíveis.
        /// </summary>
        public Task<ComandaLanResultado<bool>> MoverItemAsync(string produtoId, int delta) =>
            ExecutarAsync("MoverItemAsync", async (conn, tx) => await ReordenarAsync(conn, tx,
                (await conn.QueryAsync<string>(
                    $@"SELECT i.ProdutoId FROM {ItensNoCatalogo}
                       WHERE i.SessaoId = (SELECT SessaoId FROM CardapioItens WHERE ProdutoId = @Id) ORDER BY i.Posicao, i.ProdutoId",
                    new { Id = produtoId }, tx)).ToList(),
                produtoId, delta, "UPDATE CardapioItens SET Posicao = @Posicao WHERE ProdutoId = @Chave",
                "Este produto não está mais no cardápio.", "Este produto já é o primeiro da sessão.", "Este produto já é o último da sessão."));

        /// <summary>
        /// Apaga os itens de todos os cardápios cujo produto saiu do catálogo. Se o produto
        /// voltar, fica fora do cardápio até ser adicionado de novo.
        /// </summary>
        public Task<ComandaLanResultado<int>> RemoverOrfaosAsync() =>
            ExecutarAsync("RemoverOrfaosAsync", async (conn, tx) => ComandaLanResultado<int>.Ok(await conn.ExecuteAsync(
                "DELETE FROM CardapioItens WHERE ProdutoId NOT IN (SELECT IdApi FROM Produtos)", transaction: tx)));

        // =========================================================
        // APOIO
        // =========================================================

        private Task<T> ExecutarAsync<T>(string metodo, Func<SqliteConnection, SqliteTransaction, Task<T>> acao) =>
            ComandaLanBanco.ExecutarAsync(_dbService, "ComandaLanCardapioService." + metodo, acao);

        /// <summary>
        /// Um UPDATE de uma linha por Id; nenhuma linha alterada quer dizer que ela não existe mais.
        /// </summary>
        private Task<ComandaLanResultado<bool>> AlterarAsync<TValor>(string metodo, string sql, int id, TValor valor, string naoExiste) =>
            ExecutarAsync(metodo, async (conn, tx) =>
                await conn.ExecuteAsync(sql, new { Id = id, Valor = valor }, tx) == 0
                    ? ComandaLanResultado<bool>.Falha(naoExiste)
                    : ComandaLanResultado<bool>.Ok(true));

        private Task<ComandaLanResultado<int>> AlterarItensAsync<TValor>(string metodo, string sql, IEnumerable<string> produtoIds, TValor valor) =>
            ExecutarAsync(metodo, async (conn, tx) =>
                ComandaLanResultado<int>.Ok(await ExecutarPorItemAsync(conn, tx, sql, produtoIds, valor)));

        /// <summary>
        /// Roda o comando uma vez por produto (ids repetidos contam uma vez) e soma as linhas
        /// alteradas. Um comando por id evita o limite de parâmetros do SQLite em listas grandes.
        /// </summary>
        private static Task<int> ExecutarPorItemAsync<TValor>(SqliteConnection conn, SqliteTransaction tx, string sql,
            IEnumerable<string> produtoIds, TValor valor) =>
            conn.ExecuteAsync(sql, produtoIds.Distinct(StringComparer.Ordinal)
                .Select(id => new { ProdutoId = id, Valor = valor }).ToList(), tx);

        /// <summary>
        /// Move a chave delta casas na lista e regrava as posições de 0 em diante, o que também
        /// conserta posições repetidas. Sair da lista por uma das pontas é recusado.
        /// </summary>
        private static async Task<ComandaLanResultado<bool>> ReordenarAsync<TChave>(SqliteConnection conn, SqliteTransaction tx,
            List<TChave> ordem, TChave chave, int delta, string sqlPosicao, string naoExiste, string jaPrimeiro, string jaUltimo)
        {
            var atual = ordem.IndexOf(chave);
            if (atual < 0)
                return ComandaLanResultado<bool>.Falha(naoExiste);
            var destino = atual + delta;
            if (destino < 0)
                return ComandaLanResultado<bool>.Falha(jaPrimeiro);
            if (destino >= ordem.Count)
                return ComandaLanResultado<bool>.Falha(jaUltimo);

            ordem.RemoveAt(atual);
            ordem.Insert(destino, chave);
            await conn.ExecuteAsync(sqlPosicao, ordem.Select((c, posicao) => new { Chave = c, Posicao = posicao }).ToList(), tx);
            return ComandaLanResultado<bool>.Ok(true);
        }

        /// <summary>
        /// null (padrão) e 0 (não imprime) sempre valem; acima disso, o setor precisa existir.
        /// </summary>
        private static async Task<bool> SetorValidoAsync(SqliteConnection conn, SqliteTransaction tx, int? setorId) =>
            setorId is null or 0
            || setorId > 0 && await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Setores WHERE Id = @Id", new { Id = setorId }, tx) > 0;

        /// <summary>
        /// A caixa de ícone vazia chega como texto vazio; no banco vira null.
        /// </summary>
        private static string? LimparIcone(string? icone) => string.IsNullOrWhiteSpace(icone) ? null : icone.Trim();
    }
}
