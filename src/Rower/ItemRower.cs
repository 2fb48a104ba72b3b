/*
 * A node of the conversation tree as built by CarregadorRower; Opcoes holds child nodes, and
 * Mensagens stays null when the JSON has no "m" array.
 */
namespace QuaraRo.Rower;

/// <summary>Nó da árvore de conversa (JSON: c/m/f/o/x/a/mem/l).</summary>
public sealed class ItemRower
{
    public List<string> Chaves { get; init; } = new();
    public List<string>? Mensagens { get; init; }
    public string? Foco { get; init; }
    public List<ItemRower> Opcoes { get; init; } = new();
    public bool FimFoco { get; init; }
    public bool Ancorado { get; init; }
    public ItemMemoria? Memoria { get; init; }
    public ItemLeitura? Leitura { get; init; }
}
