/*
 * Tests of the --teste-motor diagnostic: TesteMotor.Executar reads a small list of model and
 * question pairs and writes one answer per question, with the key that matched, using the real
 * banks in Dados/rower.
 */
using System.Text.Json;
using QuaraRo.Diagnostico;
using QuaraRo.Rower;
using QuaraRo.Services;
using Xunit;

namespace QuaraRo.Testes;

public sealed class TesteMotorTestes : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("QuaraRoTesteMotor_").FullName;

    public void Dispose() => Directory.Delete(_pasta, true);

    [Fact]
    public void EscreveUmaRespostaPorPerguntaComAChaveQueCasou()
    {
        var entrada = Path.Combine(_pasta, "entrada.json");
        var saida = Path.Combine(_pasta, "saida.json");
        File.WriteAllText(entrada, """
            [
              { "modelo": "mini23", "pergunta": "o que é fotossíntese?" },
              { "modelo": "inexistente", "pergunta": "oi" },
              { "modelo": "crystal", "pergunta": "soma 1 2" },
              { "modelo": "standard23", "pergunta": "qual modelo você está usando?" }
            ]
            """);

        Assert.Equal(0, TesteMotor.Executar(entrada, saida));

        var linhas = JsonDocument.Parse(File.ReadAllText(saida)).RootElement.EnumerateArray().ToList();
        Assert.Equal(["mini23", "inexistente", "crystal", "standard23"], linhas.Select(l => l.GetProperty("modelo").GetString()));
        string? Casou(int i) => linhas[i].GetProperty("casou").GetString();
        string Resposta(int i) => linhas[i].GetProperty("resposta").GetString()!;

        // The bank answer names the key it matched, one of the model's own keys.
        var casou = Casou(0)!;
        var chaves = new MotorRower().Motor("mini23").TodasAsChaves.Select(RowerEngine.NormalizarTexto);
        Assert.Matches("^(exata|palavra|aproximada\\([0-9.]+\\)): ", casou);
        Assert.Contains(casou[(casou.IndexOf(": ", StringComparison.Ordinal) + 2)..], chaves);

        // A model without a bank is reported and the run goes on.
        Assert.StartsWith("ERRO: FileNotFoundException", Resposta(1));
        Assert.Null(Casou(1));

        // Markdown stays raw behind the [md] marker; generated and fixed answers match no key.
        Assert.StartsWith("[md]\n", Resposta(2));
        Assert.Contains("**Resultado: 3**", Resposta(2));
        Assert.Null(Casou(2));
        Assert.Equal("Estou usando o Rower 2.3 Standard.", Resposta(3));
        Assert.Null(Casou(3));
    }
}
