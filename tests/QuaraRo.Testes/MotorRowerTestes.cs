/*
 * Tests of MotorRower.Responder with the real banks in Dados/rower: the fixed answers about the
 * model and the time, the Crystal's charts and calculations (markdown already turned into HTML)
 * and the Python check of the Deluxe W on temporary .py files (python3 must be installed).
 */
using System.Text.RegularExpressions;
using QuaraRo.Rower;
using QuaraRo.Services;
using Xunit;

namespace QuaraRo.Testes;

/// <summary>
/// Exercises one MotorRower per test, built over a MemoriaGravada, against the real answer banks.
/// The constructor pins the static RowerEngine.Sorteio to a delegate that returns 0 before any
/// answer is asked for. Most tests only call Responder with a model id and a question, plus a file
/// path for attachments, and check fragments of the returned HTML. Only the Python test writes to
/// the temporary folder that Dispose removes.
/// </summary>
public sealed class MotorRowerTestes : IDisposable
{
    private readonly MotorRower _motor = new(new MemoriaGravada());
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "QuaraRoPython_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit builds a new instance for each test, so this assignment runs again before every test.
    /// </summary>
    public MotorRowerTestes() => RowerEngine.Sorteio = _ => 0;

    public void Dispose()
    {
        // The folder is created only by the Python test, so the other tests reach Dispose without
        // it.
        if (Directory.Exists(_pasta)) Directory.Delete(_pasta, true);
    }

    /// <summary>
    /// Escaping makes characters such as "&lt;" and "(" match literally; Matches counts occurrences
    /// that do not overlap.
    /// </summary>
    private static int Conta(string texto, string trecho) => Regex.Matches(texto, Regex.Escape(trecho)).Count;

    [Fact]
    public void PerguntaDoModeloDizOModeloEmUso()
    {
        // The reply names the model chosen by the id, so the same kind of question gives different
        // text for "crystal" and "classic".
        Assert.Equal("Estou usando o Rower 2.2 Crystal.", _motor.Responder("crystal", "qual modelo você está usando?"));
        Assert.Equal("Estou usando o Rower 1.5 Clássico.", _motor.Responder("classic", "Qual versão você usa?"));
        Assert.True(MotorRower.EhPerguntaDoModelo("me diz o modelo que tu ta usando"));

        // No question mark word, another model's topic, or a long sentence: not about the app.
        Assert.False(MotorRower.EhPerguntaDoModelo("o modelo ta lento"));
        Assert.False(MotorRower.EhPerguntaDoModelo("qual modelo de carro você usa?"));
        Assert.False(MotorRower.EhPerguntaDoModelo("qual modelo você usa " + new string('a', 80)));
    }

    [Fact]
    public void QueHorasSaoSoNosModelosPrincipais()
    {
        foreach (var id in new[] { "deluxe23", "deluxe23w", "standard23", "mini23", "crystal" })
            Assert.StartsWith("<p>Agora são <strong>", _motor.Responder(id, "Que horas são?"));
        foreach (var id in new[] { "deluxe", "mini", "classico17", "classic" })
            Assert.DoesNotContain("Agora são <strong>", _motor.Responder(id, "que horas são?"));

        // The clock is a parameter here, so the exact text is checked: 24-hour time, then weekday,
        // day without a leading zero, month name and year.
        Assert.Equal("<p>Agora são <strong>15:30</strong>. 🕒</p><p>Hoje é terça-feira, 3 de novembro de 2026.</p>",
            MotorRower.RespostaDaHora(new DateTime(2026, 11, 3, 15, 30, 0)));
        Assert.True(MotorRower.EhPerguntaDaHora("qual a hora?") && MotorRower.EhPerguntaDaHora("me diz que horas são agora"));
        Assert.False(MotorRower.EhPerguntaDaHora("o que é uma hora extra"));
        // The phrase "que horas são" is present, but the whole sentence still fails the check.
        Assert.False(MotorRower.EhPerguntaDaHora("que horas são lá no japão quando aqui for meia-noite de domingo"));
    }

    [Fact]
    public void CrystalDesenhaGraficosDeBarrasLinhaEPizza()
    {
        var barras = _motor.Responder("crystal", "gráfico de barras 30 10 25");
        Assert.Contains("Gráfico de barras pronto!", barras);
        Assert.Contains("Valores usados: 30, 10, 25", barras);
        Assert.Equal(3, Conta(barras, "<rect"));
        // Bars are scaled by the largest value: 30 fills the 282 of the area, 10 a third of it.
        Assert.Contains("width=\"282.0\"", barras);
        // 10 of a largest value of 30 gives 282 × 10 / 30 = 94, written with one decimal.
        Assert.Contains("width=\"94.0\"", barras);

        var linha = _motor.Responder("crystal", "faz um gráfico de linha com 10 e 20");
        Assert.Contains("Gráfico de linha pronto!", linha);
        // With two values the points sit at the two ends of x (28 and 312), and the larger value
        // 20 gets the smaller y.
        Assert.Contains("points=\"28.0,100.0 312.0,28.0\"", linha);

        var pizza = _motor.Responder("crystal", "gráfico de pizza com 30 50 20");
        Assert.Contains("Gráfico de pizza pronto!", pizza);
        Assert.Equal(3, Conta(pizza, "<path"));
        // 50 of a total of 30 + 50 + 20 = 100 is shown as 50%.
        Assert.Contains("50 (50%)", pizza);
        Assert.DoesNotContain("Só avisando", pizza);

        // Percentages that do not add up to 100 are rescaled, with a warning first.
        var porcento = _motor.Responder("crystal", "gráfico de pizza em porcentagem 1 1 2");
        Assert.Contains("deram 4% no total", porcento);
        // 1 + 1 + 2 = 4%, so each is divided by 4: 1 becomes 25% and 2 becomes 50%.
        Assert.Contains("Valores usados: 25%, 25%, 50%", porcento);
        Assert.True(porcento.IndexOf("Só avisando", StringComparison.Ordinal) < porcento.IndexOf("<svg", StringComparison.Ordinal));
        // 30% + 70% already makes 100%, so a bar chart gets no warning either.
        Assert.DoesNotContain("Só avisando", _motor.Responder("crystal", "gráfico de barras 30% 70%"));
    }

    [Fact]
    public void CrystalCalculaEMostraOCodigoPython()
    {
        var soma = _motor.Responder("crystal", "soma 1 2 3 4");
        Assert.Contains("<strong>Resultado: 10</strong>", soma);
        Assert.Contains("<div class=\"code-box\"><div class=\"code-box-header\">Python</div>", soma);
        Assert.Contains("soma = sum(numeros)", soma);
        // Unlike the raw output of TesteMotor, no [md] marker is left in what Responder returns.
        Assert.DoesNotContain("[md]", soma);

        Assert.Contains("<strong>Resultado: 24</strong>", _motor.Responder("crystal", "multiplica 2 3 4"));
        Assert.Contains("<strong>Resultado: 5</strong>", _motor.Responder("crystal", "média de 2, 4 e 9"));
        // "1,5" is read as the decimal 1.5, giving (1.5 + 2) / 2 = 1.75, while in "2, 4 e 9" the
        // comma is followed by a space and separates values: (2 + 4 + 9) / 3 = 5.
        Assert.Contains("<strong>Resultado: 1.75</strong>", _motor.Responder("crystal", "média de 1,5 e 2"));
        Assert.Contains("<strong>Resultado: 8</strong>", _motor.Responder("crystal", "qual o maior entre 3 8 5"));
        Assert.Contains("<strong>Resultado: 3</strong>", _motor.Responder("crystal", "qual o menor entre 3 8 5"));
        // A request for both takes the first rule in order: the sum.
        Assert.Contains("<strong>Resultado: 6</strong>", _motor.Responder("crystal", "soma e média de 1 2 3"));
    }

    [Fact]
    public void DeluxeWAchaECorrigeBugsDoPythonAnexado()
    {
        Directory.CreateDirectory(_pasta);
        var anexo = Path.Combine(_pasta, "teste.py");
        // Holds four Python faults that the repair changes: the missing colon, "== None", the
        // Python 2 print and the bare except.
        const string original = "def soma(a, b)\n    return a + b\n\nx = None\nif x == None:\n    print 'oi'\ntry:\n    soma(1, 2)\nexcept:\n    pass\n";
        File.WriteAllText(anexo, original);

        // Only received when nothing is asked; other models refuse attachments.
        Assert.Contains("Recebi o arquivo <strong>teste.py</strong> (11 linhas)", _motor.Responder("deluxe23w", "oi", anexo));
        Assert.Contains("Só o <strong>Rower 2.3 Deluxe W</strong>", _motor.Responder("standard23", "verifique os bugs", anexo));
        // A refused attachment is not written to.
        Assert.Equal(original, File.ReadAllText(anexo));

        var bugs = _motor.Responder("deluxe23w", "verifique os bugs", anexo);
        Assert.Contains("<strong>4</strong> bugs corrigidos", bugs);
        // The backup keeps the text from before the repair.
        Assert.Equal(original, File.ReadAllText(anexo + ".bak"));
        Assert.Equal("def soma(a, b):\n    return a + b\n\nx = None\nif x is None:\n    print('oi')\ntry:\n    soma(1, 2)\nexcept Exception:\n    pass\n",
            File.ReadAllText(anexo));
        // A second run on the repaired file finds nothing left to change.
        Assert.Contains("Não achei bugs", _motor.Responder("deluxe23w", "confere de novo", anexo));

        // An error with no safe repair leaves the file as it was, with no backup.
        var quebrado = Path.Combine(_pasta, "quebrado.py");
        File.WriteAllText(quebrado, "x = (1,\n");
        // The parenthesis is never closed.
        Assert.Contains("Não mexi no arquivo original", _motor.Responder("deluxe23w", "corrige o erro", quebrado));
        Assert.Equal("x = (1,\n", File.ReadAllText(quebrado));
        Assert.False(File.Exists(quebrado + ".bak"));

        // More Python 2 prints than repair passes: the last one is still an error, so nothing is written.
        var longo = Path.Combine(_pasta, "longo.py");
        // Builds 26 lines, each a Python 2 print statement.
        var prints = string.Concat(Enumerable.Range(1, 26).Select(i => $"print {i}\n"));
        File.WriteAllText(longo, prints);
        Assert.Contains("Não mexi no arquivo original", _motor.Responder("deluxe23w", "corrige os bugs", longo));
        Assert.Equal(prints, File.ReadAllText(longo));

        var texto = Path.Combine(_pasta, "notas.txt");
        File.WriteAllText(texto, "oi");
        // The ".txt" file is rejected before any check.
        Assert.Contains("só leio arquivos de <strong>Python</strong>", _motor.Responder("deluxe23w", "verifique os bugs", texto));
        // A path that does not exist is reported by its file name.
        Assert.Contains("Não achei o arquivo <strong>sumiu.py</strong>", _motor.Responder("deluxe23w", "verifique os bugs", Path.Combine(_pasta, "sumiu.py")));
    }
}
