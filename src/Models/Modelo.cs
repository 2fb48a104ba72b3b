namespace QuaraRo.Models;

public sealed record Modelo(
    string Id,
    string Nome,
    string Descricao,
    int CustoTokens,
    string[]? PlanoMinimo = null,
    bool Principal = true,
    string? Aviso = null,
    int JanelaTokens = 0)
{
    /// <summary>
    /// Ids must stay unique because Padrao and Achar both take the first match. Entries without
    /// PlanoMinimo carry a null plan list, and entries without JanelaTokens would keep the default
    /// of 0.
    /// </summary>
    public static readonly IReadOnlyList<Modelo> Todos =
    [
        new("deluxe23", "Rower 2.3 Deluxe",   "Em desenvolvimento: onde entram as novidades", 550, JanelaTokens: 10000),
        new("deluxe23w", "Rower 2.3 Deluxe W",   "Cópia do 2.3 Deluxe que também executa comandos no seu Windows", 550, JanelaTokens: 10000),
        new("standard23","Rower 2.3 Standard", "O equilíbrio entre completo e leve",                   250, JanelaTokens: 10000),
        new("mini23",    "Rower 2.3 Mini",     "O mais econômico da linha 2.3",                       100, JanelaTokens: 10000),
        new("crystal",   "Rower 2.2 Crystal", "Cria gráficos, pensa e escreve código, calcula com os seus números", 650, PlanoMinimo: ["Extended", "Ultra"], JanelaTokens: 2900),
        new("deluxe",    "Rower 2.1 Deluxe",   "O mais completo da versão web",                       450, Principal: false, JanelaTokens: 5000),
        new("mini",      "Rower 2.0 Mini",     "Versão enxuta",                                       50,  Principal: false, JanelaTokens: 5000),
        new("classico17","Rower 1.7 Clássico", "Clássico com o banco de respostas da Meltevel 1.4",    30,  Principal: false, JanelaTokens: 2000),
        new("classic",   "Rower 1.5 Clássico", "O primeiro, simples e direto",                         0,   Principal: false,
            Aviso: "Gratuito, mas este modelo será descontinuado a partir de 3 de Janeiro de 2027", JanelaTokens: 1000),
    ];

    public static Modelo Padrao => Todos.First(m => m.Id == "standard23");

    /// <summary>Achar por id (aceita o antigo "work"/"think" da versão web).</summary>
    public static Modelo? Achar(string id)
    {
        // "work" and "think" both become "crystal", so Achar("think") returns the Crystal entry.
        // The comparison is ordinal and case-sensitive, and any other unknown id gives null.
        if (id is "work" or "think") id = "crystal";
        return Todos.FirstOrDefault(m => m.Id == id);
    }

    /// <summary>
    /// Lists that show the record directly display Nome instead of the full record text.
    /// </summary>
    public override string ToString() => Nome;
}
