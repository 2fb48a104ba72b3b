/*
 * Tests of HtmlTexto.Extrair, the plain text that Copy and read-aloud take from an answer.
 */
using QuaraRo.Render;
using Xunit;

namespace QuaraRo.Testes;

/// <summary>
/// Checks that HtmlTexto.Extrair gives two texts from one answer: with true, entities decode,
/// paragraphs and bullets become lines and the code stays; with false, the code box becomes
/// "(código)". Chart SVG text is dropped.
/// </summary>
public class HtmlTextoTestes
{
    private const string Resposta =
        "<p>Veja &amp; <b>use</b>:</p><ul><li>um</li><li>dois</li></ul>" +
        "<div class=\"code-box\"><div class=\"code-box-header\">Python</div><pre><code>print(1)</code></pre></div>" +
        "<svg><text>grafico</text></svg>";

    [Fact]
    public void CopiarGuardaOCodigoEOuvirDizCodigo()
    {
        var copia = HtmlTexto.Extrair(Resposta, true);
        Assert.Contains("Veja & use:\n\n• um\n• dois\n\n", copia);
        Assert.Contains("print(1)", copia);
        Assert.DoesNotContain("grafico", copia);

        var falada = HtmlTexto.Extrair(Resposta, false);
        Assert.Contains("(código)", falada);
        Assert.DoesNotContain("print(1)", falada);
    }
}
