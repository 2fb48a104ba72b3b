/*
 * Keeps the user's preference memory, a nickname plus up to 60 typed lines, in memoria.json and
 * offers it to Rower through Funcoes and Lembrar. There are two copies: _linhas, guarded by _trava
 * and usable from any thread, and Editaveis, the observable rows the screen binds to. Edits on
 * screen are copied from Editaveis into _linhas and saved at once. Lembrar changes _linhas, saves,
 * and then rebuilds Editaveis. Tipos is the fixed set of allowed types and supplies labels,
 * parameter choices and hints.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuaraRo.Rower;
using QuaraRo.ViewModels;

namespace QuaraRo.Services;

/// Uma linha de memória editável na tela: tipo, parâmetro e texto.
public sealed class FuncaoEditavel : ObservableObject
{
    private string _param;
    private string _texto;

    public string Tipo { get; }

    public FuncaoEditavel(string tipo, string param, string texto)
    {
        Tipo = tipo;
        _param = param;
        _texto = texto;
    }

    public string Param
    {
        get => _param;
        set => Definir(ref _param, value);
    }

    public string Texto
    {
        get => _texto;
        set => Definir(ref _texto, value);
    }

    /// <summary>
    /// These look up Tipos directly, so a row's Tipo must be a key there. Rows are only built from
    /// types that Carregar or Lembrar checked or that Adicionar looked up.
    /// </summary>
    public string Rotulo => MemoriaMeltevel.Tipos[Tipo].Rotulo;
    public IReadOnlyList<string>? Params => MemoriaMeltevel.Tipos[Tipo].Params;
    public bool TemParams => Params != null;
    public string Dica => MemoriaMeltevel.Tipos[Tipo].Exemplo;
}

/// Memória da Meltevel: três rotulações, persistidas e entregues à Rower.
public sealed class MemoriaMeltevel : ObservableObject, Rower.IMemoriaRower
{
    private const int MaxLinhas = 60;
    private const int MaxApelido = 60;
    private const int MaxTexto = 120;

    /// Rótulo + parâmetros possíveis + exemplo da dica no cartão.
    public sealed record TipoMemoria(string Rotulo, IReadOnlyList<string>? Params, string Exemplo);

    /// <summary>
    /// A null Params means the type takes no parameter. Otherwise the first entry is the default
    /// param used by Lembrar and Adicionar.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, TipoMemoria> Tipos =
        new Dictionary<string, TipoMemoria>
        {
            ["tenho"] = new("Eu tenho:", null, "um Intel i7-6700"),
            ["quero"] = new("Quero que a Meltevel:", new[] { "seja", "não seja", "fale no modo" }, "amigável"),
            ["fale"]  = new("Meltevel fale:", new[] { "com", "mais", "menos", "com nenhum(a)" }, "emojis"),
        };

    public ObservableCollection<FuncaoEditavel> Editaveis { get; } = new();

    /// Pasta injetável (mesmo padrão do Configuracao): sem pasta, usa
    /// Pasta/"memoria.json"; os testes injetam uma pasta temporária e não tocam o
    /// arquivo de produção.
    private readonly string _arquivo;

    public MemoriaMeltevel(string? pasta = null)
    {
        _arquivo = Path.Combine(pasta ?? ArmazenamentoConversas.Pasta, "memoria.json");
        Carregar();
        RecarregarTela();
    }

    // --- leitura pela Rower ----------------------------------------------

    private readonly object _trava = new();
    private readonly List<FuncaoMemoria> _linhas = new();
    private string _apelido = "";

    public string Apelido
    {
        get { lock (_trava) return _apelido; }
        set
        {
            // Null becomes empty and the text is cut to 60 characters before comparing, so setting
            // the same value again neither saves nor notifies.
            value = (value ?? "").Length <= MaxApelido ? value ?? "" : value![..MaxApelido];
            lock (_trava)
            {
                if (_apelido == value) return;
                _apelido = value;
            }
            Salvar();
            Avisar(nameof(Apelido));
        }
    }

    public IReadOnlyList<FuncaoMemoria> Funcoes()
    {
        // The snapshot is taken under the lock, so callers can enumerate it while other threads
        // change the memory.
        lock (_trava) return _linhas.ToList(); // a Rower recebe cópia
    }

    /// Escrita automática da Rower ("me chame de X"): tipo de rotulação declarado
    /// + texto. Só guarda se o tipo existe e o texto não está vazio. Troca do mesmo
    /// assunto substitui em vez de empilhar ("meu nome é X" → "me chame de Y" deixa Y,
    /// não X e Y). Texto acima de 120 caracteres é cortado.
    public void Lembrar(string tipo, string texto, string? substitui)
    {
        if (!Tipos.TryGetValue(tipo, out var t) || string.IsNullOrWhiteSpace(texto)) return;
        lock (_trava)
        {
            // Trechos separados por "|": remove as linhas do mesmo tipo que contenham algum deles.
            var trechos = (substitui ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
            if (trechos.Length > 0)
                _linhas.RemoveAll(f => f.Tipo == tipo && trechos.Any(x => f.Texto.Contains(x, StringComparison.Ordinal)));
            var novo = texto.Length > MaxTexto ? texto[..MaxTexto] : texto;
            // The text is cut before the duplicate check, so two long texts sharing their first
            // 120 characters count as the same line.
            if (!_linhas.Any(f => f.Tipo == tipo && f.Texto == novo))
                _linhas.Add(new FuncaoMemoria(tipo, t.Params?[0] ?? "", novo));
            // The oldest lines sit at the start of the list, so they are dropped first.
            if (_linhas.Count > MaxLinhas) _linhas.RemoveRange(0, _linhas.Count - MaxLinhas);
        }
        Salvar();
        // A tela pode estar aberta: sem isso ela seguia mostrando o que tinha sido
        // carregado quando abriu. Com aplicação WPF, o reload vai para o Dispatcher;
        // fora da UI (testes do console) o reload é direto.
        if (System.Windows.Application.Current is { } app)
            app.Dispatcher.BeginInvoke(RecarregarTela);
        else
            RecarregarTela();
    }

    // --- tela --------------------------------------------------------------

    public FuncaoEditavel Adicionar(string tipo)
    {
        var t = Tipos[tipo];
        // A new row starts with an empty text and the type's default param, and it is saved right
        // away.
        var f = new FuncaoEditavel(tipo, t.Params?[0] ?? "", "");
        f.PropertyChanged += AoEditar;
        Editaveis.Add(f);
        SincronizarDaTela();
        return f;
    }

    public void Remover(FuncaoEditavel f)
    {
        f.PropertyChanged -= AoEditar;
        Editaveis.Remove(f);
        SincronizarDaTela();
    }

    private void AoEditar(object? sender, PropertyChangedEventArgs e)
    {
        if (!_carregandoTela) SincronizarDaTela();
    }

    /// True enquanto o CONJUNTO inteiro está sendo recolocado na tela.
    private bool _carregandoTela;

    private void SincronizarDaTela()
    {
        if (_carregandoTela) return; // rebuild do binding: não escreve por cima do arquivo
        lock (_trava)
        {
            // Here the screen is the source of truth: the whole list is replaced from Editaveis,
            // texts are cut to 120 characters, and the result is saved.
            _linhas.Clear();
            foreach (var e in Editaveis)
                _linhas.Add(new FuncaoMemoria(e.Tipo, e.Param,
                    e.Texto.Length > MaxTexto ? e.Texto[..MaxTexto] : e.Texto));
        }
        Salvar();
    }

    public void AtualizarEditaveis() => RecarregarTela();

    private void RecarregarTela()
    {
        // Held for the whole rebuild so property changes on the new rows do not copy a half-filled
        // list back to disk. The finally block clears the flag even if the rebuild throws.
        _carregandoTela = true;
        try
        {
            // Handlers are detached before clearing so discarded rows can no longer trigger saves.
            foreach (var e in Editaveis) e.PropertyChanged -= AoEditar;
            Editaveis.Clear();
            foreach (var f in Funcoes())
            {
                var e = new FuncaoEditavel(f.Tipo, f.Param, f.Texto);
                e.PropertyChanged += AoEditar;
                Editaveis.Add(e);
            }
        }
        finally { _carregandoTela = false; }
    }

    // --- persistência -------------------------------------------------------

    private sealed class Arquivo
    {
        public string Apelido { get; set; } = "";
        public List<Linha> Funcoes { get; set; } = new();
    }
    private sealed class Linha
    {
        public string Tipo { get; set; } = "";
        public string Param { get; set; } = "";
        public string Texto { get; set; } = "";
    }

    private void Carregar()
    {
        try
        {
            if (!File.Exists(_arquivo)) return;
            // Case-insensitive property names accept either casing in the file.
            var a = JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(_arquivo),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (a == null) return;
            _apelido = a.Apelido ?? "";
            // Null entries, lines with an unknown or null type and lines with null text are
            // skipped, and a null param becomes empty.
            foreach (var l in (a.Funcoes ?? new()).Where(l => l?.Tipo != null && Tipos.ContainsKey(l.Tipo) && l.Texto != null))
                _linhas.Add(new FuncaoMemoria(l.Tipo, l.Param ?? "", l.Texto));
        }
        catch
        {
            // A file that cannot be read leaves the memory empty; a copy of it is kept beside it,
            // so the next save does not lose the stored nickname and lines.
            _apelido = ""; _linhas.Clear();
            try { File.Copy(_arquivo, _arquivo + ".bak", true); } catch { }
        }
    }

    private void Salvar()
    {
        // The JSON is built and written under the lock, so saves from two threads reach the file in
        // the order of their snapshots and the newest wins. Gravar ignores write failures.
        lock (_trava)
            Configuracao.Gravar(_arquivo, JsonSerializer.Serialize(new Arquivo
            {
                Apelido = _apelido,
                Funcoes = _linhas.Select(l => new Linha { Tipo = l.Tipo, Param = l.Param, Texto = l.Texto }).ToList(),
            }, Opcoes));
    }

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };
}
