/*
 * A recording IMemoriaRower for the tests: it stands for MemoriaMeltevel, which reaches WPF and
 * cannot run here. Lembrar keeps the line with its type's first param, after dropping the lines of
 * the same type that contain one of the '|'-separated pieces of substitui, as the program's memory
 * does.
 */
using QuaraRo.Rower;

namespace QuaraRo.Testes;

public sealed class MemoriaGravada : IMemoriaRower
{
    /// <summary>The remembered lines, oldest first.</summary>
    public List<FuncaoMemoria> Linhas { get; } = [];

    public string Apelido { get; set; } = "";

    public IReadOnlyList<FuncaoMemoria> Funcoes() => Linhas.ToList();

    public void Lembrar(string tipo, string texto, string substitui)
    {
        var trechos = substitui.Split('|', StringSplitOptions.RemoveEmptyEntries);
        Linhas.RemoveAll(l => l.Tipo == tipo && (l.Texto == texto || trechos.Any(t => l.Texto.Contains(t, StringComparison.Ordinal))));
        Linhas.Add(new FuncaoMemoria(tipo, tipo switch { "quero" => "seja", "fale" => "com", _ => "" }, texto));
    }
}
