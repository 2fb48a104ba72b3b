namespace QuaraRo.Rower;

/// <summary>
/// Nó de memória — pergunta/ordem que lida com o que o usuário contou
/// ("meu nome é …", "mudo a chave pra XPTO", "apaga o que eu te disse...").
/// JSON: mem: {t:tipo, x:texto, s:substitui}.
/// </summary>
public sealed record ItemMemoria(string Tipo, string Texto, string Substitui);
