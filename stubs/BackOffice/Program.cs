// Stand-in da retaguarda (API do ERP) para testes: API mínima em https://127.0.0.1:443 que atende os
// endpoints endpoint_pdv/*.php que o PDV chama. Carrega o seed (seed.json ou BACKOFFICE_SEED), guarda em
// memória, por RPO, as vendas, aberturas, sangrias e fechamentos recebidos, e calcula cada resposta a
// partir disso. Ganchos de teste: GET /_teste/estado?rpo=... e POST /_teste/reset.
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var inv = CultureInfo.InvariantCulture;
string dirProjeto = AcharDiretorioProjeto();
string caminhoSeed = Path.GetFullPath(Env("BACKOFFICE_SEED") ?? Path.Combine(dirProjeto, "seed.json"));
string caminhoCert = Env("BACKOFFICE_CERT") ?? Path.Combine(dirProjeto, "cert", "cert.pem");
string caminhoChave = Env("BACKOFFICE_KEY") ?? Path.Combine(dirProjeto, "cert", "key.pem");

var estado = new Estado(caminhoSeed);
try { estado.Carregar(); }
catch (Exception ex) { Console.Error.WriteLine($"Erro ao carregar o seed {caminhoSeed}: {ex.Message}"); return 1; }

X509Certificate2 certificado;
try
{
    // O PEM é exportado e reimportado como PKCS12 para que a chave privada sirva ao TLS no Linux.
    using var pem = X509Certificate2.CreateFromPemFile(caminhoCert, caminhoChave);
    certificado = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Erro ao carregar o certificado ({caminhoCert}, {caminhoChave}): {ex.Message}. Rode iniciar.sh.");
    return 1;
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = dirProjeto });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificado)));
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});
var app = builder.Build();

// Uma linha de log por requisição (vai para o arquivo de log do iniciar.sh).
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Host}{ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

// Registra um endpoint POST: lê o corpo JSON (nomes sem diferenciar maiúsculas) e trata sob o lock do estado.
void Rota(string arquivo, Func<Corpo, IResult> tratar) =>
    app.MapPost("/endpoint_pdv/" + arquivo, async (HttpRequest req) =>
    {
        Corpo? corpo;
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            corpo = doc.RootElement.ValueKind == JsonValueKind.Object ? new Corpo(doc.RootElement.Clone()) : null;
        }
        catch (JsonException) { corpo = null; }
        if (corpo == null) return Erro(400, "Corpo da requisição não é um objeto JSON válido.");
        lock (estado) return tratar(corpo);
    });

// 1. Login: valida usuário e hash da senha e devolve os dados da loja e uma página do catálogo.
Rota("login.php", c =>
{
    string? rpo = c.Texto("rpo"), usuario = c.Texto("usuario"), senha = c.Texto("senha");
    if (Vazio(rpo) || Vazio(usuario) || Vazio(senha)) return Erro(400, "Campos obrigatórios ausentes: rpo, usuario e senha.");
    if (!c.Pagina(out int pagina)) return Erro(400, "Campo pagina inválido.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Erro(200, "RPO não encontrado.");
    var u = loja.Seed.Usuarios.FirstOrDefault(x => string.Equals(x.Usuario, usuario!.Trim(), StringComparison.OrdinalIgnoreCase));
    if (u == null || !string.Equals(u.SenhaHash, senha!.Trim(), StringComparison.OrdinalIgnoreCase))
        return Erro(200, "Usuário ou senha inválidos.");
    return Results.Json(new
    {
        id_usuario = u.Id,
        nome_fantasia = loja.Seed.NomeFantasia,
        cnpj = loja.Seed.Cnpj,
        endereco = loja.Seed.Endereco,
        chave_pix = loja.Seed.ChavePix,
        produtos = new[] { estado.Pagina(loja, pagina) }
    });
});

// 2. Sincronização do catálogo, página a página.
Rota("retorna_produtos.php", c =>
{
    string? rpo = c.Texto("rpo");
    if (Vazio(rpo)) return Erro(400, "Campo obrigatório ausente: rpo.");
    if (!c.Pagina(out int pagina)) return Erro(400, "Campo pagina inválido.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Results.Json(new { erro = "RPO não encontrado.", produtos = Array.Empty<object>() });
    return Results.Json(new { produtos = new[] { estado.Pagina(loja, pagina) } });
});

// 3. Recebe uma venda; para tipo_venda "F" devolve o PDF da NFC-e (de teste) em Base64.
Rota("importa_venda.php", c =>
{
    string? rpo = c.Texto("rpo");
    if (Vazio(rpo)) return Erro(400, "Campo obrigatório ausente: rpo.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Erro(200, "RPO não encontrado.");

    var itens = new List<(ProdutoSeed Produto, decimal Qnt, decimal Valor)>();
    foreach (var el in c.Lista("itens"))
    {
        var item = new Corpo(el);
        string idProduto = item.Texto("id_produto")?.Trim() ?? "";
        var produto = loja.Seed.Produtos.FirstOrDefault(p => p.Id == idProduto);
        if (produto == null) return Erro(400, $"Produto '{idProduto}' não existe no catálogo.");
        if (!item.Decimal("qnt", out decimal qnt) || qnt <= 0) return Erro(400, $"Quantidade inválida para o produto '{idProduto}'.");
        decimal valor = produto.Preco;
        if (item.Tem("vlr_item") && (!item.Decimal("vlr_item", out valor) || valor < 0))
            return Erro(400, $"Valor inválido para o produto '{idProduto}'.");
        itens.Add((produto, qnt, valor));
    }
    if (itens.Count == 0) return Erro(400, "A venda não tem itens.");

    if (!c.Decimal("vlr_total", out decimal total)) return Erro(400, "Campo vlr_total ausente ou inválido.");
    decimal desconto = 0;
    if (c.Tem("vlr_total_desconto") && !c.Decimal("vlr_total_desconto", out desconto)) return Erro(400, "Campo vlr_total_desconto inválido.");
    decimal liquido = Math.Round(total - desconto, 2);
    if (liquido < 0) return Erro(400, "O desconto é maior que o total da venda.");

    var pagamentos = new List<(string Forma, decimal Valor)>();
    foreach (var el in c.Lista("financeiro"))
    {
        var pag = new Corpo(el);
        if (!pag.Decimal("valor", out decimal v) || v < 0) return Erro(400, "Valor de pagamento inválido.");
        pagamentos.Add((pag.Texto("forma_pag")?.Trim() ?? "", v));
    }
    decimal pago = Math.Round(pagamentos.Sum(p => p.Valor), 2);
    if (pago < liquido)
        return Erro(400, $"Os pagamentos ({pago.ToString("0.00", inv)}) não cobrem o total da venda ({liquido.ToString("0.00", inv)}).");

    string idUsuario = c.Texto("id_usuario") ?? "";
    loja.Vendas.Add(new Venda(estado.ProximaOrdem(), idUsuario, c.Bruto,
        itens.Select(i => (i.Produto.Id, i.Qnt)).ToList(),
        pagamentos.Where(p => p.Forma == "01").Sum(p => p.Valor)));

    if (!string.Equals(c.Texto("tipo_venda")?.Trim(), "F", StringComparison.OrdinalIgnoreCase))
        return Results.Json(new { resposta = "OK", pdf_base64 = (string?)null });

    // Linhas do cupom: loja, itens, totais, pagamentos, "NFC-e" e o id da venda.
    var linhas = new List<string>
    {
        loja.Seed.NomeFantasia, "CNPJ: " + loja.Seed.Cnpj, Cortar(loja.Seed.Endereco, 44),
        "----------------------------------------------",
        "NFC-e (documento de teste, sem valor fiscal)",
        "Venda: " + (c.Texto("id_venda") ?? ""), "Data: " + (c.Texto("data_venda") ?? ""),
    };
    if (!Vazio(c.Texto("cpf_nota"))) linhas.Add("CPF do consumidor: " + c.Texto("cpf_nota"));
    if (!Vazio(c.Texto("comanda"))) linhas.Add("Comanda: " + c.Texto("comanda"));
    linhas.Add("----------------------------------------------");
    foreach (var (produto, qnt, valor) in itens)
    {
        linhas.Add(Cortar($"{produto.Id} {produto.Nome}", 44));
        linhas.Add($"    {qnt.ToString("0.###", inv)} x {valor.ToString("0.00", inv)} = {Math.Round(qnt * valor, 2).ToString("0.00", inv)}");
    }
    linhas.Add("----------------------------------------------");
    linhas.Add("Valor total: " + total.ToString("0.00", inv));
    linhas.Add("Desconto: " + desconto.ToString("0.00", inv));
    linhas.Add("Valor a pagar: " + liquido.ToString("0.00", inv));
    linhas.Add("Pagamentos:");
    foreach (var (forma, valor) in pagamentos) linhas.Add($"    {NomeForma(forma)}: {valor.ToString("0.00", inv)}");
    if (pago > liquido) linhas.Add("Troco: " + (pago - liquido).ToString("0.00", inv));
    // The PDF is built here straight from the request, with no authorization step. It is a plain
    // text page without an access key or QR code, unlike an authorized DANFE NFC-e, whose layout
    // carries both.
    return Results.Json(new { resposta = "OK", pdf_base64 = Convert.ToBase64String(GerarPdf(linhas)), erro = (string?)null });
});

// 4. Sangria (finalizar_caixa "0") ou fechamento do caixa ("1").
Rota("fechar_caixa.php", c =>
{
    string? rpo = c.Texto("rpo"), usuario = c.Texto("usuario_caixa"), finalizar = c.Texto("finalizar_caixa")?.Trim();
    if (Vazio(rpo)) return Erro(400, "Campo obrigatório ausente: rpo.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Erro(200, "RPO não encontrado.");
    if (Vazio(usuario)) return Erro(400, "Campo obrigatório ausente: usuario_caixa.");
    if (finalizar != "0" && finalizar != "1") return Erro(400, "Campo finalizar_caixa deve ser \"0\" ou \"1\".");
    decimal sangria = 0;
    if (c.Tem("sangria") && !c.DecimalComPonto("sangria", out sangria)) return Erro(400, "Campo sangria deve ser um decimal com ponto (ex.: 50.00).");
    string sessao = c.Texto("id_sessao_local") ?? "", descricao = c.Texto("desc_sangria") ?? "";
    if (finalizar == "0")
    {
        if (sangria <= 0) return Erro(400, "O valor da sangria deve ser maior que zero.");
        loja.Sangrias.Add(new Sangria(estado.ProximaOrdem(), usuario!, sessao, sangria, descricao));
        return Results.Json(new { sucesso = "Sangria registrada." });
    }
    loja.Fechamentos.Add(new Fechamento(estado.ProximaOrdem(), usuario!, sessao, sangria, descricao));
    return Results.Json(new { sucesso = "Caixa fechado." });
});

// 5. Abertura do caixa.
Rota("abrir_caixa.php", c =>
{
    string? rpo = c.Texto("rpo"), usuario = c.Texto("usuario");
    if (Vazio(rpo)) return Erro(400, "Campo obrigatório ausente: rpo.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Erro(200, "RPO não encontrado.");
    if (Vazio(usuario)) return Erro(400, "Campo obrigatório ausente: usuario.");
    if (!c.DecimalComPonto("valor_abertura", out decimal valor)) return Erro(400, "Campo valor_abertura deve ser um decimal com ponto (ex.: 100.00).");
    loja.Aberturas.Add(new Abertura(estado.ProximaOrdem(), usuario!, valor));
    return Results.Json(new { sucesso = "Caixa aberto." });
});

// 6. Saldo do caixa do usuário: última abertura + dinheiro das vendas − sangrias, depois dela.
Rota("retorna_saldo_caixa.php", c =>
{
    string? rpo = c.Texto("rpo"), usuario = c.Texto("usuario_caixa");
    if (Vazio(rpo)) return Erro(400, "Campo obrigatório ausente: rpo.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Erro(200, "RPO não encontrado.");
    if (Vazio(usuario)) return Erro(400, "Campo obrigatório ausente: usuario_caixa.");
    string chave = loja.ChaveUsuario(usuario!);
    var abertura = loja.Aberturas.LastOrDefault(a => loja.ChaveUsuario(a.Usuario) == chave);
    decimal saldo = 0;
    if (abertura != null)
        saldo = abertura.Valor
            + loja.Vendas.Where(v => v.Ordem > abertura.Ordem && loja.ChaveUsuario(v.Usuario) == chave).Sum(v => v.Dinheiro)
            - loja.Sangrias.Where(s => s.Ordem > abertura.Ordem && loja.ChaveUsuario(s.Usuario) == chave).Sum(s => s.Valor);
    return Results.Json(new { saldo = Math.Round(saldo, 2).ToString("0.00", inv) });
});

// 7. Logo da loja em Base64.
Rota("retorna_imagem.php", c =>
{
    string? rpo = c.Texto("rpo");
    if (Vazio(rpo)) return Erro(400, "Campo obrigatório ausente: rpo.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Erro(404, "RPO não encontrado.");
    return Results.Json(new { imagem = loja.Seed.Logo, rpo = rpo!.Trim() });
});

// 8. Comanda do seed com seus itens.
Rota("retorna_comanda.php", c =>
{
    string? rpo = c.Texto("rpo"), comanda = c.Texto("comanda")?.Trim();
    if (Vazio(rpo) || Vazio(comanda)) return Erro(400, "Campos obrigatórios ausentes: rpo e comanda.");
    var loja = estado.Loja(rpo);
    if (loja == null) return Erro(404, "RPO não encontrado.");
    var achada = loja.Seed.Comandas.FirstOrDefault(x => x.IdComanda == comanda);
    if (achada == null) return Erro(404, $"Comanda '{comanda}' não encontrada.");
    return Results.Json(new { id_comanda = achada.IdComanda, itens = achada.Itens });
});

// Ganchos de teste.
app.MapGet("/_teste/estado", (string? rpo) =>
{
    lock (estado)
    {
        var loja = estado.Loja(rpo);
        if (loja == null) return Erro(404, "RPO não encontrado.");
        return Results.Json(new
        {
            rpo = rpo!.Trim(),
            vendas = loja.Vendas.Select(v => v.Corpo),
            aberturas = loja.Aberturas.Select(a => new { usuario = a.Usuario, valor_abertura = a.Valor.ToString("0.00", inv) }),
            sangrias = loja.Sangrias.Select(s => new { usuario = s.Usuario, sessao = s.Sessao, valor = s.Valor.ToString("0.00", inv), descricao = s.Descricao }),
            fechamentos = loja.Fechamentos.Select(f => new { usuario = f.Usuario, sessao = f.Sessao, sangria = f.Sangria.ToString("0.00", inv), descricao = f.Descricao })
        });
    }
});
app.MapPost("/_teste/reset", () =>
{
    lock (estado)
    {
        try { estado.Carregar(); }
        catch (Exception ex) { return Erro(500, $"Erro ao recarregar o seed: {ex.Message}"); }
        return Results.Json(new { sucesso = "Seed recarregado e estado limpo.", seed = caminhoSeed });
    }
});

// Qualquer outro caminho ou método (o padrão sem ":nonfile" pega também os "*.php").
app.MapFallback("{**caminho}", () => Erro(404, "Endpoint não encontrado."));

Console.WriteLine($"Retaguarda de teste em https://127.0.0.1:443 (seed: {caminhoSeed}).");
app.Run();
return 0;

// ---------------------------------------------------------------------------------------------
static string? Env(string nome) => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(nome)) ? null : Environment.GetEnvironmentVariable(nome);

static bool Vazio(string? s) => string.IsNullOrWhiteSpace(s);

static IResult Erro(int status, string mensagem) => Results.Json(new { erro = mensagem }, statusCode: status);

static string Cortar(string s, int max) => s.Length <= max ? s : s[..max];

// Diretório do BackOffice.csproj, subindo a partir do binário; senão o diretório atual.
static string AcharDiretorioProjeto()
{
    for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        if (File.Exists(Path.Combine(d.FullName, "BackOffice.csproj"))) return d.FullName;
    return Directory.GetCurrentDirectory();
}

// Códigos de forma de pagamento da NFC-e (tPag).
static string NomeForma(string codigo) => codigo switch
{
    "01" => "Dinheiro", "02" => "Cheque", "03" => "Cartão de crédito", "04" => "Cartão de débito",
    "05" => "Crédito loja", "10" => "Vale alimentação", "11" => "Vale refeição", "15" => "Boleto",
    "17" => "PIX", "99" => "Outros", _ => "Forma " + codigo
};

// PDF 1.4 mínimo de uma página, Helvetica (WinAnsi), uma linha de texto por item da lista, xref com offsets exatos.
static byte[] GerarPdf(IList<string> linhas)
{
    var lat = Encoding.Latin1; // WinAnsi coincide com Latin-1 nos acentos do português
    int altura = Math.Max(200, 40 + 10 * linhas.Count);
    var texto = new StringBuilder($"BT\n/F1 8 Tf\n10 TL\n12 {altura - 24} Td\n");
    foreach (var l in linhas)
        texto.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
    texto.Append("ET");
    byte[] conteudo = lat.GetBytes(texto.ToString());
    var objetos = new List<byte[]>
    {
        lat.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
        lat.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
        lat.GetBytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 226 {altura}] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
        lat.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
        lat.GetBytes($"<< /Length {conteudo.Length} >>\nstream\n").Concat(conteudo).Concat(lat.GetBytes("\nendstream")).ToArray(),
    };
    var ms = new MemoryStream();
    void Escrever(string s) => ms.Write(lat.GetBytes(s));
    Escrever("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
    var offsets = new List<long>();
    for (int i = 0; i < objetos.Count; i++)
    {
        offsets.Add(ms.Position);
        Escrever($"{i + 1} 0 obj\n");
        ms.Write(objetos[i]);
        Escrever("\nendobj\n");
    }
    long inicioXref = ms.Position;
    Escrever($"xref\n0 {objetos.Count + 1}\n0000000000 65535 f \n");
    foreach (var o in offsets) Escrever($"{o:D10} 00000 n \n");
    Escrever($"trailer\n<< /Size {objetos.Count + 1} /Root 1 0 R >>\nstartxref\n{inicioXref}\n%%EOF\n");
    return ms.ToArray();
}

// Corpo JSON recebido (ou um objeto aninhado), lido sem diferenciar maiúsculas nos nomes.
class Corpo
{
    public JsonElement Bruto { get; }
    private readonly Dictionary<string, JsonElement> _campos = new(StringComparer.OrdinalIgnoreCase);

    public Corpo(JsonElement el)
    {
        Bruto = el;
        if (el.ValueKind == JsonValueKind.Object)
            foreach (var p in el.EnumerateObject()) _campos[p.Name] = p.Value;
    }

    public bool Tem(string nome) => _campos.TryGetValue(nome, out var v) && v.ValueKind != JsonValueKind.Null;

    public string? Texto(string nome) => !_campos.TryGetValue(nome, out var v) ? null : v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.GetRawText(),
        _ => null
    };

    public IEnumerable<JsonElement> Lista(string nome) =>
        _campos.TryGetValue(nome, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];

    // Número JSON ou texto decimal com ponto ("12.50").
    public bool Decimal(string nome, out decimal valor)
    {
        valor = 0;
        if (!_campos.TryGetValue(nome, out var v)) return false;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetDecimal(out valor);
        return v.ValueKind == JsonValueKind.String && TextoDecimal(v.GetString(), out valor);
    }

    // Como Decimal, mas não negativo; ausente ou null não valida (quem chama decide se é opcional).
    public bool DecimalComPonto(string nome, out decimal valor) => Decimal(nome, out valor) && valor >= 0;

    public static bool TextoDecimal(string? s, out decimal valor)
    {
        valor = 0;
        return s != null && Regex.IsMatch(s.Trim(), @"^-?\d+(\.\d+)?$")
            && decimal.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out valor);
    }

    // pagina ausente, null ou 0 vale 1; negativa ou não numérica é inválida.
    public bool Pagina(out int pagina)
    {
        pagina = 1;
        if (!Tem("pagina")) return true;
        if (!int.TryParse(Texto("pagina")?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return false;
        if (n > 0) pagina = n;
        return true;
    }
}

// ---- Seed ----
class SeedArquivo
{
    [JsonPropertyName("tamanho_pagina")] public int TamanhoPagina { get; set; } = 10;
    [JsonPropertyName("rpos")] public Dictionary<string, LojaSeed> Rpos { get; set; } = new();
}

class LojaSeed
{
    [JsonPropertyName("nome_fantasia")] public string NomeFantasia { get; set; } = "";
    [JsonPropertyName("cnpj")] public string Cnpj { get; set; } = "";
    [JsonPropertyName("endereco")] public string Endereco { get; set; } = "";
    [JsonPropertyName("chave_pix")] public string ChavePix { get; set; } = "";
    [JsonPropertyName("logo")] public string Logo { get; set; } = "";
    [JsonPropertyName("usuarios")] public List<UsuarioSeed> Usuarios { get; set; } = new();
    [JsonPropertyName("produtos")] public List<ProdutoSeed> Produtos { get; set; } = new();
    [JsonPropertyName("comandas")] public List<ComandaSeed> Comandas { get; set; } = new();
}

class UsuarioSeed
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("usuario")] public string Usuario { get; set; } = "";
    [JsonPropertyName("senha_hash")] public string SenhaHash { get; set; } = "";
}

class ProdutoSeed
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("nome")] public string Nome { get; set; } = "";
    [JsonPropertyName("preco")] public decimal Preco { get; set; }
    [JsonPropertyName("estoque")] public decimal Estoque { get; set; }
    [JsonPropertyName("ean")] public string? Ean { get; set; }
}

class ComandaSeed
{
    [JsonPropertyName("id_comanda")] public string IdComanda { get; set; } = "";
    [JsonPropertyName("itens")] public List<ItemComandaSeed> Itens { get; set; } = new();
}

class ItemComandaSeed
{
    [JsonPropertyName("id_produto")] public string IdProduto { get; set; } = "";
    [JsonPropertyName("qnt")] public decimal Qnt { get; set; }
    [JsonPropertyName("vlr_iten")] public decimal VlrIten { get; set; }
}

// ---- Estado em memória ----
record Venda(long Ordem, string Usuario, JsonElement Corpo, List<(string IdProduto, decimal Qnt)> Itens, decimal Dinheiro);
record Abertura(long Ordem, string Usuario, decimal Valor);
record Sangria(long Ordem, string Usuario, string Sessao, decimal Valor, string Descricao);
record Fechamento(long Ordem, string Usuario, string Sessao, decimal Sangria, string Descricao);

class Loja(LojaSeed seed)
{
    public LojaSeed Seed { get; } = seed;
    public List<Venda> Vendas { get; } = new();
    public List<Abertura> Aberturas { get; } = new();
    public List<Sangria> Sangrias { get; } = new();
    public List<Fechamento> Fechamentos { get; } = new();

    // O PDV manda ora o id, ora o login do usuário: os dois levam à mesma chave.
    public string ChaveUsuario(string valor)
    {
        valor = valor.Trim();
        var u = Seed.Usuarios.FirstOrDefault(x => x.Id == valor)
             ?? Seed.Usuarios.FirstOrDefault(x => string.Equals(x.Usuario, valor, StringComparison.OrdinalIgnoreCase));
        return u != null ? "id:" + u.Id : "texto:" + valor;
    }

    // Estoque do seed menos as quantidades vendidas recebidas.
    public decimal Estoque(ProdutoSeed p) => p.Estoque - Vendas.SelectMany(v => v.Itens).Where(i => i.IdProduto == p.Id).Sum(i => i.Qnt);
}

class Estado(string caminhoSeed)
{
    private Dictionary<string, Loja> _lojas = new();
    private int _tamanhoPagina = 10;
    private long _ordem;

    public void Carregar()
    {
        var opcoes = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };
        var seed = JsonSerializer.Deserialize<SeedArquivo>(File.ReadAllText(caminhoSeed), opcoes)
                   ?? throw new InvalidDataException("seed vazio");
        _tamanhoPagina = Math.Max(1, seed.TamanhoPagina);
        _lojas = seed.Rpos.ToDictionary(kv => kv.Key.Trim(), kv => new Loja(kv.Value));
        _ordem = 0;
    }

    public Loja? Loja(string? rpo) => rpo != null && _lojas.TryGetValue(rpo.Trim(), out var l) ? l : null;

    public long ProximaOrdem() => ++_ordem;

    // Uma página do catálogo; página além da última vem vazia.
    public object Pagina(Loja loja, int pagina)
    {
        var produtos = loja.Seed.Produtos;
        int total = Math.Max(1, (produtos.Count + _tamanhoPagina - 1) / _tamanhoPagina);
        var inv = CultureInfo.InvariantCulture;
        var itens = produtos.Skip(pagina > total ? produtos.Count : (pagina - 1) * _tamanhoPagina).Take(_tamanhoPagina)
            .Select(p => new
            {
                id = p.Id,
                nome = p.Nome,
                preco = p.Preco.ToString("0.00", inv),
                estoque = loja.Estoque(p).ToString("0.00##", inv),
                ean = p.Ean ?? ""
            }).ToList();
        return new { pagina, total_paginas = total, itens };
    }
}
