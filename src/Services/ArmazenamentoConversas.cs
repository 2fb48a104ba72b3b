/*
 * Loads and saves the chat conversations as indented JSON in a file under the user's local
 * application data folder. Carregar gives an empty collection when the file is missing, holds null
 * or cannot be read or parsed. Salvar writes the whole list to a temporary file, moves it over the
 * old one and ignores any error, so a failed save leaves the previous file in place.
 */
using System.IO;
using System.Text.Json;
using QuaraRo.Models;

namespace QuaraRo.Services;

// Escrita atômica (arquivo temporário e troca no final) para nunca salvar
// arquivo pela metade se o programa for fechado no meio.
public static class ArmazenamentoConversas
{
    public static string Pasta { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraRo");

    private static string Arquivo => Path.Combine(Pasta, "conversas.json");

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };

    public static System.Collections.ObjectModel.ObservableCollection<Conversa> Carregar()
    {
        try
        {
            if (!File.Exists(Arquivo)) return new();
            var lista = JsonSerializer.Deserialize<List<Conversa>>(File.ReadAllText(Arquivo), Opcoes);
            return lista is null ? new() : new(lista);
        }
        catch
        {
            return new();
        }
    }

    public static void Salvar(IEnumerable<Conversa> conversas)
    {
        try
        {
            Directory.CreateDirectory(Pasta);
            var temporario = Arquivo + ".tmp";
            File.WriteAllText(temporario, JsonSerializer.Serialize(conversas.ToList(), Opcoes));
            File.Move(temporario, Arquivo, overwrite: true);
        }
        catch { }
    }
}
