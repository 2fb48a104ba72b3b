/*
 * Runs the answer engine over a JSON list of model and question pairs and writes a JSON array with
 * each answer and the engine's last match. The draw is fixed at 0 and the memory is empty.
 * ResetarFoco runs before each question, and an exception becomes an "ERRO:" text, so one bad
 * question never stops the run.
 */
using System.IO;
using System.Text.Json;
using QuaraRo.Rower;
using QuaraRo.Services;

namespace QuaraRo.Diagnostico;

/// <summary>
/// Roda o motor real, com memória do usuário vazia e sorteio fixo.
/// O arquivo de entrada é uma lista de { modelo, pergunta }
/// </summary>
public static class TesteMotor
{
    /// <summary>
    /// The memory has no nickname and no entries, and writes are dropped, so earlier questions
    /// cannot shape later answers through memory.
    /// </summary>
    private sealed class MemoriaVazia : IMemoriaRower
    {
        public string Apelido => "";
        public IReadOnlyList<FuncaoMemoria> Funcoes() => [];
        public void Lembrar(string tipo, string texto, string substitui) { }
    }

    public static int Executar(string arquivoEntrada, string arquivoSaida)
    {
        RowerEngine.Sorteio = _ => 0;                // reproduzível: sempre a primeira
        var motor = new MotorRower(new MemoriaVazia())
        {
            // markdown fica cru, só marcado com [md]
            ConversorMarkdown = s => "[md]" + s
        };

        // A file containing null yields an empty list and an empty output array. Keys must match
        // "modelo" and "pergunta" exactly, because default System.Text.Json matching is
        // case-sensitive.
        var entradas = JsonSerializer.Deserialize<List<Entrada>>(File.ReadAllText(arquivoEntrada)) ?? [];
        var respostas = new List<object>(entradas.Count);
        foreach (var e in entradas)
        {
            string s;
            string? casou = null;
            try
            {
                motor.ResetarFoco();                 // cada pergunta do zero
                s = motor.Responder(e.modelo, e.pergunta);
                // A newline follows the marker, so "[md]# T" becomes "[md]\n# T".
                if (s.StartsWith("[md]", StringComparison.Ordinal)) s = "[md]\n" + s[4..];
                casou = motor.Motor(e.modelo).UltimoCasamento;
            }
            catch (Exception ex)
            {
                s = "ERRO: " + ex.GetType().Name + ": " + ex.Message;
            }
            // The output keys are modelo, pergunta, resposta and casou. casou stays null after an
            // exception, so a model without a bank does not throw again here.
            respostas.Add(new { e.modelo, e.pergunta, resposta = s, casou });
        }
        File.WriteAllText(arquivoSaida, JsonSerializer.Serialize(respostas));
        return 0;
    }

    /// <summary>
    /// The lowercase parameter names double as the expected JSON keys.
    /// </summary>
    private record Entrada(string modelo, string pergunta);
}
