/*
 * Turns a question for a given model id into an answer, trying cheap fixed checks before the
 * conversation engine. An attachment goes to Python analysis, but only for "deluxe23w". Next come
 * questions about the current model, then Windows actions for that same id, then clock questions
 * for the principal model. Anything left goes to a RowerEngine built from that model's JSON file.
 * Engines are created on first use and cached under one lock, so answering, preloading and flag
 * queries can run on different threads. The optional memory supplies the user's nickname and is
 * handed to every engine.
 */
using System.IO;
using System.Text.RegularExpressions;
using QuaraRo.Models;
using QuaraRo.Rower;

namespace QuaraRo.Services;

/// <summary>
/// O motor é local: Dados/rower/*.json + RowerEngine.
/// Os motores sobem sob demanda (quando o modelo é escolhido), em vez de todos
/// ao ligar a janela — o app abre mais rápido e gasta memória só com o que usa.
/// </summary>
public sealed class MotorRower : IMotorMeltevel
{
    /// <summary>
    /// May be null; the nickname then falls back to "usuário" and engines are built with no memory.
    /// </summary>
    private readonly IMemoriaRower? _memoria;
    private readonly string _pasta;
    /// <summary>
    /// Keyed by model id; an entry exists only after its JSON loaded and the engine was built
    /// without throwing.
    /// </summary>
    private readonly Dictionary<string, RowerEngine> _motores = new();
    /// <summary>
    /// One lock guards the cache and every read or write of an engine's UltimaFoiPadrao flag.
    /// </summary>
    private readonly object _trava = new();

    /// <summary>Transforma a resposta do Meltevel em HTML (Markdown → <p>, <strong>…).</summary>
    public Func<string, string> ConversorMarkdown { get; init; } = MarkdownHtml.Converter;

    public MotorRower(IMemoriaRower? memoria = null, string? pasta = null)
    {
        _memoria = memoria;
        // By default each model id maps to "<id>.json" in Dados/rower beside the executable.
        _pasta = pasta ?? Path.Combine(AppContext.BaseDirectory, "Dados", "rower");
    }

    /// <summary>
    /// The attachment check comes first, so an attached file never reaches the conversation rules.
    /// The flag reset runs before the model, action and clock branches, so a fixed answer never
    /// leaves the previous turn's "default answer" mark set.
    /// </summary>
    public string Responder(string modeloId, string pergunta, string? anexo = null)
    {
        // A leitura de Python não usa as regras de conversa — quem faz o trabalho é o
        // AnaliseDePython.
        if (anexo != null)
            return modeloId == "deluxe23w" ? AnaliseDePython.Responder(pergunta, anexo)
                : "<p>Só o <strong>Rower 2.3 Deluxe W</strong> lê arquivos anexados. Troque de modelo e anexe de novo.</p>";

        // Pergunta nova: a marca de resposta padrão da pergunta anterior não vale mais.
        lock (_trava)
            if (_motores.TryGetValue(modeloId, out var antiga)) antiga.UltimaFoiPadrao = false;

        // Perguntar o modelo: diz qual é o modelo em uso agora.
        // Vem antes do motor de conversa e de qualquer ação do PC — é uma pergunta sobre
        // o app, não um pedido.
        if (EhPerguntaDoModelo(pergunta))
        {
            string atual = Modelo.Todos.FirstOrDefault(m => m.Id == modeloId)?.Nome ?? modeloId;
            return $"Estou usando o {atual}.";
        }

        // Comandos de app e de Windows valem para o Meltevel principal (Deluxe W);
        // os outros modelos são só de conversa.
        if (modeloId == "deluxe23w" && AcoesWindows.Tentar(pergunta) is { } acao) return acao;

        // Hora e data saem do relógio — o banco não conhece o presente. Valem para o
        // principal; os outros seguem para a conversa.
        if (Modelo.Achar(modeloId) is { Principal: true } && EhPerguntaDaHora(pergunta))
            return RespostaDaHora(DateTime.Now);

        // A nickname that is only whitespace counts as absent and becomes "usuário".
        string apelido = _memoria?.Apelido.Trim() ?? "";
        // The first question for a model may load its JSON here; file or JSON errors from loading
        // propagate out of Responder.
        return Motor(modeloId).BuscarResposta(pergunta, apelido.Length == 0 ? "usuário" : apelido);
    }

    /// <summary>
    /// False also when the engine for this id has not been loaded yet.
    /// </summary>
    public bool RespostaFoiPadrao(string modeloId)
    { lock (_trava) return _motores.TryGetValue(modeloId, out var m) && m.UltimaFoiPadrao; }

    public void ResetarFoco()
    { lock (_trava) foreach (var m in _motores.Values) m.ResetarFoco(); }

    /// <summary>Sobe o motor de <paramref name="modeloId"/> em segundo plano.</summary>
    public Task PreCarregarAsync(string modeloId) => Task.Run(() => Motor(modeloId));

    /// <summary>
    /// Loading happens inside the lock, so two threads asking for the same id load it only once,
    /// while other ids wait. A failed load caches nothing, so the next call retries.
    /// </summary>
    public RowerEngine Motor(string modeloId)
    {
        lock (_trava)
        {
            if (_motores.TryGetValue(modeloId, out var m)) return m;
            // Once cached, an engine keeps the converter and memory it was built with.
            var dados = CarregadorRower.Carregar(Path.Combine(_pasta, modeloId + ".json"));
            var motor = new RowerEngine(dados, ConversorMarkdown, _memoria);
            _motores[modeloId] = motor;
            return motor;
        }
    }

    // "que horas são?", "me diz a hora", "qual é o horário agora" — só frases curtas
    // contam (ver EhPerguntaDaHora).
    private static readonly Regex PerguntaHora = new(
        @"\b(que horas|horas sao|qual (e )?a hora|hora (e|eh) agora|me (diz|diga|fala|fale) (a )?hora|horario agora)\b",
        RegexOptions.Compiled);

    /// <summary>Pergunta de hora certa (e nada mais): "que horas são", "qual é a hora",
    /// "me diz a hora", "horário agora". Frase longa nunca é — pode ser de outro assunto.</summary>
    public static bool EhPerguntaDaHora(string pergunta)
    {
        // The pattern is lowercase and unaccented ("horas sao"), so it only matches what
        // NormalizarTexto produces. The 60-character cap is measured after normalization.
        string n = RowerEngine.NormalizarTexto(pergunta);
        return n.Length <= 60 && PerguntaHora.IsMatch(n);
    }

    /// <summary>"Agora são 15:30." + a data por extenso. O relógio do PC, no fuso dele.</summary>
    public static string RespostaDaHora(DateTime agora)
    {
        // The pt-BR culture gives the Portuguese weekday and month names used in the long date.
        var br = new System.Globalization.CultureInfo("pt-BR");
        string data = agora.ToString("dddd, d 'de' MMMM 'de' yyyy", br);
        // HH:mm is a 24-hour clock, so mid-afternoon shows as "15:30", not "3:30".
        return $"<p>Agora são <strong>{agora:HH:mm}</strong>. 🕒</p><p>Hoje é {data}.</p>";
    }

    /// <summary>A pergunta é normalizada: sem acento e sem pontuação, "você"/"voce" viram a
    /// mesma coisa.</summary>
    private static readonly Regex Diacriticos = new(@"\p{Mn}+", RegexOptions.Compiled);
    /// <summary>
    /// Applied after lowercasing and accent stripping, so every remaining non-ASCII or punctuation
    /// character turns into a space.
    /// </summary>
    private static readonly Regex NaoAlfanumerico = new("[^a-z0-9 ]+", RegexOptions.Compiled);
    private static readonly Regex Espacos = new(@"\s+", RegexOptions.Compiled);

    /// <summary>"Falar do modelo": diz qual é o modelo (e nada mais). Reconhece o
    /// assunto (modelo/rower/versão) + uma marca de pergunta (qual/que/diz/fala) —
    /// "o modelo ta lento" não tem pergunta, então não cai aqui.</summary>
    private static readonly Regex FalaDoModelo = new(@"\b(modelo|rower|versao)\b", RegexOptions.Compiled);
    /// <summary>
    /// TemaAntesDeVoce covers phrasing with no question word, where the topic comes before the
    /// addressee, as in "versao que vc usa".
    /// </summary>
    private static readonly Regex PalavraDePergunta = new(@"\b(qual|que|quais|me diz|diga|fala|me fala|me diga)\b", RegexOptions.Compiled);
    private static readonly Regex TemaAntesDeVoce = new(@"\b(modelo|rower|versao)\b.*\b(voce|vc|tu)\b", RegexOptions.Compiled);
    /// <summary>
    /// Requires the phrase to be aimed at the assistant or at what is in use, which rules out
    /// remarks about some other model.
    /// </summary>
    private static readonly Regex ParaEla = new(@"\b(voce|vc|tu|meltevel|seu|sua|usando|usa|utiliza|roda|rodando|esta|ta)\b", RegexOptions.Compiled);
    /// <summary>
    /// Rejects "modelo de"/"versao de", so "qual modelo de carro voce usa" is not treated as a
    /// model question.
    /// </summary>
    private static readonly Regex ModeloDe = new(@"\b(modelo|versao)\s+de\b", RegexOptions.Compiled);

    /// <summary>Pergunta sobre qual modelo está em uso: "Qual modelo?", "qual versão
    /// você usa?", "me diz o modelo que tu ta usando". Frase longa nunca é — evita
    /// falso positivo em conversa normal.</summary>
    public static bool EhPerguntaDoModelo(string pergunta)
    {
        // FormD splits accented letters into base letter plus combining mark, and \p{Mn} removes
        // the marks: "Qual versão você usa?" becomes "qual versao voce usa?".
        string n = Diacriticos.Replace(pergunta.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD), "");
        // Continuing the example: "qual versao voce usa". Fala matches "versao", PalavraDePergunta
        // matches "qual", ParaEla matches "voce" and "usa", so the answer is true.
        n = Espacos.Replace(NaoAlfanumerico.Replace(n, " "), " ").Trim();
        // The 90-character cap is counted after cleanup; empty input is rejected so the patterns
        // never run on it.
        if (n.Length == 0 || n.Length > 90) return false;   // frase longa = outro assunto
        bool fala = FalaDoModelo.IsMatch(n);
        bool ehPergunta = PalavraDePergunta.IsMatch(n) || TemaAntesDeVoce.IsMatch(n);
        bool paraEla = ParaEla.IsMatch(n);
        return fala && ehPergunta && paraEla && !ModeloDe.IsMatch(n);
    }
}
