/*
 * Splits a code sample into consecutive typed pieces and maps each type to a shared brush.
 * Tokenizar walks the text once from left to right. At each position it tries, in a fixed
 * priority, an HTML comment, a whole HTML tag (handed to Marca), a block comment, a line comment,
 * a string, a number and a word; for HTML, XML and SVG only the first two. Anything else collects
 * as plain text until the next coloured piece. The language name only selects which of those rules
 * apply and which line-comment markers count. CorDe then turns each piece's type into a frozen
 * brush that Pinc creates once per colour and reuses afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace QuaraRo.Render;

/// <summary>
/// Realce de código. Recebe o texto inteiro da caixa e a linguagem e devolve uma série de pedaços com o tipo de
/// cada um (palavra-chave, texto, número, comentário, função, ...).
///
/// Não tenho a pretensão de competir com um editor de verdade em riqueza de sintaxe, só pinta o suficiente pra
/// deixar a resposta legível: strings (", ', `), números, comentários (//, #, ;, --, /* */), palavras-chave de C
/// #/Python/JS/TS/Java/Go/Rust/SQL e nomes seguidos de parêntese (foo(). HTML/XML fica só com marcação (nome da tag
/// como palavra-chave, atributos como função, valores como texto, comentários)).
/// </summary>
internal static class RealceDeCodigo
{
    /// <summary>
    /// Kinds a piece can carry; CorDe gives each listed kind its own brush, and Normal shares the
    /// default one with any kind it does not list.
    /// </summary>
    public enum Tipo { Normal, Palavra, Texto, Numero, Comentario, Funcao, Classe, Simbolo, Variavel }

    /// <summary>Um pedaço do código com seu tipo.</summary>
    public readonly record struct Pedaco(string Texto, Tipo Tipo);

    /// <summary>
    /// Tokenizar matches these case-sensitively, so both cases are listed where needed; only for
    /// sql and vb is a word also tried in lower case. Duplicates such as do, not and export are
    /// harmless, since the initializer's Add just returns false for them.
    /// </summary>
    private static readonly HashSet<string> PalavrasComuns = new(StringComparer.Ordinal)
    {
        // keyword quase transversal entre as linguagens que me passam (C#/Python/JS/TS/Java/Go/Rust/Sql/...).
        "if","else","elif","elsif","for","foreach","while","do","switch","case","default","break","continue",
        "return","function","func","fn","def","lambda","var","let","const","val","class","struct","enum","interface",
        "trait","impl","import","export","from","as","package","module","namespace","using","include","require",
        "new","this","self","super","public","private","protected","static","final","abstract","virtual","override",
        "readonly","sealed","void","int","long","short","float","double","char","bool","boolean","string","byte",
        "unsigned","signed","try","catch","except","finally","throw","throws","raise","async","await","yield",
        "in","is","not","and","or","null","nil","none","None","true","false","True","False","undefined","typeof",
        "instanceof","delete","extends","implements","with","pass","match","loop","where","type","typedef","union",
        "template","typename","operator","sizeof","end","then","fi","done","esac","unless","until","begin","rescue",
        "ensure","do","goto","fun","object","data","open","internal","init","get","set","print","puts","echo",
        "defer","go","chan","select","range","mut","pub","use","mod","crate","dyn","ref","out","params","global",
        "nonlocal","assert","del","not","elseif","endif","local","export","Sub","Dim","End","Function","If","Then",
        "Else","Next","Public","Private","Module","String","Integer","Boolean","Select","Case","While","Wend","Loop",
        "Do",
        // SQL
        "SELECT","FROM","WHERE","INSERT","INTO","VALUES","UPDATE","DELETE","CREATE","TABLE","DROP","ALTER","JOIN",
        "LEFT","RIGHT","INNER","OUTER","ON","GROUP","BY","ORDER","HAVING","LIMIT","AND","OR","NOT","NULL","AS",
        "DISTINCT","UNION","SET","PRIMARY","KEY","INDEX","VIEW","LIKE","IN","IS","BETWEEN","EXISTS","COUNT","SUM",
        "AVG","MIN","MAX",
        // lowercase SQL keywords:
        "select","from","where","insert","into","values","update","delete","create","table","drop","alter","join",
        "group","order","by","having","limit","like","between","exists",
    };

    /// <summary>
    /// Linguagens que usam comentário de linha `# ...` (em vez de `//`). Python/Ruby/Bash/YAML/.ini etc.
    /// </summary>
    private static readonly string[] LinguagensDeHashtag =
    {
        "python","py","ruby","rb","bash","sh","shell","zsh","powershell","ps1","yaml","yml","ini","toml","dockerfile",
        "docker","makefile","perl","r","julia","cython","coffeescript","conf","none",
    };

    /// <summary>Marcas de comentário de linha da linguagem; `//` quando ela não usa `--`, `;`, `#` ou nenhuma.</summary>
    private static string[] ComentariosDeLinha(string lang)
    {
        // A null name becomes empty and falls to the default `//`; names are compared in lower
        // case, so Python and python behave alike.
        var l = (lang ?? "").ToLowerInvariant();
        // Arms are tried top to bottom, so ini hits the second arm and gets `;` and `#` even
        // though it is also in LinguagensDeHashtag. The hash list is consulted only after the
        // explicit names, and anything unmatched, including an empty name, ends with `//`.
        return l switch
        {
            "sql" or "lua" or "haskell" or "vb" or "ada" or "plsql" => new[] { "--" },
            "lisp" or "clojure" or "fortran" or "asm" or "ini" or "x86asm" or "assembly" => new[] { ";", "#" },
            "html" or "text" or "json" or "xml" or "txt" or "plaintext" or "latex" => Array.Empty<string>(),
            _ when Array.IndexOf(LinguagensDeHashtag, l) >= 0 => new[] { "#" },
            "php" => new[] { "//", "#" },
            _ => new[] { "//" },
        };
    }

    /// <summary>
    /// Quebra <paramref name="codigo"/> em pedaços com o tipo sintático. Os pedaços, em ordem, recompõem o texto
    /// original sem mudar nada; só ganham um <c>Tipo</c>.
    /// </summary>
    public static IReadOnlyList<Pedaco> Tokenizar(string codigo, string linguagem)
    {
        // Lowercased once here; every later test on the language compares against lower-case
        // names.
        var l = (linguagem ?? "").ToLowerInvariant();
        var lista = new List<Pedaco>();
        var src = codigo;
        // An empty array, as for json or html, turns line comments off entirely.
        var comentarios = ComentariosDeLinha(l);
        // Bloco /* ... */ só vale pras linguagens que não estão nesta lista.
        var comBlocoDeComentario = !(l is "python" or "py" or "rb" or "sh" or "ruby" or "bash" or "yaml" or "json" or "text" or "html"
            or "shell" or "yml" or "ps1" or "xml" or "powershell" or "plaintext");
        var htmlMode = l == "html" || l == "xml" || l == "svg";

        // Texto `Normal` acumulado até o próximo pedaço colorido, pra sair num único pedaço.
        var textoNormal = new StringBuilder();
        // Every coloured piece goes through here and empty text is dropped, so the list never
        // holds a zero-length piece.
        void Soltar(Tipo k, string texto)
        {
            if (texto.Length == 0) return;
            lista.Add(new(texto, k));
        }
        // Flushes the pending plain text as one Normal piece; each branch calls it before emitting
        // its own piece so the pieces stay in source order.
        void Normal()
        {
            if (textoNormal.Length == 0) return;
            Soltar(Tipo.Normal, textoNormal.ToString());
            textoNormal.Clear();
        }

        // Each branch either consumes a whole construct and continues, or the fallthrough at the
        // bottom consumes one character, so i always advances and the loop ends.
        var i = 0;
        while (i < src.Length)
        {
            var c = src[i];

            // Comentário HTML/XML: <!-- ... --> (vai inteiro como comentário).
            if (htmlMode && String.Compare(src, i, "<!--", 0, 4, StringComparison.Ordinal) == 0)
            {
                // An unterminated <!-- runs to the end of the text; otherwise fim moves past the
                // three characters of -->. For "<!--x-->" at i = 0, the search finds index 5 and
                // fim becomes 8.
                var fim = src.IndexOf("-->", i + 4, StringComparison.Ordinal);
                fim = fim < 0 ? src.Length : fim + 3;
                Normal();
                Soltar(Tipo.Comentario, src[i..fim]);
                i = fim; continue;
            }

            // Marca HTML/XML completa `<tag ...>` — desmontada em nome, atributos e valores.
            if (htmlMode && c == '<' && i + 1 < src.Length && (Char.IsLetter(src[i + 1]) || src[i + 1] == '/' || src[i + 1] == '!'))
            {
                // The tag ends at the first > after it; with no > at all this branch is skipped,
                // and the < falls through the rules below to end up as plain text.
                var fecha = src.IndexOf('>', i);
                if (fecha > 0)
                {
                    Normal();
                    // Marca appends the tag's pieces straight to lista, after the pending plain
                    // text was flushed.
                    Marca(src[i..(fecha + 1)], lista);
                    i = fecha + 1;
                    continue;
                }
            }

            // HTML/XML fica só com marcação: o texto fora das tags e dos comentários sai normal.
            if (htmlMode) { textoNormal.Append(c); i++; continue; }

            // Bloco /* ... */.
            if (comBlocoDeComentario && c == '/' && i + 1 < src.Length && src[i + 1] == '*')
            {
                var fim = src.IndexOf("*/", i + 2, StringComparison.Ordinal);
                fim = fim < 0 ? src.Length : fim + 2;
                Normal();
                Soltar(Tipo.Comentario, src[i..fim]);
                i = fim; continue;
            }

            // Comentário de linha (`//`, `#`, `;`, `--`): vai até o fim da linha.
            var comentou = false;
            // Markers are tried in array order and the first match wins, so for lisp `;` is
            // checked before `#`. This runs before the word rule, so in hash languages #include is
            // a comment, while under the `//` default it reaches the word rule and becomes a
            // Palavra.
            foreach (var marca in comentarios)
            {
                if (String.CompareOrdinal(src, i, marca, 0, marca.Length) != 0) continue;
                // The comment stops before the newline, which is left for the plain-text
                // accumulator; on the last line it runs to the end.
                var fim = src.IndexOf('\n', i);
                if (fim < 0) fim = src.Length;
                Normal();
                Soltar(Tipo.Comentario, src[i..fim]);
                i = fim;
                comentou = true;
                break;
            }
            if (comentou) continue;

            // Strings: aspas simples, duplas ou crase (`); três aspas seguidas abrem uma string longa.
            if (c is '"' or '\'' or '`')
            {
                // Three equal quotes open a long string that ends at the next three of the same
                // kind, or takes the rest of the text if unclosed; an empty "" is not triple,
                // since that needs a third quote.
                var triple = i + 2 < src.Length && src[i + 1] == c && src[i + 2] == c;
                var fimAspas = i + 1;
                if (triple)
                {
                    var t = src.IndexOf(new String(c, 3), i + 3, StringComparison.Ordinal);
                    fimAspas = t < 0 ? src.Length : t + 3;
                }
                else
                {
                    // String normal/crase: anda até a aspa de fechamento ou quebra de linha (exceto se for crase).
                    while (fimAspas < src.Length && src[fimAspas] != c && (src[fimAspas] != '\n' || c == '`'))
                    {
                        // A backslash skips the following character, so in "a\"b" the escaped
                        // quote does not close the string.
                        if (src[fimAspas] == '\\' && fimAspas + 1 < src.Length) fimAspas++;
                        fimAspas++;
                    }
                    // Only a matching closing quote is included; a string cut by a newline or the
                    // end of text ends just before it, so the newline stays plain text.
                    fimAspas = fimAspas < src.Length && src[fimAspas] == c ? fimAspas + 1 : fimAspas;
                }
                Normal();
                Soltar(Tipo.Texto, src[i..fimAspas]);
                i = fimAspas;
                continue;
            }

            // Número: dígitos seguidos de letras, dígitos, `_` e ponto decimal (123.45, 0xFF, 1_000).
            if (Char.IsDigit(c) && (i == 0 || !EhLetraOuNumero(src[i - 1])))
            {
                // The check on the previous character stops a digit right after a letter, digit or
                // underscore from starting a number. Letters are consumed too, so 0xFF and 10px
                // each form one piece. A dot joins only when a digit follows, so 1.5 is one
                // number, while in 3.ToString the dot and the word are separate.
                var fim = i + 1;
                while (fim < src.Length && (Char.IsLetterOrDigit(src[fim]) || (src[fim] == '.' && fim + 1 < src.Length && Char.IsDigit(src[fim + 1])) || src[fim] == '_'))
                    fim++;
                Normal();
                Soltar(Tipo.Numero, src[i..fim]);
                i = fim;
                continue;
            }

            // Identificador/palavra/variável.
            if (Char.IsLetter(c) || c == '_' || c == '$' || (c == '@' && i + 1 < src.Length && Char.IsLetter(src[i + 1])) || (c == '#' && i + 1 < src.Length && Char.IsLetter(src[i + 1])))
            {
                // The scan starts at i + 1 so the leading $, @ or # stays in the word while the
                // rest takes only letters, digits and underscores; a lone $ becomes a
                // one-character Variavel.
                var fim = i + 1;
                while (fim < src.Length && (Char.IsLetterOrDigit(src[fim]) || src[fim] == '_'))
                    fim++;
                var palavra = src[i..fim];

                // Heurística: se a palavra vem seguida de (, é função.
                // Se a palavra começa maiúscula e tem alguma minúscula, é classe.
                var fimParen = fim;
                while (fimParen < src.Length && (src[fimParen] == ' ' || src[fimParen] == '\t')) fimParen++;
                // Arms are ordered: prefix marks first, then keywords, then the ( lookahead, which
                // skips only spaces and tabs, so print( stays a keyword and foo (x) is a function
                // but foo followed by a newline and ( is not. In the keyword arm && binds tighter
                // than ||, so the lower-cased lookup applies only to sql and vb: Where is a
                // keyword in sql, while Where( in C# is a function. Classe needs an upper-case
                // first letter and some lower-case letter, so List qualifies but ID and X stay
                // Normal.
                var tipo = c switch
                {
                    '$' => Tipo.Variavel,
                    '#' => Tipo.Palavra,
                    '@' => Tipo.Palavra,
                    _ when PalavrasComuns.Contains(palavra) || PalavrasComuns.Contains(palavra.ToLowerInvariant()) && l is "sql" or "vb" => Tipo.Palavra,
                    _ when fimParen < src.Length && src[fimParen] == '(' => Tipo.Funcao,
                    _ when Char.IsUpper(palavra[0]) && palavra.Length > 1 && palavra.Any(Char.IsLower) => Tipo.Classe,
                    _ => Tipo.Normal,
                };

                // Normal words join the accumulator instead of being emitted, so a run like a + b
                // comes out as one Normal piece.
                if (tipo == Tipo.Normal) textoNormal.Append(palavra);
                else
                {
                    Normal();
                    Soltar(tipo, palavra);
                }
                i = fim;
                continue;
            }

            // Qualquer outro caractere (espaço, pontuação) vai pro acumulador de texto normal.
            textoNormal.Append(c);
            i++;
        }

        // Flushes trailing plain text; every character went into exactly one piece, so joining the
        // pieces gives back the input unchanged.
        Normal();
        return lista;

        // Used only by the number guard above.
        static bool EhLetraOuNumero(char c) => Char.IsLetterOrDigit(c) || c == '_';
    }

    /// <summary>
    /// Desmonta <paramref name="tag"/> (que começa com <c>&lt;</c> e termina no <c>&gt;</c> correspondente) em
    /// nome da tag, atributos e valores entre aspas; o resto sai como texto normal.
    /// </summary>
    private static void Marca(string tag, List<Pedaco> lista)
    {
        var pos = 0;
        var buf = new StringBuilder();
        void Normal()
        {
            if (buf.Length > 0) { lista.Add(new(buf.ToString(), Tipo.Normal)); buf.Clear(); }
        }

        // Abertura `<`, `</` ou `<!` vai como texto normal.
        while (pos < tag.Length && (tag[pos] == '!' || tag[pos] == '/' || tag[pos] == '<'))
        {
            // Every leading <, / or ! is taken, so <!DOCTYPE html> starts with <! as plain text
            // and </p> with </.
            buf.Append(tag[pos]);
            pos++;
        }

        // Nome da tag: letras, dígitos, `-` e `:`.
        int nomeFim = pos;
        while (nomeFim < tag.Length && (Char.IsLetterOrDigit(tag[nomeFim]) || tag[nomeFim] == '-' || tag[nomeFim] == ':')) nomeFim++;
        // The prefix is flushed first so it forms its own Normal piece; when the name is empty no
        // Palavra is emitted and the rest goes through the attribute loop.
        Normal();
        if (nomeFim > pos) lista.Add(new(tag[pos..nomeFim], Tipo.Palavra));
        // Traced on <!DOCTYPE html>: DOCTYPE became the Palavra, then the loop gives a space as
        // Normal, html as Funcao and > as Normal.
        pos = nomeFim;

        // Atributos viram pedaços Funcao; valores entre aspas viram pedaços Texto.
        while (pos < tag.Length)
        {
            var c = tag[pos];
            if (c == '"' || c == '\'')
            {
                // An unclosed quote takes the rest of the tag, including the closing >.
                int fim = tag.IndexOf(c, pos + 1);
                fim = fim < 0 ? tag.Length : fim + 1;                        // inclui a aspa de fechamento.
                Normal();
                lista.Add(new(tag[pos..fim], Tipo.Texto));
                pos = fim;
                continue;
            }
            // Only a letter starts an attribute name, so in width=100 the digits stay Normal,
            // while an unquoted value starting with a letter, as in id=main, is coloured like an
            // attribute.
            if (Char.IsLetter(c))
            {
                var fim = pos;
                while (fim < tag.Length && (Char.IsLetterOrDigit(tag[fim]) || tag[fim] == '-' || tag[fim] == ':' || tag[fim] == '_')) fim++;
                Normal();
                lista.Add(new(tag[pos..fim], Tipo.Funcao));
                pos = fim;
                continue;
            }
            // Resto: espaço entre atributos, `=`, `>` ou `/` ao fechar (normal).
            buf.Append(c);
            pos++;
        }
        // Flushes what remains, usually the closing > or />.
        Normal();
    }

    /// <summary>
    /// Keyed by RGB, so CorDe hands back the same brush instance on every call for a given type.
    /// </summary>
    private static readonly Dictionary<(byte, byte, byte), Brush> Cache = new();

    public static Brush CorDe(Tipo t) => t switch
    {
        Tipo.Palavra => Pinc(0xC7, 0x92, 0xEA),    // palavra-chave (keywords C#/Python/JS/TS/Java/Go/Rust/SQL)
        Tipo.Texto => Pinc(0xA5, 0xE0, 0x75),       // string
        Tipo.Numero => Pinc(0xF7, 0x8C, 0x6C),      // literal numérico
        Tipo.Comentario => Pinc(0x6F, 0x7B, 0xA1),  // //, #, --, /* */ e HTML <!-- -->
        Tipo.Funcao => Pinc(0x82, 0xAA, 0xFF),      // nome seguido de ( e atributos HTML
        Tipo.Classe => Pinc(0xFF, 0xCB, 0x6B),      // tipos com primeira letra maiuscula
        Tipo.Variavel => Pinc(0xF0, 0x71, 0x78),    // $variavel
        _ => Pinc(0xE2, 0xE6, 0xF5),                // pontuacao e caracteres crus
    };

    /// <summary>Pincel congelado (SolidColorBrush) por RGB, em cache — uma única instância por cor.</summary>
    private static Brush Pinc(byte r, byte g, byte b)
    {
        // The first request for a colour creates and stores the brush; later requests return that
        // same instance.
        if (Cache.TryGetValue((r, g, b), out var b0)) return b0;
        var nova = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is read-only, so WPF can share it among many elements and use it from
        // threads other than the one that created it.
        nova.Freeze();
        Cache[(r, g, b)] = nova;
        return nova;
    }
}
