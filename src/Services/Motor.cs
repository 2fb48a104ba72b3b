/*
 * Builds the conversation context the answer engine works from and rescues follow-up questions the
 * engine cannot answer on their own. Turnos turns stored messages into Turno records. Calcular
 * prices those turns with a character-based token estimate and marks each one as inside the
 * window, outside it, or compacted behind the latest summary. PerguntasRecentes reads the
 * in-window user questions newest first, and Resolver retries with those topics only when the
 * engine reports a default answer. Resumo picks the newest questions that fit a fixed summary
 * budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaraRo.Models;

namespace QuaraRo.Services;

public interface IMotorMeltevel
{
    string Responder(string modeloId, string pergunta, string? anexo = null);

    void ResetarFoco();

    /// Segundo plano ao abrir.
    System.Threading.Tasks.Task PreCarregarAsync(string modeloId);

    /// O motor caiu na resposta padrão? A camada de contexto só insiste quando ele
    /// realmente falhou.
    bool RespostaFoiPadrao(string modeloId) => false;
}

/// Camada de contexto sobre o motor: faz a conversa ficar coerente ("e quanto ao Flask?", "me
/// explica isso", "de novo") ao invés de responder cada pergunta do zero. Cada pergunta passa
/// sozinha pro motor, daí a coerência depender desta camada.
public static class JanelaContexto
{
    public const string TipoCompactada = "compactada";
    public const string TipoAviso = "aviso";
    public const int TokensResumoMax = 220;
    public const int TurnosParaPerguntarDeNovo = 6;

    /// Estimativa, não contagem real — se algum dia o app ganhar backend dá pra trocar e o
    /// resto fica intacto.
    public static int Tokens(string texto) => (int)Math.Ceiling(texto.Length / 4.0) + 4;

    /// <summary>
    /// Whitespace runs are collapsed before measuring. A longer text keeps n-1 characters plus the
    /// ellipsis, so the result never exceeds n; for example n=5 on "abcdefg" gives "abcd…". When
    /// cutting happens, n must be at least 1. Without n, the length of a context-panel row.
    /// </summary>
    public static string Corta(string texto, int n = 90)
    {
        var c = Regex.Replace(texto, @"\s+", " ").Trim();
        return c.Length <= n ? c : c[..(n - 1)].TrimEnd() + "…";
    }

    public enum Papel { Usuario, Meltevel, Resumo }

    public sealed class Turno
    {
        public Turno(Papel papel, string texto, Mensagem origem, IReadOnlyList<string>? perguntas = null)
        {
            Papel = papel;
            Texto = texto;
            Origem = origem;
            Perguntas = perguntas ?? Array.Empty<string>();
        }
        public Papel Papel { get; }
        public string Texto { get; }
        public Mensagem Origem { get; }
        public IReadOnlyList<string> Perguntas { get; }
        /// <summary>
        /// Only Calcular sets this, and only for turns from the latest summary onward. Earlier
        /// turns keep whatever value they already had.
        /// </summary>
        public int Tokens { get; set; }
    }
    public enum Marca { Dentro, Fora, Compactada }

    public sealed class Estado
    {
        public Estado(IReadOnlyList<Turno> turnos, IReadOnlyList<Marca> marcas, int total, int max)
        {
            Turnos = turnos; Marcas = marcas; Total = total; Max = max;
        }
        public IReadOnlyList<Turno> Turnos { get; }
        public IReadOnlyList<Marca> Marcas { get; }
        public int Total { get; }
        public int Max { get; }
        /// <summary>
        /// Clamped because Total can exceed Max: Total 150 with Max 120 rounds to 125 and is shown
        /// as 100.
        /// </summary>
        public int Pct => Max > 0 ? Math.Min(100, (int)Math.Round(Total * 100.0 / Max)) : 0;
        public bool Cheia => Max > 0 && Total >= Max;
    }

    /// O que entra na janela do banco. Respeita resumos velhos e respostas de aviso.
    public static List<Turno> Turnos(IEnumerable<Mensagem> mensagens)
    {
        var turnos = new List<Turno>();
        foreach (var m in mensagens)
        {
            // Warning replies never enter the context. A compacted message stores one summarized
            // question per line, and those lines become the summary turn's Perguntas and are
            // joined with " | " as its text.
            if (m.Tipo == TipoAviso) continue;
            if (m.Tipo == TipoCompactada)
            {
                var linhas = m.Texto.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                turnos.Add(new Turno(Papel.Resumo, string.Join(" | ", linhas), m, linhas));
            }
            else if (m.DoUsuario)
                turnos.Add(new Turno(Papel.Usuario, m.Texto, m));
            else
                turnos.Add(new Turno(Papel.Meltevel, m.TextoPuro, m));
        }
        return turnos;
    }

    /// Decide o que fica, colocando o resumo no começo quando ainda há espaço.
    /// O resumo continua existindo na conversa; aqui só entra o que ainda cabe no banco.
    public static Estado Calcular(IReadOnlyList<Turno> turnos, int max)
    {
        // ini is the index of the last summary turn, or 0 when there is none. Everything before it
        // is already covered by that summary and is marked Compactada.
        int ini = 0;
        for (int i = turnos.Count - 1; i >= 0; i--)
            if (turnos[i].Papel == Papel.Resumo) { ini = i; break; }

        var marcas = new Marca[turnos.Count];
        for (int i = 0; i < turnos.Count; i++)
        {
            marcas[i] = i < ini ? Marca.Compactada : Marca.Dentro;
            if (i >= ini) turnos[i].Tokens = Tokens(turnos[i].Texto);
        }

        int total = 0;
        // The total counts every turn from ini on, including those later marked Fora, so it can
        // exceed max.
        for (int i = ini; i < turnos.Count; i++) total += turnos[i].Tokens;

        // A max of zero or less means no limit: nothing is marked Fora, and Max 0 makes Pct 0 and
        // Cheia false.
        if (max <= 0) return new Estado(turnos, marcas, total, 0);

        // The index check covers an empty list, and the role check covers ini = 0 when no summary
        // exists.
        bool resumoNoInicio = ini < turnos.Count && turnos[ini].Papel == Papel.Resumo;
        int espaco = max - (resumoNoInicio ? turnos[ini].Tokens : 0);
        int cabem = 0;
        bool parou = false;

        // Walks from newest to oldest, spending the remaining space. The newest turn is always
        // kept even if it alone is too large, and after the first turn that does not fit, every
        // older turn is Fora. Example: max 100, summary 20, turns 30, 40, 30 (newest last): space
        // 80, keep 30 leaving 50, keep 40 leaving 10, the 30 is Fora. The summary itself is
        // skipped and stays Dentro.
        for (int i = turnos.Count - 1; i >= ini; i--)
        {
            if (turnos[i].Papel == Papel.Resumo) continue;
            if (!parou && (turnos[i].Tokens <= espaco || cabem == 0))
            {
                espaco -= turnos[i].Tokens;
                cabem++;
                continue;
            }
            parou = true;
            marcas[i] = Marca.Fora; // ficou para trás o bastante pra indicar falta de contexto
        }

        return new Estado(turnos, marcas, total, max);
    }

    /// Mostra só o que o banco realmente ainda sabe dos pedidos do usuário.
    /// Tira o pedido atual, que vem da entrada nova, e usa os resumos para memória antiga.
    public static List<string> PerguntasRecentes(IEnumerable<Mensagem> mensagens, int max, string? perguntaAtual)
    {
        var lista = mensagens.ToList();
        // Drops the just-submitted question only when it is the last message and its text matches
        // exactly, so it is not reported as history.
        if (perguntaAtual != null && lista.Count > 0 &&
            lista[^1].DoUsuario && lista[^1].Texto == perguntaAtual)
            lista.RemoveAt(lista.Count - 1);

        var todos = Turnos(lista);
        var estado = Calcular(todos, max);
        var perguntas = new List<string>();
        for (int i = 0; i < todos.Count; i++)
        {
            if (estado.Marcas[i] != Marca.Dentro) continue;
            if (todos[i].Papel == Papel.Usuario && !string.IsNullOrWhiteSpace(todos[i].Texto))
                perguntas.Add(todos[i].Texto);
            else if (todos[i].Papel == Papel.Resumo)
                perguntas.AddRange(todos[i].Perguntas);
        }
        // Reversed so the newest question comes first; Resolver's Take(5) and Take(2) depend on
        // that order.
        perguntas.Reverse();
        return perguntas;
    }

    private static readonly Regex Repetir = new(
        @"^(?:me |pode |poderia )?(?:explica|explique|explicar|detalha|detalhe|detalhar|repete|repita|repetir|" +
        @"continua|continue|resume|resuma)(?: isso| isto| ai| melhor| mais| de novo| outra vez| de outro jeito)*$" +
        @"|^(?:mais detalhes|de novo|outra vez|nao entendi|como assim|por que|porque|por que isso|como funciona isso)$",
        RegexOptions.Compiled);

    private static readonly Regex Pendurada = new(
        @"\b(isso|isto|aquilo|ele|ela|eles|elas|disso|nisso|dele|dela|deles|delas|esse|essa|esses|essas|desse|dessa|" +
        @"nesse|nessa|mais|outro|outra|exemplo|exemplos|por que|porque)\b",
        RegexOptions.Compiled);

    private static readonly Regex Prefixo = new(
        @"^\s*(?:e\s+(?:quanto\s+(?:a|ao|à|aos|às)\s+|sobre\s+|o\s+|a\s+|os\s+|as\s+)?|sobre\s+)(.+?)\s*\??\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string Norm(string s)
    {
        // Lowercases, decomposes and strips combining marks, then turns anything outside a-z, 0-9
        // and space into a space. For example, "Não é?" becomes "nao e". Repetir and Pendurada
        // match against this form, while Prefixo matches the raw question.
        s = s.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        s = Regex.Replace(s, @"\p{Mn}+", ""); // acento e til viram vazio: "à/ao/e" casam como iguais
        s = Regex.Replace(s, @"[^a-z0-9 ]+", " ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }
    /// O banco seleciona resposta pela palavra mais forte da pergunta. No meio da conversa, pergunta
    /// curta demais ("e quanto as traças?") e pedido de repetição ("me explica isso") nem têm essa
    /// palavra. Cada pergunta passa sozinha pra cá — então pedido que o banco não resolve
    /// reaproveita o tópico recente.
    ///
    /// A repetição não faz cadeia dependente ("me explica melhor" sobre a resposta da resposta): vai
    /// direto no último tópico que já rendeu resposta de banco.
    /// Conserta a resposta quando o motor caiu na resposta padrão E há tópico na conversa.
    /// Só atua em dois casos — nunca em pergunta solta, onde a resposta padrão é o correto:
    ///   a) repetição pura ("explica melhor", "de novo") → volta no último tópico bom;
    ///   b) pergunta curta/pendurada ("e quanto as traças?") → combina com cada tópico
    ///      recente antes de aceitar o padrão.
    public static string Resolver(string pergunta, IReadOnlyList<string> recentes,
                                  Func<string, string> buscar, Func<bool> foiPadrao)
    {
        // The direct answer is kept as the final fallback. foiPadrao is read right after each
        // buscar call and is taken to describe that call.
        var direta = buscar(pergunta);
        if (!foiPadrao() || recentes.Count == 0) return direta;

        var n = Norm(pergunta);

        // For a pure repeat request, the five newest topics are tried in order. The first
        // non-default answer gets a lead-in naming the topic, cut to 80 characters and
        // HTML-encoded. If every topic fails, control falls through to the candidates below.
        if (Repetir.IsMatch(n))
            foreach (var tema in recentes.Take(5))
            {
                var r = buscar(tema);
                if (!foiPadrao())
                    return "<p>Claro! Vou retomar o que eu disse sobre <b>“" +
                           System.Net.WebUtility.HtmlEncode(Corta(tema, 80)) + "”</b>:</p>" + r;
            }

        // "e quanto a X?" → o X literal é o pedido certo; o prefixo atrapalha.
        var cands = new List<string>();
        var pre = Prefixo.Match(pergunta);
        // Example: "e quanto ao Flask?" captures "Flask"; the lazy group and the optional trailing
        // "?" keep the question mark out.
        if (pre.Success && pre.Groups[1].Value.Trim().Length > 0) cands.Add(pre.Groups[1].Value);

        // Pergunta solta ("e o Meltevel?", "o que é six seven?") é um PEDIDO COMPLETO: o motor
        // pode até errar, mas ela não pertence ao assunto anterior. Grudar o tópico antigo na
        // frente devolve exatamente aquele erro, sem segunda chance. Combinação com o tópico
        // agora acontece só quando a pergunta SE APOIA num tópico (pronome) ou é curta demais
        // para ser sujeito de frase ("Germany nazi").
        var curta = n.Split(' ').Length <= 2;
        if (Pendurada.IsMatch(n) || curta)
            foreach (var tema in recentes.Take(2))
            {
                cands.Add(tema + " " + pergunta);
                cands.Add(pergunta + " " + tema);
            }
        // Candidates are tried in order: the prefix capture first, then each of the two newest
        // topics placed before and after the question. The first non-default answer wins.
        foreach (var c in cands)
        {
            var r = buscar(c);
            if (!foiPadrao()) return r;
        }
        return direta;
    }

    /// <summary>
    /// Collects old summary lines plus each plain user message (empty Tipo), cut to 70 characters.
    /// It then keeps the newest lines whose joined text with the header stays within
    /// TokensResumoMax. The newest line is kept even if it alone exceeds the budget, and the result
    /// stays in chronological order.
    /// </summary>
    public static List<string> Resumo(IEnumerable<Mensagem> mensagens)
    {
        var tudo = new List<string>();
        foreach (var m in mensagens)
        {
            if (m.Tipo == TipoCompactada)
                tudo.AddRange(m.Texto.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            else if (m.Tipo == "" && m.DoUsuario && !string.IsNullOrWhiteSpace(m.Texto))
                tudo.Add(Corta(m.Texto, 70));
        }
        var keep = new List<string>();
        for (int i = tudo.Count - 1; i >= 0; i--)
        {
            var teste = new[] { tudo[i] }.Concat(keep).ToList();
            if (Tokens("Resumo da conversa: " + string.Join(" | ", teste)) > TokensResumoMax && keep.Count > 0)
                break;
            keep.Insert(0, tudo[i]);
        }
        return keep;
    }
}
