using Dapper;
using PDV_Galdelia.Models.Entities;
using PDV_Galdelia.Services.Business;
using PDV_Galdelia.Services.Data;

// Todos os testes usam o mesmo arquivo pdv_database.db e a mesma sessão de caixa estática.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDV_Galdelia.Tests;

/// <summary>
/// Base dos testes: o banco real do DatabaseService (ao lado dos testes), esvaziado e sem caixa
/// aberto antes de cada teste.
/// </summary>
public abstract class BancoDeTeste
{
    protected readonly DatabaseService Db = DatabaseService.Instance;

    protected BancoDeTeste()
    {
        if (CaixaService.GetSessaoAtual() != null)
            new CaixaService().FecharCaixaAtualAsync(0, 0, "").GetAwaiter().GetResult();

        using var conn = Db.CreateConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Comandas; DELETE FROM Mesas; DELETE FROM CardapioItens; DELETE FROM CardapioSessoes; DELETE FROM Cardapios; DELETE FROM Setores; "
            + "DELETE FROM ItensVenda; DELETE FROM Vendas; DELETE FROM Sangrias; DELETE FROM SessaoCaixa; DELETE FROM Produtos; DELETE FROM Configuracoes;";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Linhas que nenhum serviço grava (setores, comandas) ou que um teste apaga à mão.</summary>
    protected void Sql(string sql, object? param = null)
    {
        using var conn = Db.CreateConnection();
        conn.Execute(sql, param);
    }

    protected static Task<SessaoCaixa> AbrirCaixaAsync(decimal valorAbertura) =>
        new CaixaService().AbrirNovoCaixa(new SessaoCaixa { DataAbertura = DateTime.Now, ValorAbertura = valorAbertura, NomeUsuario = "maria" });
}
