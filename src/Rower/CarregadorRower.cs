/*
 * Builds a DadosRower from a conversation JSON file or stream, mapping each node's short property
 * names onto ItemRower, ItemMemoria and ItemLeitura. Missing or wrongly typed top-level fields
 * fall back to empty strings, empty lists or null instead of failing. Option lists are read
 * recursively with the same node reader.
 */
using System.IO;
using System.Text.Json;

namespace QuaraRo.Rower;

/// <summary>
/// Lê o JSON de conversa (rower/*.json).
/// </summary>
public static class CarregadorRower
{
    public static DadosRower Carregar(string caminho)
    {
        // The file stream is disposed once parsing ends; a missing file throws here.
        using var fs = File.OpenRead(caminho);
        return Carregar(fs);
    }

    public static DadosRower Carregar(Stream origem)
    {
        using JsonDocument doc = JsonDocument.Parse(origem);
        // The root must be a JSON object, since TryGetProperty throws on any other kind.
        JsonElement root = doc.RootElement;
        return new DadosRower
        {
            Id = Texto(root, "id"),
            Nome = Texto(root, "nome"),
            SaudChaves = Lista(root, "saudChaves"),
            Saudacoes = Lista(root, "saudacoes"),
            Padrao = Lista(root, "padrao"),
            Extra = root.TryGetProperty("extra", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null,
            Itens = root.TryGetProperty("itens", out var it) && it.ValueKind == JsonValueKind.Array ? LerItens(it) : new List<ItemRower>(),
        };
    }

    /// <summary>
    /// A JSON null or any non-string value becomes "", never null.
    /// </summary>
    private static string Texto(JsonElement o, string nome)
        => o.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static List<string> Lista(JsonElement o, string nome)
    {
        // A missing field or non-array value gives an empty list.
        if (!o.TryGetProperty(nome, out var v) || v.ValueKind != JsonValueKind.Array)
            return new List<string>();
        return LerLista(v);
    }

    private static List<string> LerLista(JsonElement arr)
    {
        // Every element must be a string or null; GetString throws on numbers or objects.
        var saida = new List<string>(arr.GetArrayLength());
        foreach (JsonElement s in arr.EnumerateArray())
            saida.Add(s.GetString() ?? "");
        return saida;
    }

    private static List<ItemRower> LerItens(JsonElement arr)
    {
        var saida = new List<ItemRower>(arr.GetArrayLength());
        foreach (JsonElement el in arr.EnumerateArray())
        {
            // Mensagens stays null when "m" is missing but is an empty list for "m": []. The "x"
            // and "a" flags are true only for a literal JSON true.
            saida.Add(new ItemRower
            {
                Chaves = Lista(el, "c"),
                Mensagens = el.TryGetProperty("m", out var m) && m.ValueKind == JsonValueKind.Array
                    ? LerLista(m) : null,
                Foco = el.TryGetProperty("f", out var f) && f.ValueKind == JsonValueKind.String
                    ? f.GetString() : null,
                Opcoes = el.TryGetProperty("o", out var o) && o.ValueKind == JsonValueKind.Array
                    ? LerItens(o) : new List<ItemRower>(),
                FimFoco = el.TryGetProperty("x", out var x) && x.ValueKind == JsonValueKind.True,
                Ancorado = el.TryGetProperty("a", out var a) && a.ValueKind == JsonValueKind.True,
                Memoria = el.TryGetProperty("mem", out var mem) && mem.ValueKind == JsonValueKind.Object
                    ? LerMemoria(mem) : null,
                Leitura = el.TryGetProperty("l", out var lei) && lei.ValueKind == JsonValueKind.Object
                    ? LerLeitura(lei) : null,
            });
        }
        return saida;
    }

    private static ItemMemoria LerMemoria(JsonElement o)
        => new(Texto(o, "t"), Texto(o, "x"), Texto(o, "s"));

    private static ItemLeitura LerLeitura(JsonElement o)
    {
        // Each "r" entry is read by index, so it must be an array with at least two strings.
        var regras = new List<(string, string)>();
        if (o.TryGetProperty("r", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (JsonElement par in r.EnumerateArray())
                regras.Add((par[0].GetString() ?? "", par[1].GetString() ?? ""));
        // For a repeated key in "k", the last value wins.
        var casos = new Dictionary<string, string>();
        if (o.TryGetProperty("k", out var k) && k.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in k.EnumerateObject())
                casos[p.Name] = p.Value.GetString() ?? "";
        return new ItemLeitura
        {
            Tipo = Texto(o, "t"), Regras = regras, Antes = Texto(o, "a"), Cab = Texto(o, "c"),
            Casos = casos, Padrao = Texto(o, "p"), Classificador = Texto(o, "z"),
        };
    }
}
