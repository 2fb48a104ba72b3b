/*
 * One chat message. Authorship, type, text and time are serialized, while the JsonIgnore display
 * flags only raise notifications through Definir. The derived texts come from _texto, and the
 * plain-text form is cached until the text changes.
 */
using System;
using System.Text.Json.Serialization;
using QuaraRo.ViewModels;

namespace QuaraRo.Models;

public class Mensagem : ObservableObject
{
    public bool DoUsuario { get; set; }

    private string _texto = "";

    [JsonIgnore]
    public bool Escrevendo { get => _escrevendo; set => Definir(ref _escrevendo, value); }
    private bool _escrevendo;

    [JsonIgnore]
    public bool Parar { get => _parar; set => Definir(ref _parar, value); }
    private bool _parar;

    [JsonIgnore]
    public string TextoCortado { get => ""; set { if (!string.IsNullOrEmpty(value)) { _texto = value; _textoPuro = null; } } }

    public string Tipo { get; set; } = "";

    public string Texto
    {
        get => _texto;
        set
        {
            // When Definir reports no change, the cache and the dependent text stay as they are.
            if (!Definir(ref _texto, value)) return;
            _textoPuro = null;
            Avisar(nameof(TextoMeltevel));
        }
    }

    [JsonIgnore]
    public string TextoMeltevel => DoUsuario || Tipo != "" ? "" : _texto;

    [JsonIgnore]
    public string TextoMarcador
    {
        get
        {
            // Text "a\nb\n\nc" gives three entries, so the marker reads "resumo de 3 perguntas".
            if (Tipo != Services.JanelaContexto.TipoCompactada) return "";
            var perguntas = _texto.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            int tokens = Services.JanelaContexto.Tokens("Resumo da conversa: " + string.Join(" | ", perguntas));
            return $"— Conversa compactada · resumo de {perguntas.Length} " +
                   $"{(perguntas.Length == 1 ? "pergunta" : "perguntas")} guardado (~{tokens:N0} tokens) —";
        }
    }

    private string? _textoPuro;
    [JsonIgnore]
    public string TextoPuro => _textoPuro ??= DoUsuario ? _texto : Render.HtmlTexto.Extrair(_texto, true);

    public DateTime Hora { get; set; } = DateTime.Now;

    [JsonIgnore]
    public bool Digitando { get => _digitando; set => Definir(ref _digitando, value); }
    private bool _digitando;

    [JsonIgnore]
    public bool BuscandoWeb { get => _buscandoWeb; set => Definir(ref _buscandoWeb, value); }
    private bool _buscandoWeb;

    [JsonIgnore]
    public bool Animar { get; set; }

    [JsonIgnore]
    public bool Falando { get => _falando; set => Definir(ref _falando, value); }
    private bool _falando;

    public Mensagem() { }
    /// <summary>
    /// Sets the field directly, so no notification fires.
    /// </summary>
    public Mensagem(bool doUsuario, string texto) { DoUsuario = doUsuario; _texto = texto; }
}
