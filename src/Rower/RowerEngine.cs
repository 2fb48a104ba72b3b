/*
 * Answers a chat question by trying several sources in order: the follow-up options of the current
 * focus, a leading greeting, an optional content generator, the compiled item keys, and finally a
 * random default reply. Items are compiled once in the constructor into normalized keys, and
 * placeholder keys become anchored regexes. Items with a focus get their option lists registered
 * under the same Candidato instance that a match later returns. Every reply passes through
 * Finalizar, which picks a variant or builds a memory-driven reading, fills the assistant name,
 * applies remembered style preferences and converts a leading [md] marker. Only the current focus
 * carries over between calls; UltimoCasamento and UltimaFoiPadrao are reset at the start of each
 * BuscarResposta.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaraRo.Rower;

public sealed class RowerEngine {
    /// <summary>
    /// Returns an index in [0, n) and is used for every random pick. Because the property is
    /// static, assigning another function changes the picks of all engines.
    /// </summary>
    public static Func<int, int> Sorteio { get; set; } = n => Random.Shared.Next(n);
    /// <summary>
    /// An empty list yields default, which is null for strings. A one-element list returns its
    /// element without calling Sorteio.
    /// </summary>
    static T? Sortear<T>(IReadOnlyList<T> lista) => lista.Count == 0 ? default : lista[lista.Count == 1 ? 0 : Sorteio(lista.Count)];

    private readonly DadosRower _dados;
    private readonly Func<string, string> _converterMarkdown;
    private readonly IMemoriaRower? _memoria;
    /// <summary>
    /// Built in the same order as _dados.Itens, so index i in both lists refers to the same item.
    /// BuscarEmItens relies on _compilados[0] being the first top-level item.
    /// </summary>
    private readonly List<ItemCompilado> _compilados;
    /// <summary>
    /// _aplicaPreferencias enables style preferences for three model ids. _modelo23 covers those
    /// plus mini23 and changes both first-item matching and the fuzzy-match limit.
    /// </summary>
    private readonly bool _aplicaPreferencias, _modelo23;
    /// <summary>
    /// The candidate whose registered options are searched first on the next question; null means
    /// there is no follow-up context.
    /// </summary>
    private Candidato? _focoAtual;
    /// <summary>
    /// Option candidates that close the focus when matched.
    /// </summary>
    private readonly HashSet<Candidato> _opcoesFimFoco = new();
    /// <summary>
    /// Keyed by Candidato instance using reference equality, because Candidato overrides neither
    /// Equals nor GetHashCode. Only the exact object built in CompilarItem finds its options.
    /// </summary>
    private readonly Dictionary<Candidato, List<ItemCompilado>> _opcoesDoItem = new();
    private List<string>? _todasAsChaves;

    /// <summary>
    /// Records the last key hit as a kind plus the normalized key, for example "exata: oi" or
    /// "aproximada(0.5): c#". It stays null when no key matched.
    /// </summary>
    public string? UltimoCasamento { get; private set; }
    public bool UltimaFoiPadrao { get; set; }

    public RowerEngine(DadosRower dados, Func<string, string> converterMarkdown, IMemoriaRower? memoria = null) {
        _dados = dados; _converterMarkdown = converterMarkdown; _memoria = memoria;
        _aplicaPreferencias = dados.Id is "standard23" or "deluxe23" or "deluxe23w";
        _modelo23 = dados.Id is "standard23" or "deluxe23" or "deluxe23w" or "mini23";
        // Every item is compiled first. RegistrarOpcoes then pairs each item with its compiled
        // form by index, so the option map is keyed by the very candidates that searches return.
        _compilados = dados.Itens.Select(CompilarItem).ToList();
        for (var i = 0; i < dados.Itens.Count; i++) RegistrarOpcoes(dados.Itens[i], _compilados[i]);
    }

    /// <summary>
    /// Each key is number-prepared and then normalized. A missing Mensagens becomes an empty list,
    /// which makes the candidate Falso.
    /// </summary>
    private ItemCompilado CompilarItem(ItemRower item) => new() {
        Chaves = item.Chaves.Select(c => CompilarChave(PrepararNumeros(c))).ToList(),
        Candidato = new Candidato(item.Mensagens ?? new List<string>(), item.Memoria, item.Leitura),
        Ancorado = item.Ancorado
    };

    public string Id => _dados.Id;
    public string Nome => _dados.Nome;
    public int Tamanho => _dados.Itens.Count;
    /// <summary>
    /// Returns raw keys, not normalized ones, with duplicates across items removed. The list is
    /// computed on first read.
    /// </summary>
    public IReadOnlyList<string> TodasAsChaves => _todasAsChaves ??= _dados.Itens.SelectMany(i => i.Chaves).Distinct().ToList();

    private static readonly Regex RegexPontoEntreNumeros = new("([0-9])\\.(?=[0-9])", RegexOptions.Compiled);
    /// <summary>
    /// Applies only to standard23: a dot between digits becomes an underscore, so "3.5" turns into
    /// "3_5". NormalizarTexto drops dots but keeps underscores, so without this step "3.5" and "35"
    /// would normalize alike. Keys and questions both pass through here so they stay comparable.
    /// </summary>
    private string PrepararNumeros(string s) => _dados.Id == "standard23" ? RegexPontoEntreNumeros.Replace(s, "$1_") : s;

    public void ResetarFoco() => _focoAtual = null;

    public string BuscarResposta(string pergunta, string nomeIA) {
        UltimaFoiPadrao = false; UltimoCasamento = null;
        // The name is HTML-escaped once here because replies are HTML; Lembrar still receives the
        // raw name.
        var nomeSeguro = EscaparHtml(nomeIA);
        var perguntaNorm = NormalizarTexto(PrepararNumeros(pergunta));

        // With a focus set, only its option list is searched, by exact and word rules and without
        // fuzzy matching.
        if (_focoAtual is { } foco) {
            var refinado = _opcoesDoItem.TryGetValue(foco, out var opcoes) ? BuscarEmItens(pergunta, opcoes, false) : null;
            if (refinado is not null && !refinado.Falso) {
                // A closing option ends the focus, and an option with its own options becomes the
                // new focus. Any other option keeps the current focus, so the user can pick
                // several sibling options in a row. The option's memory is stored as for any match.
                _focoAtual = _opcoesFimFoco.Contains(refinado) ? null : _opcoesDoItem.ContainsKey(refinado) ? refinado : foco;
                Lembrar(refinado, nomeIA);
                return Finalizar(refinado, nomeSeguro);
            }
            // No usable option was found, so the focus is dropped and the question falls through
            // to the full search.
            _focoAtual = null;
        }

        // A greeting key matches only as a leading whole word. With key "oi", both "oi tudo bem"
        // and "oi" match, but "oie" does not.
        var saudacao = _dados.SaudChaves.Select(NormalizarTexto).FirstOrDefault(k => perguntaNorm.StartsWith(k, StringComparison.Ordinal) && (perguntaNorm.Length == k.Length || perguntaNorm[k.Length] == ' '));
        if (saudacao is not null) {
            // Removes the first whole-word occurrence of the greeting from the normalized
            // question, so the remainder is already normalized when it is searched.
            var resto = new Regex($@"\b{EscaparRegexJs(saudacao)}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Replace(perguntaNorm, "", 1).Trim();
            var saudacaoMsg = Sortear(_dados.Saudacoes)!;
            // If fewer than three characters remain, the whole question is searched so an item
            // keyed on the greeting itself can answer. Otherwise the greeting message is shown.
            if (resto.Length < 3) {
                var comFoco = BuscarEmItens(pergunta);
                _focoAtual = comFoco is not null && !comFoco.Falso && _opcoesDoItem.ContainsKey(comFoco) ? comFoco : null;
                return Finalizar(comFoco is not null && !comFoco.Falso ? comFoco : new Candidato(new[] { saudacaoMsg }), nomeSeguro);
            }
            // The remainder goes through the same generator and item search as a plain question.
            var apos = ResponderConteudo(resto);
            // The greeting and the answer are joined by a blank line, both under the preferences,
            // with the prefix only before the greeting. This path leaves the focus unset.
            if (apos is not null && !apos.Falso) { Lembrar(apos, nomeIA); return Finalizar(new Candidato(new[] { saudacaoMsg }), nomeSeguro) + "\n\n" + Finalizar(apos, nomeSeguro, false); }
            // The remainder matched nothing, so only the greeting is returned, and it is not
            // counted as a default reply.
            return Finalizar(new Candidato(new[] { saudacaoMsg }), nomeSeguro);
        }

        var cand = ResponderConteudo(pergunta);
        // A non-empty match becomes the focus only if it owns options. Its memory is stored before
        // rendering.
        if (cand is not null && !cand.Falso) { _focoAtual = _opcoesDoItem.ContainsKey(cand) ? cand : null; Lembrar(cand, nomeIA); return Finalizar(cand, nomeSeguro); }
        UltimaFoiPadrao = true;
        return Finalizar(new Candidato(new[] { Sortear(_dados.Padrao)! }), nomeSeguro);
    }

    /// <summary>
    /// Fills the candidate's memory template before storing it. ${nomeIA} gets the raw name, or
    /// "usuário" when the name is blank, and $1, $2… get the captured values in order.
    /// </summary>
    void Lembrar(Candidato c, string nomeIA) {
        var mem = c.Memoria;
        if (mem is null || _memoria is null) return;
        var texto = mem.Texto.Replace("${nomeIA}", string.IsNullOrWhiteSpace(nomeIA) ? "usuário" : nomeIA, StringComparison.Ordinal);
        for (int i = 0; i < c.Valores.Count; i++) texto = texto.Replace($"${i + 1}", c.Valores[i], StringComparison.Ordinal);
        // A remaining dollar-digit sequence means a placeholder had no value, so nothing is
        // stored.
        if (RegexCifraNumero.IsMatch(texto)) return;
        // Storage errors are swallowed so a failing memory never stops the reply.
        try { _memoria.Lembrar(mem.Tipo, texto, mem.Substitui); } catch { }
    }

    /// Extras geram conteúdo quando a pergunta pede; caso contrário só repertório.
    private Candidato? ResponderConteudo(string texto) {
        // The data's Extra mode chooses the generator. "cristal" tries the chart first and uses
        // the calculation only when the chart returns null.
        var extra = _dados.Extra switch {
            "grafico" => RowerExtras.TentarGerarGrafico(texto),
            "calculo" => RowerExtras.TentarPensarCalculo(texto),
            "cristal" => RowerExtras.TentarGerarGrafico(texto) ?? RowerExtras.TentarPensarCalculo(texto),
            _ => null
        };
        // Generated text becomes a single-variant candidate with no memory and no options, so it
        // can never become the focus.
        return extra is not null ? new Candidato(new[] { extra }) : BuscarEmItens(texto);
    }

    private static string PreencherNome(string msg, string nomeSeguro) => msg.Replace("${nomeIA}", nomeSeguro, StringComparison.Ordinal);

    /// <summary>
    /// A reading plan takes precedence over the variants. The name is filled before preferences
    /// run, so the prefix and emoji rules see the final text. Without comPrefixo, as for an answer
    /// placed after a greeting, the prefix is left out.
    /// </summary>
    private string Finalizar(Candidato c, string nomeSeguro, bool comPrefixo = true) {
        var bruta = c.Leitura is not null ? MontarLeitura(c.Leitura) : Sortear(c.Variantes)!;
        string original = AplicarPreferencias(PreencherNome(bruta, nomeSeguro), comPrefixo);
        var t = original.Trim();
        // A leading [md] marker, which AplicarPreferencias keeps, sends the rest through the
        // markdown converter. Otherwise the untrimmed text is returned.
        return t.StartsWith("[md]", StringComparison.Ordinal) ? _converterMarkdown(t[4..].Trim()) : original;
    }

    /// <summary>
    /// Only memory lines of the plan's type are considered. The first rule, in order, whose prefix
    /// begins any such line decides the case. A non-empty rule text becomes the case key, while an
    /// empty one takes the rest of the line, so prefix "gosto de " over "gosto de azul" gives
    /// "azul".
    /// </summary>
    private string MontarLeitura(ItemLeitura l) {
        var linhas = LinhasDaMemoria();
        var caso = "";
        try {
            var func = linhas.Where(x => x.Tipo == l.Tipo).ToList();
            foreach (var (prefixo, texto) in l.Regras) {
                var linha = func.FirstOrDefault(x => x.Texto.StartsWith(prefixo, StringComparison.Ordinal));
                if (linha is not null) { caso = texto.Length > 0 ? texto : linha.Texto[prefixo.Length..].Trim(); break; }
            }
        } catch { caso = ""; }

        // The win11 classifier ignores the rule result and composes its own staged answer.
        if (l.Classificador == "win11") return l.Antes + l.Cab + MontarWin11(l, linhas);
        // An unmatched or empty case falls back to the plan's Padrao text.
        return l.Antes + l.Cab + "<div class=\"mem-resposta\">" + (l.Casos.TryGetValue(caso, out var msg) ? msg : l.Padrao) + "</div>";
    }

    /// <summary>
    /// A missing memory, or one that throws, is treated as having no lines.
    /// </summary>
    private IReadOnlyList<FuncaoMemoria> LinhasDaMemoria() { try { return _memoria?.Funcoes() ?? Array.Empty<FuncaoMemoria>(); } catch { return Array.Empty<FuncaoMemoria>(); } }

    /// <summary>
    /// Maps a free-text CPU name to a verdict key that also serves as a case key in the plan. The
    /// checks run from the most specific name to the most general.
    /// </summary>
    private static string VeredictoCpuWin11(string texto) {
        var t = texto.ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(t)) return "none";
        if (Regex.IsMatch(t, @"core\s*ultra")) return "ultra_ok";
        if (Regex.IsMatch(t, @"ryzen\s*ai")) return "ryzen_ok";
        // Matches Intel iN model numbers of three to five digits; for example, "i5-8250u" captures
        // 8250.
        var intel = Regex.Match(t, @"\bi[3579][\s-]*([0-9]{3,5})");
        if (intel.Success) {
            // The 7820HQ gets its own verdict before the number rule, which would otherwise reject
            // it for being below 8000.
            if (t.Contains("7820hq", StringComparison.Ordinal)) return "ex_7820";
            var numero = int.Parse(intel.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Numbers below 8000 are rejected unless they lie in 1000–1999. So "i7 7700" gives
            // intel_no, "i5-1135g7" captures 1135 and gives intel_ok, "i3 530" gives intel_no, and
            // "i7-12700" gives intel_ok.
            if (numero < 8000 && (numero < 1000 || numero > 1999)) return "intel_no";
            return "intel_ok";
        }
        if (Regex.IsMatch(t, @"core\s*[3579]\s*[0-9]{3}")) return "core_novo_ok";
        // Matches four-digit Ryzen models, optionally after Threadripper, a tier digit or PRO. For
        // example, "ryzen 5 3600" gives ryzen_ok, while "ryzen 7 1700" gives ryzen_no.
        var amd = Regex.Match(t, @"ryzen\s*(?:threadripper\s*)?(?:[3579]\s*)?(?:pro\s*)?([0-9]{4})");
        if (amd.Success) return int.Parse(amd.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) < 2000 ? "ryzen_no" : "ryzen_ok";
        // Core 2 names are rejected; anything else is desconhecido.
        if (Regex.IsMatch(t, @"core\s*2")) return "intel_no";
        return "desconhecido";
    }

    /// <summary>
    /// Reads the remembered "tenho" lines: the CPU comes from a line starting with "um CPU ", and
    /// the RAM size from a line ending in "GB de RAM".
    /// </summary>
    private static string MontarWin11(ItemLeitura l, IReadOnlyList<FuncaoMemoria> linhas) {
        var cpu = linhas.FirstOrDefault(x => x.Tipo == "tenho" && x.Texto.StartsWith("um CPU ", StringComparison.Ordinal))?.Texto;
        cpu = cpu is not null ? cpu["um CPU ".Length..].Trim() : "";
        var mem = linhas.FirstOrDefault(x => x.Tipo == "tenho" && Regex.IsMatch(x.Texto, @"GB de RAM\s*$", RegexOptions.IgnoreCase))?.Texto;
        // Takes the first number before "gb", accepting either a comma or a dot as the decimal
        // separator.
        var ram = mem is not null ? Regex.Match(mem, @"([0-9]+(?:[.,][0-9]+)?)\s*gb", RegexOptions.IgnoreCase) : null;
        var vCpu = cpu.Length > 0 ? VeredictoCpuWin11(cpu) : "none";
        var vRam = "ram_none";
        string ramGb = "";
        if (ram is not null && ram.Success) {
            ramGb = ram.Groups[1].Value;
            // A comma is turned into a dot before invariant parsing. 4 GB or more is ram_ok, so "8
            // GB de RAM" passes and "3,5 GB de RAM" (3.5) fails.
            vRam = (double.TryParse(ramGb.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var gb) ? gb : 0) >= 4 ? "ram_ok" : "ram_no";
        }
        var cpuBom = vCpu.EndsWith("_ok", StringComparison.Ordinal);
        // Any rejecting CPU verdict, the 7820HQ, or too little RAM gives fim_nao. An accepted CPU
        // with enough RAM gives fim_sim. Everything else gives fim_talvez, including an unknown or
        // missing CPU and missing RAM.
        var final = vCpu.EndsWith("_no", StringComparison.Ordinal) || vCpu == "ex_7820" || vRam == "ram_no" ? "fim_nao" : cpuBom && vRam == "ram_ok" ? "fim_sim" : "fim_talvez";

        var casos = l.Casos;
        // Missing case texts render as empty.
        string Caso(string n) => casos.TryGetValue(n, out var v) ? v : "";
        // Case texts may contain {cpu} and {ram}, which are replaced with the escaped remembered
        // values.
        string Sub(string n) => n.Replace("{cpu}", EscaparHtml(cpu), StringComparison.Ordinal).Replace("{ram}", EscaparHtml(ramGb), StringComparison.Ordinal);
        string Parte(string html, string d) => "<div class=\"mem-resposta\" style=\"--d:" + d + "\">" + Sub(html) + "</div>";

        // The header is reused as a delayed question block. This only takes effect when Cab
        // contains exactly that opening div string.
        var pergunta = l.Cab.Replace("<div class=\"mem-leitura\">", "<div class=\"mem-leitura mem-depois\" style=\"--d:2.8s\">", StringComparison.Ordinal);
        // Output order is the CPU verdict at 0s, then the question header and RAM verdict at 2.8s,
        // then the conclusion at 3.5s. A CPU verdict without its own case uses the desconhecido
        // text.
        return Parte(casos.TryGetValue(vCpu, out var banco) ? banco : Caso("desconhecido"), "0s")
             + pergunta
             + Parte(Caso(vRam), "2.8s")
             + Parte(Caso(final), "3.5s");
    }

    private sealed class Preferencias {
        public bool SemEmoji, PoucosEmojis, Amigavel;
        public string Prefixo = "";
        /// <summary>
        /// True when nothing would change the text, which lets AplicarPreferencias return early.
        /// </summary>
        public bool Nenhuma => !SemEmoji && !PoucosEmojis && !Amigavel && Prefixo.Length == 0;
    }

    /// <summary>
    /// Rebuilt from memory on every call, so newly stored preferences apply to the next reply. A
    /// later prefix line overrides an earlier one.
    /// </summary>
    private Preferencias LerPreferencias() {
        var pref = new Preferencias();
        foreach (var c in LinhasDaMemoria()) {
            var texto = c.Texto.Trim();
            // "fale" lines choose emoji handling by their parameter, and a "com" line of the form
            // "no início: X" sets X as the prefix. A "quero"/"seja" line mentioning amigável, with
            // or without the accent, turns on word simplification.
            if (c.Tipo == "fale") {
                if (c.Param == "com nenhum(a)" && texto.Contains("emoji", StringComparison.OrdinalIgnoreCase)) pref.SemEmoji = true;
                else if (c.Param == "menos" && texto.Contains("emoji", StringComparison.OrdinalIgnoreCase)) pref.PoucosEmojis = true;
                else if (c.Param == "com") { var m = RegexNoInicio.Match(texto); if (m.Success) { var p = m.Groups[1].Value.Trim(); if (p.Length > 0) pref.Prefixo = p; } }
            } else if (c.Tipo == "quero" && c.Param == "seja" && Regex.IsMatch(texto, "amig[aá]vel", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) pref.Amigavel = true;
        }
        return pref;
    }

    /// Replace sequencial que preserva o separador no meio; <paramref name="naSeparada"/> nulo repete o separador como está.
    private static string MapearPartes(string texto, Regex separador, Func<string, string> naParte, Func<string, string>? naSeparada = null) {
        // Walks separator matches left to right, passing the text between matches to naParte and
        // each match to naSeparada, so a stateful naSeparada sees them in order. For example,
        // "a<b>c" split by tags calls naParte on "a", passes the tag through, then calls naParte
        // on "c". Empty gaps are passed to naParte too.
        var r = new StringBuilder(); int pos = 0;
        foreach (Match m in separador.Matches(texto)) {
            r.Append(naParte(texto[pos..m.Index]));
            r.Append(naSeparada is not null ? naSeparada(m.Value) : m.Value);
            pos = m.Index + m.Length;
        }
        r.Append(naParte(texto[pos..]));
        return r.ToString();
    }

    /// Aplica <paramref name="f"/> só no texto visível de <paramref name="texto"/>, preservando blocos de código e código inline intactos.
    private static string TransformarForaDoCodigo(string texto, Func<string, string> f) => MapearPartes(texto, RegexBlocoCodigo, parte => {
        // Pre blocks and code fences act as outer separators, so they pass through untouched.
        // Inside each remaining part, the counter tracks open code elements and restarts at zero
        // for each part.
        int emCodigo = 0;
        // Text between tags is transformed only while no code element is open; tags are returned
        // unchanged. For "oi <code>x</code>", "oi " is transformed and "x" is not.
        return MapearPartes(parte, RegexTag, seg => emCodigo > 0 ? seg : f(seg), tag => {
            // The opening must be "<code" followed by whitespace or a closing bracket, so longer
            // tag names beginning with code are not counted. Closings at zero are ignored.
            if (RegexAbreCode.IsMatch(tag)) emCodigo++; else if (tag.StartsWith("</code>", StringComparison.OrdinalIgnoreCase) && emCodigo > 0) emCodigo--;
            return tag;
        });
    });

    /// <summary>
    /// Group 1 keeps the preceding non-letter or the start of the text. The word is looked up in
    /// lowercase in PalavrasSimples.Mapa, and unknown words stay as written.
    /// </summary>
    private static string SimplificarPalavras(string seg) => RegexPalavrasSimples.Replace(seg, m => {
        if (!PalavrasSimples.Mapa.TryGetValue(m.Groups[2].Value.ToLowerInvariant(), out var simples)) return m.Value;
        // An uppercase first letter is carried over to the replacement's first letter; the rest of
        // the replacement is used as stored.
        return m.Groups[1].Value + (char.IsUpper(m.Groups[2].Value[0]) ? char.ToUpperInvariant(simples[0]) + simples[1..] : simples);
    });

    /// Fora de blocos e código inline: simplifica palavras, remove ou dosa emojis e, com <paramref name="comPrefixo"/>, acrescenta o prefixo.
    private string AplicarPreferencias(string original, bool comPrefixo = true) {
        if (!_aplicaPreferencias) return original;
        var pref = LerPreferencias();
        if (pref.Nenhuma) return original;
        var ehMd = original.TrimStart().StartsWith("[md]", StringComparison.Ordinal);
        // The [md] marker is set aside so the transforms cannot alter it, and it is restored at
        // the end for Finalizar.
        var texto = ehMd ? original.TrimStart().Substring(4).TrimStart() : original;
        if (pref.Amigavel) texto = TransformarForaDoCodigo(texto, SimplificarPalavras);
        // No-emoji wins over few-emoji. Spaces doubled by removal are collapsed to one.
        if (pref.SemEmoji) texto = TransformarForaDoCodigo(texto, s => RegexEspacos.Replace(Emojis.Remover(s, 0, out _), " "));
        else if (pref.PoucosEmojis) {
            // The allowance passed to Emojis.Remover starts at 1 and falls to 0 once the reported
            // count reaches one. Because vistos lives across segments, that allowance is shared by
            // the whole reply.
            int vistos = 0;
            texto = TransformarForaDoCodigo(texto, s => { int r; var limpo = Emojis.Remover(s, Math.Max(0, 1 - vistos), out r); vistos += r; return RegexEspacos.Replace(limpo, " "); });
        }
        // The prefix is added as its own markdown paragraph, or as an escaped HTML paragraph for
        // non-markdown replies.
        if (pref.Prefixo.Length > 0 && comPrefixo) texto = (ehMd ? pref.Prefixo + "\n\n" : "<p>" + EscaparHtml(pref.Prefixo) + "</p>") + texto;
        return (ehMd ? "[md]" : "") + texto;
    }

    private static readonly Regex RegexCifraNumero = new(@"\$[0-9]", RegexOptions.Compiled);

    /// <summary>
    /// Searches items in order, and each item's keys in order, returning the first hit. For each
    /// key it tries the placeholder regex, then exact equality, then a whole-word or prefix match.
    /// Only when nothing hits and aproximar is set does a fuzzy pass run.
    /// </summary>
    Candidato? BuscarEmItens(string pergunta, List<ItemCompilado>? lista = null, bool aproximar = true) {
        // True only for the top-level search, which is the only case where the 23 models'
        // first-item prefix rule applies.
        var buscaNoTopo = lista is null;
        lista ??= _compilados;
        var perguntaNorm = NormalizarTexto(PrepararNumeros(pergunta));
        foreach (var item in lista) {
            foreach (var chave in item.Chaves) {
                if (chave.Regex is { } rx) {
                    var m = rx.Match(perguntaNorm);
                    if (m.Success) {
                        // Takes the normalized text before the first placeholder; its word count
                        // is how many words of the original question to skip. For key "meu nome e
                        // $1" and question "Meu nome é João.", three words are skipped and "João"
                        // is kept with its accent and case, minus the trailing punctuation.
                        var prefixo = chave.Norm[..chave.Norm.IndexOf('$')].Trim();
                        var qtdPal = prefixo.Length == 0 ? 0 : RegexEspacosBrancos.Split(prefixo).Length;
                        var trechoOriginal = string.Join(" ", RegexEspacosBrancos.Split(pergunta.Trim()).Skip(qtdPal)).TrimEnd('.', '!', '?', ',', ';', ':').Trim();
                        // The original tail is used only for a single placeholder at the end of
                        // the key. Otherwise the values come from the regex groups of the
                        // normalized question.
                        var valores = chave.Placeholders.Select((_, idx) =>
                            (chave.Placeholders.Count == 1 && trechoOriginal.Length > 0 && chave.Norm.EndsWith(chave.Placeholders[0], StringComparison.Ordinal))
                                ? trechoOriginal
                                : m.Groups[idx + 1].Value.Trim()).ToList();
                        // Values are HTML-escaped into each variant. A variant with no placeholder
                        // but at least one value gets the first value in place of ${nomeIA},
                        // before Finalizar fills in the assistant name.
                        var variantesPre = item.Candidato.Variantes.Select(b => {
                            var recebeu = chave.Placeholders.Any(p => b.Contains(p, StringComparison.Ordinal));
                            var r = b;
                            for (int i = 0; i < chave.Placeholders.Count; i++) r = r.Replace(chave.Placeholders[i], EscaparHtml(valores[i]), StringComparison.Ordinal);
                            if (!recebeu && valores.Count > 0) r = r.Replace("${nomeIA}", EscaparHtml(valores[0]), StringComparison.Ordinal);
                            return r;
                        }).ToList();
                        UltimoCasamento = "regex: " + chave.Norm;
                        // A new Candidato is returned, so it is never a key of _opcoesDoItem and a
                        // placeholder match cannot set the focus.
                        return new Candidato(variantesPre, item.Candidato.Memoria, item.Candidato.Leitura, valores);
                    }
                }
                if (perguntaNorm == chave.Norm) { UltimoCasamento = "exata: " + chave.Norm; return item.Candidato; }
                // Free items match the key as a whole word anywhere in the question. Anchored
                // items, and in the 23 models the first top-level item, need the key at the start
                // followed by a space or the end, so key "oi" matches "oi tudo" but not "entao
                // oi".
                var casa = !item.Ancorado && (!(_modelo23 && buscaNoTopo) || item != _compilados[0])
                    ? PalavraInteiraNoTexto(perguntaNorm, chave.Norm)
                    : perguntaNorm.StartsWith(chave.Norm, StringComparison.Ordinal) &&
                      (perguntaNorm.Length == chave.Norm.Length || perguntaNorm[chave.Norm.Length] == ' ');
                if (casa) { UltimoCasamento = "palavra: " + chave.Norm; return item.Candidato; }
            }
        }
        // Focus searches stop here without fuzzy matching.
        if (!aproximar) return null;
        // For the 23 models the allowed distance shrinks on short questions: length 2 gives 0,
        // length 7 gives 2, and length 9 or more gives 3. Other models always allow 3.
        int limite = _modelo23 ? Math.Min(3, perguntaNorm.Length / 3) : 3;
        // Starting a quarter above the limit accepts a distance equal to it; with limit 1,
        // distance 1 passes but 1.5 does not.
        Candidato? melhor = null; double melhorDist = limite + 0.25;
        foreach (var item in lista)
            foreach (var chave in item.Chaves) {
                // Placeholder keys are skipped, as are keys whose length differs from the question
                // by more than three.
                if (chave.Norm.Contains('$') || Math.Abs(perguntaNorm.Length - chave.Norm.Length) > 3) continue;
                // The current best is passed as the cutoff so hopeless comparisons stop early. The
                // strict comparison keeps the earliest key on ties.
                var d = DistanciaLevenshtein(perguntaNorm, chave.Norm, melhorDist);
                if (d < melhorDist) { melhorDist = d; melhor = item.Candidato; UltimoCasamento = "aproximada(" + d.ToString(System.Globalization.CultureInfo.InvariantCulture) + "): " + chave.Norm; }
            }
        return melhor;
    }

    /// <summary>
    /// Lowercases the text, decomposes accents and drops the marks, then keeps only ASCII letters,
    /// digits, underscore, whitespace, #, $ and +. So "Olá, C#!" becomes "ola c#", and letters that
    /// do not decompose to ASCII are dropped.
    /// </summary>
    public static string NormalizarTexto(string texto)
        => new string(texto.ToLowerInvariant().Normalize(NormalizationForm.FormD)
             .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark) &&
                         (EhPalavra(c) || c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '#' or '$' or '+')).ToArray()).Trim();

    private static bool EhPalavra(char c) => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_';

    /// <summary>
    /// Treats each end of the key like a regex word boundary. Where the key's edge character is a
    /// word character, the neighbour must not be one; where the edge is not a word character, the
    /// neighbour must be one. So "c++" matches only when a word character follows it.
    /// </summary>
    public static bool PalavraInteiraNoTexto(string texto, string palavra) {
        // An empty key matches any text that contains a word character.
        if (palavra.Length == 0) return texto.Any(EhPalavra);
        int pos = 0;
        while (true) {
            var i = texto.IndexOf(palavra, pos, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            var fim = i + palavra.Length;
            bool aberto = i > 0 && EhPalavra(texto[i - 1]), inicioPalavra = EhPalavra(palavra[0]),
                 fimPalavra = EhPalavra(palavra[^1]), fechado = fim < texto.Length && EhPalavra(texto[fim]);
            if (aberto != inicioPalavra && fimPalavra != fechado) return true;
            pos = i + 1;
        }
    }

    /// <summary>
    /// Computes a two-row edit distance where any substitution involving #, + or @ costs 0.5, so
    /// "c#" and "c+" are 0.5 apart. Insertions and deletions cost 1.
    /// </summary>
    public static double DistanciaLevenshtein(string a, string b, double limite = double.PositiveInfinity) {
        int n = a.Length, m = b.Length;
        var prev = new double[m + 1]; var cur = new double[m + 1];
        for (int j = 0; j <= m; j++) prev[j] = j;
        for (int i = 1; i <= n; i++) {
            cur[0] = i;
            var rowMin = cur[0]; char ca = a[i - 1];
            for (int j = 1; j <= m; j++) {
                char cb = b[j - 1];
                double sub = ca == cb ? 0 : ((ca is '#' or '+' or '@') || (cb is '#' or '+' or '@')) ? 0.5 : 1;
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + sub);
                if (cur[j] < rowMin) rowMin = cur[j];
            }
            // Once every cell of a row reaches limite, the final distance cannot be lower, so that
            // row minimum is returned as a value of at least limite.
            if (rowMin >= limite) return rowMin;
            (prev, cur) = (cur, prev);
        }
        return prev[m];
    }

    private static readonly Regex RegexEspeciaisJs = new(@"[.*+?^${}()|\[\]\\]", RegexOptions.Compiled);
    /// <summary>
    /// Backslash-escapes regex metacharacters so a greeting is matched literally.
    /// </summary>
    static string EscaparRegexJs(string s) => RegexEspeciaisJs.Replace(s, m => "\\" + m.Value);

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards are not escaped a second
    /// time.
    /// </summary>
    public static string EscaparHtml(string s) => s.Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal).Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal).Replace("'", "&#39;", StringComparison.Ordinal);

    /// <summary>
    /// Normalizes a key and, when it has $n placeholders, builds a case-insensitive regex anchored
    /// at both ends. The regex has one greedy capture group per placeholder and escaped literal
    /// parts, so the whole question must fit the key.
    /// </summary>
    private static ChaveCompilada CompilarChave(string chave) {
        var norm = NormalizarTexto(chave);
        var placeholders = RegexPlaceholder.Matches(norm).Select(m => m.Value).ToList();
        Regex? regex = null;
        if (placeholders.Count > 0) regex = new Regex("^" + string.Join("(.+)", RegexPlaceholder.Split(norm).Select(Regex.Escape)) + @"\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return new ChaveCompilada { Norm = norm, Placeholders = placeholders, Regex = regex };
    }

    private static readonly Regex RegexEspacosBrancos = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex RegexEspacos = new(" {2,}", RegexOptions.Compiled);
    /// <summary>
    /// Lazy, so each pre block or code fence ends at its first closing.
    /// </summary>
    private static readonly Regex RegexBlocoCodigo = new(@"<pre[\s\S]*?</pre>|```[\s\S]*?```", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex RegexTag = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex RegexAbreCode = new(@"^<code[\s>]", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "no início: X", with or without the accent, and strips surrounding straight or curly
    /// quotes from X.
    /// </summary>
    private static readonly Regex RegexNoInicio = new(@"^no\s+in[ií]cio\s*:\s*[""“”']?(.+?)[""“”']?\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex RegexPlaceholder = new(@"\$[0-9]+", RegexOptions.Compiled);
    /// <summary>
    /// Keys are sorted longest first so a key that is a prefix of another does not win. The
    /// lookahead rejects a match that is followed by a letter.
    /// </summary>
    private static readonly Regex RegexPalavrasSimples = new(@"(^|[^\p{L}])(" + string.Join("|", PalavrasSimples.Mapa.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")(?!\p{L})", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Compila Foco no mesmo lugar que Opcoes, criando o vínculo Candidato→Opcoes que o fim de foco usa.
    void RegistrarOpcoes(ItemRower item, ItemCompilado compilado) {
        // Only items with a Foco get an option list. Options are compiled and registered
        // recursively, and closing options are recorded by their compiled candidate.
        if (item.Foco is not null) _opcoesDoItem[compilado.Candidato] = item.Opcoes.Select(o => { var c = CompilarItem(o); if (o.FimFoco) _opcoesFimFoco.Add(c.Candidato); RegistrarOpcoes(o, c); return c; }).ToList();
    }

    /// Resposta renderizada; <see cref="Leitura"/> leva o plano para resposta de leitura, Memoria lembra, Valores preenchem placeholders.
    private sealed class Candidato {
        public IReadOnlyList<string> Variantes { get; }
        public ItemMemoria? Memoria { get; }
        public ItemLeitura? Leitura { get; }
        public IReadOnlyList<string> Valores { get; }
        public Candidato(IReadOnlyList<string> variantes, ItemMemoria? memoria = null, ItemLeitura? leitura = null, IReadOnlyList<string>? valores = null) {
            Variantes = variantes; Memoria = memoria; Leitura = leitura; Valores = valores ?? Array.Empty<string>();
        }
        /// Falso indica resposta vazia; nunca pode entrar no foco nem no lembrar.
        public bool Falso => Variantes.Count == 0 || Variantes.All(string.IsNullOrWhiteSpace);
    }

    private sealed class ItemCompilado {
        public required List<ChaveCompilada> Chaves { get; init; }
        public required Candidato Candidato { get; init; }
        public bool Ancorado { get; init; }
    }

    /// <summary>
    /// Norm is the normalized key; Regex is set only when Placeholders is non-empty.
    /// </summary>
    private sealed class ChaveCompilada {
        public required string Norm { get; init; }
        public required List<string> Placeholders { get; init; }
        public Regex? Regex { get; init; }
    }
}
