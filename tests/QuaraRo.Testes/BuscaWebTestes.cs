/*
 * Tests of BuscaWeb.BuscarAsync against the Wikipedia stand-in (stubs/Wikipedia), started on a free
 * loopback port with MELTEVEL_WIKIPEDIA pointing at it, so no request leaves 127.0.0.1.
 */
using System.Net;
using System.Net.Sockets;
using QuaraRo.Services;
using QuaraRo.Stubs;
using Xunit;

namespace QuaraRo.Testes;

public class BuscaWebTestes : IDisposable
{
    private readonly HttpListener servidor;
    private readonly string endereco;

    /// <summary>
    /// Starts the stand-in on a port the system has just handed out and clears the test delay.
    /// </summary>
    public BuscaWebTestes()
    {
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        servidor = ServidorWikipedia.Iniciar(porta);
        endereco = $"http://127.0.0.1:{porta}";
        Environment.SetEnvironmentVariable("MELTEVEL_WIKIPEDIA", endereco + "/{lang}");
        Environment.SetEnvironmentVariable("MELTEVEL_TESTE_ATRASO_WEB", null);
    }

    /// <summary>
    /// MELTEVEL_WIKIPEDIA stays set to the closed port, so a stray search fails here instead of
    /// going out to the internet.
    /// </summary>
    public void Dispose() => servidor.Close();

    [Fact]
    public async Task PerguntaEmPortuguesTrazOArtigoComAFonte()
    {
        var html = await BuscaWeb.BuscarAsync("O que é a gravidade?");

        Assert.NotNull(html);
        Assert.StartsWith("<p style=\"font-size:13px;opacity:.7;margin:0 0 8px\">Pesquisou na web</p>", html);
        Assert.Contains("<p><strong>Gravidade</strong></p>", html);
        Assert.DoesNotContain("artigo em inglês", html);
        Assert.DoesNotContain("Não achei", html);
        // The lead comes from the HTML intro: bold and italics stay, the infobox and the note mark go.
        Assert.Contains("<p><b>Gravidade</b> é a força de atração que os corpos com <b>massa</b> exercem uns sobre os outros.</p>", html);
        Assert.Contains("<i>caírem no chão</i>", html);
        Assert.DoesNotContain("Símbolo", html);
        Assert.DoesNotContain("[1]", html);
        Assert.Contains($"Fonte: <a href=\"{endereco}/pt/wiki/Gravidade\">Wikipédia — Gravidade</a> (CC BY-SA)", html);
    }

    [Fact]
    public async Task SemArtigoEmPortuguesCaiNoInglesENaGrafiaProxima()
    {
        var ingles = await BuscaWeb.BuscarAsync("o que é hygge?");
        Assert.NotNull(ingles);
        Assert.Contains("<p><strong>Hygge</strong> <i>(artigo em inglês: não achei em português)</i></p>", ingles);
        Assert.Contains("<i>cosiness and contentment</i>", ingles);
        Assert.DoesNotContain("Denmark", ingles);
        Assert.Contains($"<a href=\"{endereco}/en/wiki/Hygge\">", ingles);

        // Montar escapes titles with WebUtility.HtmlEncode, which writes "í" as "&#237;".
        var grafia = WebUtility.HtmlDecode(await BuscaWeb.BuscarAsync("o que é fotosintese?"));
        Assert.NotNull(grafia);
        Assert.Contains("<p><i>Não achei “fotosintese”; este é o resultado de “Fotossíntese”.</i></p>", grafia);
        Assert.Contains("<p><strong>Fotossíntese</strong></p>", grafia);
        Assert.DoesNotContain("Folha ao sol", grafia);
    }

    [Fact]
    public async Task NadaAchadoDevolveNull()
    {
        Assert.Null(await BuscaWeb.BuscarAsync("o que é xyzzyqwert?"));
    }
}
