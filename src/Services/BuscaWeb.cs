/*
 * Turns a chat question into a Wikipedia lookup and returns an HTML answer. BuscarAsync pulls the
 * subject out of the question with the prefix regexes in LimparTermo. For Portuguese and then
 * English it calls PedirAsync, which searches and reads plain-text extracts, and falls back to
 * SugestaoAsync to try a close spelling. For the first accepted article, IntroHtmlAsync fetches
 * the lead section, and Sanitizar, BlocosDaIntroducao and Quebrar cut it down to a few tags.
 * Montar wraps that HTML, or the plain extract, with a header, a notice and a source link. All
 * requests share one HttpClient, and failures end in null or an empty intro rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraRo.Services;

/// Busca na internet (Wikipedia, gratuita) para responder perguntas que ficam fora do saber embutido.
/// Fica escondida: se falhar ou não achar, devolve null e a Meltevel
/// explica a indisponibilidade em vez de chutar. Toda resposta daqui leva a fonte com nome e link.
public static class BuscaWeb
{
    /// <summary>
    /// Builds the single shared client with a 7-second timeout; a timeout surfaces as a
    /// TaskCanceledException, which is an OperationCanceledException.
    /// </summary>
    private static HttpClient CriarHttp()
    {
        // A Wikipedia pede User-Agent identificando o aplicativo.
        var h = new HttpClient { Timeout = TimeSpan.FromSeconds(7) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("MeltevelAI/2.01 (app Desktop; busca de resumos)");
        return h;
    }
    /// <summary>
    /// Order matters: Portuguese is tried first, and Montar marks any answer whose language is not
    /// "pt" as an English article.
    /// </summary>
    private static readonly string[] Idiomas = { "pt", "en" };

    /// <summary>
    /// Entries are compared against words already passed through Norm, so they are lowercase and
    /// unaccented ("sao", not "são").
    /// </summary>
    private static readonly HashSet<string> Paradas = new()
    {
        "para","com","uma","que","como","isso","esse","essa","dos","das","por","sobre","foi","sao","mais","the","and"
    };

    /// <summary>
    /// One HttpClient is reused for every request instead of creating one per call.
    /// </summary>
    private static readonly HttpClient Http = CriarHttp();

    /// <summary>
    /// Base address of the Wikipedia of a language: MELTEVEL_WIKIPEDIA with "{lang}" in it (the
    /// stand-in in stubs/Wikipedia, e.g. "http://127.0.0.1:5080/{lang}") or the real site.
    /// </summary>
    private static string Endereco(string lang) =>
        (Environment.GetEnvironmentVariable("MELTEVEL_WIKIPEDIA") is { Length: > 0 } e ? e : "https://{lang}.wikipedia.org").Replace("{lang}", lang);

    // "O que é energia", "me fale sobre a gravidade", "quem é Einstein", "pesquise o que é um buraco negro…"
    private static readonly Regex Inicio = new(@"^(?:por favor\s+|pf\s+|me\s+|meltevel\s*,?\s+)*(?:o\s+que\s+(?:é|e|são|sao|foi|foram|significa|quer\s+dizer|voc[eê]\s+sabe\s+(?:sobre|de))|quem\s+(?:é|e|foi|são|sao|foram|descobriu|inventou|criou)|qual\s+(?:é|e|era|foi)|quais\s+(?:são|sao|foram)|quando\s+(?:foi|nasceu|aconteceu|surgiu)|onde\s+(?:fica|é|e|nasceu)|como\s+(?:funciona|surgiu|nasceu)|(?:fale|fala|conte|conta|explique|explica|diga|diz|mostre|mostra)(?:\s+mais)?(?:\s+(?:sobre|de|do|da))?|pesquis(?:e|ar|a)|procur(?:e|ar|a)|busque|buscar|busca|defin[ae]|defini[cç][aã]o\s+de|significado\s+de|sobre)\s+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Strips one leading article, preposition or "on the web"-style phrase; LimparTermo applies it
    /// after each Inicio pass.
    /// </summary>
    private static readonly Regex Artigo = new(@"^(?:o|a|os|as|um|uma|de|do|da|dos|das|sobre|na\s+web|na\s+internet|no\s+google|na\s+wikipedia|na\s+wikipédia)\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Página de desambiguação declara sobre o que trata; resumo delas é uma lista de sentidos.
    // "pode se referir a: …; pode significar: …; página de desambiguação; may refer to; may also refer to"
    private static readonly Regex Desambiguacao = new(@"pode\s+(?:se\s+)?referir|pode\s+significar|p[aá]gina de desambigua|may refer to|can refer to|may also refer", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Lowercases, splits accented letters with FormD, drops the combining marks, turns every other
    /// non a–z/0–9 run into a space and collapses spaces: "Água-viva!" becomes "agua viva".
    /// </summary>
    private static string Norm(string s)
    {
        var decomposto = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var semAcento = Diacriticos.Replace(decomposto, "");
        var limpo = NaoAlfanumerico.Replace(semAcento, " ");
        return Espacos.Replace(limpo, " ").Trim();
    }
    private static readonly Regex Diacriticos = new(@"\p{Mn}+", RegexOptions.Compiled);
    private static readonly Regex NaoAlfanumerico = new(@"[^a-z0-9 ]+", RegexOptions.Compiled);
    private static readonly Regex Espacos = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Keeps normalized words of three or more letters that are not stop words: "o que é a
    /// gravidade" becomes ["gravidade"], because "que" is a stop word and "o", "e" and "a" are too
    /// short.
    /// </summary>
    private static List<string> Tokens(string s) => Norm(s).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3 && !Paradas.Contains(w)).ToList();

    /// Retira prefixos de chamada / cortesia / artigos repetidos; devolve sempre o que sobrou.
    private static string LimparTermo(string q)
    {
        // Trailing question marks and similar punctuation are removed first, because Inicio and
        // Artigo need a following space and would not match a bare ending.
        var t = q.Trim().TrimEnd('?', '!', '.', '¿', '¡', ' ');
        // At most three passes, each removing an Inicio prefix and then an article; it stops early
        // once a pass changes nothing. "me fale sobre a gravidade?" becomes "a gravidade" and then
        // "gravidade" in the first pass.
        for (int i = 0; i < 3; i++)
        {
            var semInicio = Inicio.Replace(t, "");
            var novo = Artigo.Replace(semInicio, "").Trim();
            if (novo == t) break;
            t = novo;
        }
        return t;
    }

    /// <summary>
    /// Falls back to the trimmed question when cleaning leaves fewer than two characters, so the
    /// search term is never nearly empty.
    /// </summary>
    public static string ExtrairTermo(string q)
    {
        var original = q.Trim().TrimEnd('?', '!', '.', '¿', '¡', ' ');
        var t = LimparTermo(q);
        return t.Length >= 2 ? t : original;
    }

    /// <summary>
    /// Returns the subject only when the question opens with an Inicio phrase and cleaning actually
    /// removed something: "quem é Einstein?" gives "Einstein", while "gravidade" gives null.
    /// </summary>
    private static string TermoDeDefinicao(string q)
    {
        var t = q.Trim().TrimEnd('?', '!', '.', '¿', '¡', ' ');
        if (!Inicio.IsMatch(t)) return null;
        var corpo = LimparTermo(q);
        return corpo.Length > 0 && corpo != t ? corpo : null;
    }

    /// Normaliza o assunto em tokens úteis para busca; para definição, cai na verificacao percorrendo cada palavra.
    private static List<string> PalavrasDoAssunto(string termo, bool definicao)
    {
        var tk = Tokens(termo);
        // For definitions whose words are all short or stop words, it keeps every normalized word
        // instead: "quem é Pi" yields ["pi"] rather than an empty list.
        if (tk.Count == 0 && definicao) tk = Norm(termo).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        return tk;
    }

    /// Palavras curtas (2 letras, como " x ") só contam com borda de palavra para não casar em "prefixo".
    private static bool ContemPalavra(string texto, string w) =>
        w.Length < 3 ? (" " + texto + " ").Contains(" " + w + " ") : texto.Contains(w);

    /// O artigo encontrado trata mesmo do que foi perguntado. Quando a pergunta é uma definição
    /// ("quem é/o que é"), aqui garante-se que o texto bate mesmo com o assunto: senão a Meltevel responde
    /// algo de outro assunto com cara de certeza (proteção contra "quem é Edward Cullen" virando Angela Cullen).
    /// Para pergunta só de assunto (sem definição) a resposta é aceita.
    public static bool RespostaCombina(string q, string resposta)
    {
        // Questions that are not definitions, or whose subject has no usable words, are always
        // accepted; otherwise at least one subject word must appear in the answer with its tags
        // stripped.
        var termo = TermoDeDefinicao(q);
        if (termo == null) return true;
        var palavras = PalavrasDoAssunto(termo, true).Where(w => !Paradas.Contains(w)).ToList();
        if (palavras.Count == 0) return true;
        // Tags are replaced by spaces before Norm so that words on either side of a tag do not
        // merge.
        var texto = Norm(Regex.Replace(resposta, "<[^>]*>", " "));
        return palavras.Any(w => ContemPalavra(texto, w));
    }

    // ---------- busca na Wikipedia ----------

    private sealed record Achado(string Titulo, string Url, string Texto, string Lang)
    {
        /// <summary>
        /// Set only when the article came from a spelling suggestion; it holds the term the user
        /// typed.
        /// </summary>
        public string Corrigido { get; set; }
        /// <summary>
        /// Stays empty when the HTML intro is missing or fails, which makes Montar use the plain
        /// Texto.
        /// </summary>
        public string HtmlIntro { get; set; } = "";
    }

    /// <summary>
    /// A non-success status gives null, but network errors and cancellation propagate to the
    /// caller. The caller owns the returned JsonDocument and disposes it.
    /// </summary>
    private static async Task<JsonDocument> PegarAsync(string url, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode) return null;
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    private static async Task<Achado> PedirAsync(string lang, string termo, List<string> tk, CancellationToken ct)
    {
        // Runs a search that returns up to four pages, each with its plain-text intro extract and
        // full URL, following redirects.
        using var corpo = await PegarAsync(
            Endereco(lang) + "/w/api.php?action=query&format=json&generator=search&gsrsearch="
            + Uri.EscapeDataString(termo) + "&gsrlimit=4&prop=extracts%7Cinfo&exintro=1&explaintext=1&inprop=url&redirects=1", ct);
        if (corpo == null || !corpo.RootElement.TryGetProperty("query", out var query) || !query.TryGetProperty("pages", out var pages))
            return null;

        // The pages object is keyed by page id, so results are sorted by their search "index"; a
        // page without one goes last as 99.
        foreach (var p in pages.EnumerateObject().Select(pr => pr.Value).OrderBy(p => p.TryGetProperty("index", out var i) ? i.GetInt32() : 99).ToList())
        {
            var bruto = p.TryGetProperty("extract", out var ex) ? ex.GetString() : null;
            var texto = (bruto ?? "").Trim();
            // Pages with no extract are skipped.
            if (texto.Length == 0) continue;
            // "Pode significar: qualidade, algo de valor … Broadcasting" = página de desambiguação:
            // não é definição, é índice; a Meltevel não trata sentido nenhum como certo.
            if (Desambiguacao.IsMatch(texto.Length > 300 ? texto[..300] : texto)) continue;
            var titulo = p.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
            var tituloNorm = Norm(titulo);
            // The title must contain at least one subject token, which rejects search hits that
            // only mention the subject in their body.
            if (tk.Count == 0 || !tk.Any(w => ContemPalavra(tituloNorm, w))) continue;
            var url = p.TryGetProperty("fullurl", out var u) ? u.GetString() : null;
            // When the API gives no fullurl, the link is built from the escaped title.
            return new Achado(titulo, url ?? Endereco(lang) + "/wiki/" + Uri.EscapeDataString(titulo), texto, lang);
        }
        return null;
    }

    // Sugestão de título para termo com erro de grafia: só vale a que fica a até 25% de distância do termo.
    private static async Task<string> SugestaoAsync(string lang, string termo, CancellationToken ct)
    {
        // Opensearch returns an array whose second element lists the suggested titles; anything
        // shorter than two elements is treated as no suggestion.
        using var corpo = await PegarAsync(Endereco(lang) + "/w/api.php?action=opensearch&format=json&limit=3&search="
            + Uri.EscapeDataString(termo), ct);
        if (corpo == null || corpo.RootElement.ValueKind != JsonValueKind.Array || corpo.RootElement.GetArrayLength() < 2) return null;
        var pedido = Norm(termo);
        foreach (var sug in corpo.RootElement[1].EnumerateArray())
        {
            var nome = sug.GetString() ?? "";
            var sugestaoNorm = Norm(nome);
            // The edit distance must be at most a quarter of the longer normalized string, and
            // never less than 1. For "einstien" against "einstein" the distance is 2 and the limit
            // is max(1, (int)(8 × 0.25)) = 2, so it is accepted.
            if (sugestaoNorm.Length > 0 && pedido.Length > 0 && Distancia(pedido, sugestaoNorm) <= Math.Max(1, (int)(Math.Max(pedido.Length, sugestaoNorm.Length) * 0.25)))
                return nome;
        }
        return null;
    }

    /// <summary>
    /// Levenshtein distance kept in two rows: prev holds row i−1 and cur holds row i. For
    /// "gravidade" against "gravidad" it returns 1.
    /// </summary>
    private static int Distancia(string a, string b)
    {
        var prev = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            var cur = new int[b.Length + 1];
            cur[0] = i;
            // Each cell takes the cheapest of a deletion, an insertion, or a substitution, which
            // costs 0 when the characters are equal.
            for (int j = 1; j <= b.Length; j++) cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            prev = cur;
        }
        return prev[b.Length];
    }

    /// <summary>
    /// HTML-encodes text and attribute values before they are placed into the answer markup.
    /// </summary>
    private static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);

    // O resumo em texto puro achata o artigo e perde a marcação. Puxa-se a introdução em HTML:
    // negrito, itálico e listas ficam; tabelas, caixas, notas, pronúncia (IPA) e trechos que o
    // MediaWiki marca como erro (.error) são descartados.
    private static readonly HashSet<string> Vazios = new() { "br", "img", "hr", "link", "meta", "input", "wbr" };
    /// <summary>
    /// Tags whose whole content, including nested markup and text, is dropped by Sanitizar.
    /// </summary>
    private static readonly HashSet<string> Bloqueados = new() { "table", "style", "script", "figure", "noscript", "svg", "math", "audio", "video" };
    private static readonly Regex DivLixo = new(@"hatnote|thumb|noprint|navbox|infobox|metadata|sidebar|dablink|rellink|ambox|mbox|toc|shortdescription|reflist|references|refbegin", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex SpanLixo = new(@"mw-editsection|noprint|reference|\bIPA\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ErroWiki = new(@"class=""[^""]*\berror\b|cite-error", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The only tags that survive, written without attributes. "strong" and "em" become "b" and
    /// "i", and "a" becomes "b", so links keep their text in bold but lose the href.
    /// </summary>
    private static readonly Dictionary<string, string> TagFinal = new()
    {
        ["b"] = "b", ["strong"] = "b", ["i"] = "i", ["em"] = "i", ["a"] = "b",
        ["sub"] = "sub", ["sup"] = "sup", ["p"] = "p", ["ul"] = "ul", ["ol"] = "ol", ["li"] = "li", ["br"] = "br",
    };
    /// <summary>
    /// Splits HTML into comments, tags (group 1 is the slash, group 2 the name, group 3 the
    /// attributes, where quoted values may contain "&gt;"), runs of text, and a stray "&lt;".
    /// </summary>
    private static readonly Regex TokensHtml = new(@"<!--[\s\S]*?-->|<(/?)([a-zA-Z][a-zA-Z0-9]*)((?:[^>""']|""[^""]*""|'[^']*')*)>|[^<]+|<", RegexOptions.Compiled);

    private static string Sanitizar(string html)
    {
        var sb = new System.Text.StringBuilder();
        // tagDescartada is the name of the tag being skipped and prof its nesting depth; text and
        // tags are ignored while tagDescartada is set.
        string tagDescartada = null; int prof = 0;
        foreach (Match m in TokensHtml.Matches(html))
        {
            var val = m.Value;
            if (val.StartsWith("<!--"))
                continue;
            if (!m.Groups[2].Success)
            {
                // Text is copied through as it is, except a lone "<", which is escaped.
                if (tagDescartada == null) sb.Append(val == "<" ? "&lt;" : val);
                continue;
            }
            bool fechada = m.Groups[1].Value == "/";
            var tag = m.Groups[2].Value.ToLowerInvariant();
            var attrs = m.Groups[3].Value;
            if (tagDescartada != null)                      // por dentro de algo descartado: só acompanha a profundidade
            {
                // Only tags with the same name change the depth. For a skipped `<div
                // class="infobox"><div>…</div></div>` depth goes 1, 2, 1, 0, and output resumes
                // after the outer close.
                if (tag == tagDescartada && !Vazios.Contains(tag)) { if (fechada) { if (--prof == 0) tagDescartada = null; } else prof++; }
                continue;
            }
            // Only opening, non-void tags can start a skip, so a stray closing tag never hides the
            // text that follows.
            bool descartaTag = !fechada && !Vazios.Contains(tag)
                && (Bloqueados.Contains(tag)
                    || ErroWiki.IsMatch(attrs)
                    || (tag == "div" && DivLixo.IsMatch(attrs))
                    || (tag == "span" && SpanLixo.IsMatch(attrs))
                    || (tag == "sup" && attrs.Contains("reference"))
                    || (tag == "ol" && attrs.Contains("references", StringComparison.OrdinalIgnoreCase))
                    || ((tag is "p" or "ul" or "ol" or "li") && attrs.Contains("mw-empty-elt")));
            if (descartaTag) { tagDescartada = tag; prof = 1; continue; }
            // Tags outside TagFinal are dropped but their text is kept. A closing "br" emits
            // nothing.
            if (TagFinal.TryGetValue(tag, out var final)) sb.Append(final == "br" ? (fechada ? "" : "<br>") : (fechada ? "</" + final + ">" : "<" + final + ">"));
            // tag desconhecida some, mas o texto dela fica
        }
        return sb.ToString();
    }

    private static readonly Regex SoTexto = new("<[^>]*>", RegexOptions.Compiled);

    /// <summary>
    /// Matches either an opening or closing b/i/sub/sup tag, or sentence punctuation that is
    /// followed by whitespace and then a capital letter, digit or quote, possibly after an opening
    /// b or i tag.
    /// </summary>
    private static readonly Regex ReQuebra = new(@"<(/?)(?:b|i|sub|sup)>|([.!?])(?=\s+(?:<(?:b|i)>)*[A-ZÀ-Ý0-9“""])", RegexOptions.Compiled);

    /// Fronteira de frase, mas nunca no ponto de uma abreviacao ("Inc.", "C.", "etc."): ali
    /// o corte seria seco, frase mutilada com cara de resposta pronta.
    private static readonly Regex ReAbreviacao = new(@"(?:^|[\s(])[A-Za-zÀ-ÿ]{1,3}\.$", RegexOptions.Compiled);

    /// Parágrafo longo demais vira partes, com o corte num fim de frase.
    /// Nunca abre bloco novo (preserva a estrutura do artigo) e nunca corta no meio de texto marcado.
    private static List<string> Quebrar(string inner)
    {
        // Length is measured on visible text only, with tags removed.
        static string Texto(string i) => SoTexto.Replace(i, "");
        // Paragraphs of up to 420 visible characters are returned whole.
        if (Texto(inner).Length <= 420) return new List<string> { inner };
        var partes = new List<string>();
        // ini is where the current part starts; aberto counts inline tags that are still open.
        int ini = 0, aberto = 0;
        foreach (Match mm in ReQuebra.Matches(inner))
        {
            if (mm.Value[0] == '<') { aberto += mm.Groups[1].Value == "/" ? -1 : 1; continue; }
            // The cut falls just after the punctuation character.
            var fim = mm.Index + 1;
            var parte = inner[ini..fim];
            // A cut needs no open inline tag, at least 260 visible characters since the last cut,
            // and no 1–3 letter word with a final dot at the end. For sentence ends at 150, 300
            // and 450 in a 600-character paragraph, the only cut is at 300.
            if (aberto <= 0 && Texto(parte).Length >= 260 && !ReAbreviacao.IsMatch(Texto(parte)))
            { partes.Add(parte.Trim()); ini = fim; }
        }
        // Whatever follows the last cut always becomes the final part, however short.
        partes.Add(inner[ini..].Trim());
        return partes.Where(p => p.Length > 0).ToList();
    }

    private static string BlocosDaIntroducao(string bruto)
    {
        // The steps run in order: sanitize, collapse whitespace, remove parentheses that mention
        // pronunciation or IPA, then remove empty b/i/sub/sup pairs left behind by that removal.
        var limpo = Regex.Replace(Regex.Replace(Regex.Replace(Sanitizar(bruto), @"\s+", " "),
            @"\s*\((?:(?!\)).)*?(?:pron[uú]ncia|pronunciation|IPA)(?:(?!\)).)*\)", "", RegexOptions.IgnoreCase),
            @"<(b|i|sub|sup)>\s*</\1>", "");      // sobra de metadado removido
        var sb = new System.Text.StringBuilder();
        // Only p, ul and ol blocks are kept; any text outside them is dropped.
        foreach (Match m in Regex.Matches(limpo, @"<(p|ul|ol)>[\s\S]*?</\1>"))
        {
            var bloco = m.Value;
            if (m.Groups[1].Value == "p")
            {
                // Slices off the "<p>" and "</p>" that the match guarantees.
                var inner = bloco[3..^4].Trim();
                // Blocks with no visible text are skipped; long paragraphs are split into several
                // p elements.
                if (!string.IsNullOrWhiteSpace(SoTexto.Replace(inner, "")))
                    foreach (var pedaco in Quebrar(inner)) sb.Append("<p>").Append(pedaco).Append("</p>");
            }
            else if (!string.IsNullOrWhiteSpace(SoTexto.Replace(bloco, "")))
                sb.Append(bloco);
        }
        return sb.ToString();
    }

    private static async Task<string> IntroHtmlAsync(string lang, string titulo, CancellationToken ct)
    {
        // Asks for the parsed HTML of section 0 (the lead) with edit links and the table of
        // contents disabled; formatversion=2 makes "text" a plain string.
        using var corpo = await PegarAsync(Endereco(lang) + "/w/api.php?action=parse&format=json&formatversion=2&page="
            + Uri.EscapeDataString(titulo) + "&prop=text&section=0&redirects=1&disableeditsection=1&disabletoc=1", ct);
        // Returns an empty string on any missing part, which tells Montar to use the plain
        // extract.
        if (corpo == null || !corpo.RootElement.TryGetProperty("parse", out var parse) || !parse.TryGetProperty("text", out var t)) return "";
        var bruto = t.GetString();
        return string.IsNullOrEmpty(bruto) ? "" : BlocosDaIntroducao(bruto);
    }

    private static string Montar(Achado a)
    {
        // The plain-text fallback removes pronunciation or bracketed parentheses and [n] markers,
        // then splits into lines. It always keeps the first line; later lines are kept only if
        // they do not end in ":", ";" or "," and are either at least 60 characters long or end
        // like a sentence. Each kept line is escaped inside a p.
        var corpo = string.Concat(
            Regex.Replace(Regex.Replace(a.Texto, @"\s*\([^()]*(?:pron[uú]ncia|pronunciation|IPA|\[[^\]]+\])[^()]*\)", "", RegexOptions.IgnoreCase), @"\[\d+\]", "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0)
                .Where((s, i) => i == 0 || (!Regex.IsMatch(s, "[:;,]$") && (s.Length >= 60 || Regex.IsMatch(s, "[.!?]$"))))
                .Select(s => "<p>" + Esc(s) + "</p>"));
        // A notice appears only after a spelling correction, naming the typed term and the title
        // actually shown.
        string aviso = a.Corrigido != null ? $"<p><i>Não achei “{Esc(a.Corrigido)}”; este é o resultado de “{Esc(a.Titulo)}”.</i></p>" : "";
        string avisoIdioma = a.Lang == "pt" ? "" : " <i>(artigo em inglês: não achei em português)</i>";
        string cabecalho = "<p style=\"font-size:13px;opacity:.7;margin:0 0 8px\">Pesquisou na web</p>";
        // The output is the header, the optional notice, the bold title with a language note, the
        // body (HTML intro if any, otherwise plain text) and the source link with the license.
        return string.Concat(cabecalho, aviso,
            $"<p><strong>{Esc(a.Titulo)}</strong>{avisoIdioma}</p>{(a.HtmlIntro.Length > 0 ? a.HtmlIntro : corpo)}",
            $"<p style=\"font-size:12.5px;opacity:.75\">Fonte: <a href=\"{Esc(a.Url)}\">Wikipédia — {Esc(a.Titulo)}</a> (CC BY-SA)</p>");
    }

    /// Responde com a fonte ou null (sem internet, página não encontrada).
    public static async Task<string> BuscarAsync(string pergunta, CancellationToken ct = default)
    {
        // Último recurso: nunca derruba o app. Internet fora do ar (DNS, rota, queda) tem de virar
        // "sem internet" na conversa, não uma janela de "deu erro grave".
        try
        {
            // A positive integer in this environment variable delays the search by that many
            // milliseconds before any request; the delay is still cancellable.
            if (int.TryParse(Environment.GetEnvironmentVariable("MELTEVEL_TESTE_ATRASO_WEB"), out var atraso) && atraso > 0)
                await Task.Delay(atraso, ct);                       // só para testar o cancelamento pelo modo web
            var definicao = TermoDeDefinicao(pergunta);
            // A definition subject is used when there is one; otherwise the cleaned question is
            // used.
            var termo = definicao ?? ExtrairTermo(pergunta);
            // The search term is capped at 200 characters.
            if (termo.Length > 200) termo = termo[..200];           // MediaWiki recusa URL de busca longa
            // With no usable tokens, nothing is searched and the result is null.
            var tk = PalavrasDoAssunto(termo, definicao != null);
            if (tk.Count == 0) return null;

            // Primeiro achado que de fato responde (alguns termos existem em pt e em en, e cada idioma pode responder de um jeito).
            foreach (var lang in Idiomas)
            {
                Achado achado = null;
                // Cancellation, including an HttpClient timeout, ends the whole search with null.
                // Any other error only moves on to the next language.
                try
                {
                    achado = await PedirAsync(lang, termo, tk, ct);
                    if (achado == null)
                    {
                        // Runs only when the direct search found nothing acceptable in this
                        // language.
                        var sugerido = await SugestaoAsync(lang, termo, ct);
                        if (sugerido != null)
                        {
                            // The suggested title is searched again with its own tokens. Short
                            // words are kept here, because the title check in PedirAsync needs at
                            // least one token.
                            achado = await PedirAsync(lang, sugerido, PalavrasDoAssunto(sugerido, true), ct);
                            if (achado != null) achado.Corrigido = termo;
                        }
                    }
                }
                catch (OperationCanceledException) { return null; }
                catch (Exception) { }
                // No article in this language, so the next one is tried; after English the result
                // is null.
                if (achado == null) continue;

                // Introdução em HTML (com a marcação do artigo); se falhar, fica o resumo em texto.
                try { achado.HtmlIntro = await IntroHtmlAsync(achado.Lang, achado.Titulo, ct); }
                catch (OperationCanceledException) { return null; }
                catch (Exception) { }
                // Returns the first article found. A Portuguese hit means English is never
                // queried.
                return Montar(achado);
            }
            return null;
        }
        catch (Exception) { return null; }
    }
}
