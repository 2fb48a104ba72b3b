/*
 * Reads text aloud through System.Speech, using an enabled Portuguese voice picked the first time
 * one is needed. The synthesizer is created lazily, once, and kept until Dispose. The callback
 * given to Falar is stored and runs once, when its own speech completes or when Parar cancels it.
 * It runs on the WPF dispatcher when an Application exists, otherwise directly.
 */
using System.Speech.Synthesis;
using QuaraRo.Rower;

namespace QuaraRo.Services;

/// <summary>
/// Ouvir a resposta em voz alta (botão de alto-falante da bolha do Meltevel).
/// Usa o SAPI do Windows (System.Speech): a lista de vozes vem do próprio PC,
/// gratuita (vozes já vêm com o sistema) e funciona sem internet. Só português
/// (pt-BR preferida) — se o usuário não tem voz em português instalada, o app esconde
/// o botão em vez de falar com a voz errada.
/// </summary>
public sealed class Voz : IDisposable
{
    private SpeechSynthesizer? _sintetizador;
    private Action? _aoTerminar;
    /// <summary>A fala em curso; a conclusão de uma fala já cancelada não a encerra.</summary>
    private Prompt? _falando;
    /// <summary>
    /// Set before the try, so a failing synthesizer creation is never retried.
    /// </summary>
    private bool _procurouVoz;
    private bool _temVoz;

    /// <summary>Se o PC tem voz em português (pt-BR preferida). Mede uma vez e guarda.</summary>
    public bool TemVozEmPortugues
    {
        get
        {
            Preparar();
            return _temVoz;
        }
    }

    private void Preparar()
    {
        if (_procurouVoz) return;
        _procurouVoz = true;
        try
        {
            _sintetizador = new SpeechSynthesizer();
            // Qualquer pt-* (pt-BR, pt-PT…), habilitada. Preferência pelo pt-BR puro;
            // se o PC só tem a pt-PT, toca com ela mesmo.
            var vozes = _sintetizador.GetInstalledVoices()
                .Where(v => v.Enabled)
                .Select(v => v.VoiceInfo)
                .Where(v => v.Culture.TwoLetterISOLanguageName == "pt")
                .ToList();
            // An exact pt-BR voice wins; otherwise the first other pt-* voice is used.
            var escolhida = vozes.FirstOrDefault(v => v.Culture.Name.Equals("pt-BR", StringComparison.OrdinalIgnoreCase))
                            ?? vozes.FirstOrDefault();
            if (escolhida != null)
            {
                _sintetizador.SelectVoice(escolhida.Name);
                _temVoz = true;
            }

            // Attached even when no voice was chosen; only the completion of the current speech
            // ends in Terminou, since a cancelled one may report it after a new one started.
            _sintetizador.SpeakCompleted += (_, e) => { if (e.Prompt == _falando) Terminou(); };
        }
        catch
        {
            // The synthesizer may stay non-null here, which is why Falar checks both _temVoz and
            // _sintetizador.
            _temVoz = false; // sem SAPI: o botão nem aparece
        }
    }

    /// <summary>Fala o texto, descartando emojis e marcas (`, • e |). Para a fala
    /// anterior antes. Devolve se vai falar; <paramref name="aoTerminar"/> roda ao fim
    /// (ou ao parar).</summary>
    public bool Falar(string texto, Action? aoTerminar)
    {
        // Parar runs the previous callback before the new one is stored, so callbacks never mix
        // between calls.
        Parar();
        if (!TemVozEmPortugues || _sintetizador == null) return false;
        string limpo = Limpar(texto);
        // Text made only of emojis and marks leaves nothing to speak, so no callback is stored.
        if (limpo.Length == 0) return false;
        _aoTerminar = aoTerminar;
        try
        {
            _falando = _sintetizador.SpeakAsync(limpo);
            return true;
        }
        catch
        {
            // The callback is dropped so a failed start never reports completion later.
            _aoTerminar = null;
            return false;
        }
    }

    public void Parar()
    {
        if (_sintetizador == null) return;
        try { _sintetizador.SpeakAsyncCancelAll(); } catch { }
        // SpeakCompleted of the cancelled speech may still fire after the cancel; it is not the
        // current speech, so it runs no callback, not even the next Falar's.
        Terminou();
    }

    private void Terminou()
    {
        // Taken and cleared before it is invoked, so a second call to Terminou finds nothing to
        // run.
        var aoTerminar = _aoTerminar;
        _aoTerminar = null;
        var app = System.Windows.Application.Current;
        if (aoTerminar == null) return;
        if (app != null) app.Dispatcher.BeginInvoke(aoTerminar);
        else aoTerminar();
    }

    private static string Limpar(string texto)
    {
        // Bullets and pipes become commas and backticks are dropped, so those marks are not
        // spoken.
        string limpo = Emojis.Remover(texto, 0, out _).Replace("•", ",").Replace("|", ",").Replace("`", "");
        return limpo.Trim();
    }

    public void Dispose()
    {
        try { _sintetizador?.Dispose(); } catch { }
    }
}
