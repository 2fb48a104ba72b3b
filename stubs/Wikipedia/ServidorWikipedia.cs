/*
 * Stand-in for the Wikipedia API (https://{lang}.wikipedia.org/w/api.php), which cannot be reached
 * here. It answers, on http://127.0.0.1:<porta>/{lang}/w/api.php for "pt" and "en", the three calls
 * that BuscaWeb makes when MELTEVEL_WIKIPEDIA is "http://127.0.0.1:<porta>/{lang}":
 *   action=query&generator=search  -> {"query":{"pages":{"<id>":{title,index,extract,fullurl}}}}
 *   action=opensearch              -> [termo, [títulos], [], [urls]]
 *   action=parse (section 0)       -> {"parse":{title,text}} or {"error":{...}} for an unknown page
 * The articles are the few short ones written for it in artigos.json beside the program.
 * Start it by hand with: dotnet run --project stubs/Wikipedia -- <porta>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace QuaraRo.Stubs;

/// <summary>
/// A tiny HttpListener server that plays the Wikipedia API for BuscaWeb.
/// </summary>
public static class ServidorWikipedia
{
    /// <summary>
    /// One article of the data file: title, plain lead text (the "extract") and lead HTML (the
    /// "parse" text, with markup that BuscaWeb.Sanitizar must drop).
    /// </summary>
    private sealed record Artigo(string Titulo, string Texto, string Html);

    /// <summary>
    /// Accents and tags are written as they are, so answers read like the real API's.
    /// </summary>
    private static readonly JsonSerializerOptions Saida = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Runs the stand-in on the port given as the first argument until the process is stopped.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var porta))
        {
            Console.Error.WriteLine("uso: dotnet run --project stubs/Wikipedia -- <porta>");
            return 2;
        }
        using var servidor = Iniciar(porta);
        Console.WriteLine($"Wikipedia substituta em http://127.0.0.1:{porta}/{{lang}}/w/api.php (Ctrl+C encerra)");
        Console.WriteLine($"use: MELTEVEL_WIKIPEDIA=http://127.0.0.1:{porta}/{{lang}}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// Loads artigos.json from beside the assembly, starts listening on 127.0.0.1:porta and serves
    /// requests in the background; closing the returned listener stops it.
    /// </summary>
    public static HttpListener Iniciar(int porta)
    {
        var caminho = Path.Combine(AppContext.BaseDirectory, "artigos.json");
        var opcoes = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var artigos = JsonSerializer.Deserialize<Dictionary<string, List<Artigo>>>(File.ReadAllText(caminho), opcoes);
        var ouvinte = new HttpListener();
        ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
        ouvinte.Start();
        _ = Task.Run(async () =>
        {
            while (ouvinte.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await ouvinte.GetContextAsync(); }
                catch (Exception) { break; }            // fechado: acabou o serviço
                try { Responder(ctx, artigos); }
                catch (Exception) { ctx.Response.Abort(); }
            }
        });
        return ouvinte;
    }

    /// <summary>
    /// Routes "/{lang}/w/api.php?action=…" to the matching answer; any other path is a 404.
    /// </summary>
    private static void Responder(HttpListenerContext ctx, Dictionary<string, List<Artigo>> artigos)
    {
        var bruto = ctx.Request.RawUrl ?? "";
        var corte = bruto.IndexOf('?');
        var caminho = corte < 0 ? bruto : bruto[..corte];
        var q = HttpUtility.ParseQueryString(corte < 0 ? "" : bruto[(corte + 1)..]);
        var m = Regex.Match(caminho, "^/([a-z]+)/w/api\\.php$");
        if (!m.Success || !artigos.TryGetValue(m.Groups[1].Value, out var lista))
        {
            Enviar(ctx, 404, new { error = new { code = "notfound", info = "Only /pt/w/api.php and /en/w/api.php exist here." } });
            return;
        }
        // As on the real site, links point to /wiki/Title under the language's base address.
        var baseUrl = $"http://{ctx.Request.Url.Authority}/{m.Groups[1].Value}/wiki/";
        string Url(Artigo a) => baseUrl + Uri.EscapeDataString(a.Titulo.Replace(' ', '_'));
        int.TryParse(q["gsrlimit"] ?? q["limit"], out var limite);
        if (limite <= 0) limite = 10;

        switch (q["action"])
        {
            case "query" when q["generator"] == "search":
                var achados = Buscar(lista, q["gsrsearch"] ?? "").Take(limite).ToList();
                // The real API leaves out "query" altogether when the search finds nothing.
                if (achados.Count == 0) { Enviar(ctx, 200, new { batchcomplete = "" }); return; }
                var paginas = achados.Select((a, i) => (a, i)).ToDictionary(
                    x => (lista.IndexOf(x.a) + 1).ToString(),
                    x => (object)new { pageid = lista.IndexOf(x.a) + 1, title = x.a.Titulo, index = x.i + 1, extract = x.a.Texto, fullurl = Url(x.a) });
                Enviar(ctx, 200, new { batchcomplete = "", query = new { pages = paginas } });
                return;
            case "opensearch":
                var termo = q["search"] ?? "";
                var perto = Sugerir(lista, termo).Take(limite).ToList();
                Enviar(ctx, 200, new object[] { termo, perto.Select(a => a.Titulo), perto.Select(_ => ""), perto.Select(Url) });
                return;
            case "parse":
                var pagina = (q["page"] ?? "").Replace('_', ' ');
                var artigo = lista.FirstOrDefault(a => string.Equals(a.Titulo, pagina, StringComparison.OrdinalIgnoreCase));
                if (artigo == null)
                    Enviar(ctx, 200, new { error = new { code = "missingtitle", info = "The page you specified doesn't exist." } });
                else
                    Enviar(ctx, 200, new { parse = new { title = artigo.Titulo, pageid = lista.IndexOf(artigo) + 1, text = artigo.Html } });
                return;
            default:
                Enviar(ctx, 200, new { error = new { code = "badvalue", info = "The stand-in only knows query/search, opensearch and parse." } });
                return;
        }
    }

    /// <summary>
    /// Articles whose title or text hold every search word (accents and case ignored), those with
    /// more words in the title first.
    /// </summary>
    private static IEnumerable<Artigo> Buscar(List<Artigo> lista, string busca)
    {
        var palavras = Norm(busca).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (palavras.Length == 0) return Enumerable.Empty<Artigo>();
        return lista
            .Where(a => palavras.All(p => Norm(a.Titulo + " " + a.Texto).Contains(p)))
            .OrderByDescending(a => palavras.Count(p => Norm(a.Titulo).Contains(p)));
    }

    /// <summary>
    /// Titles that start with the term or lie within two edits of it, nearest first, the way the
    /// real opensearch offers a title for a misspelled term.
    /// </summary>
    private static IEnumerable<Artigo> Sugerir(List<Artigo> lista, string termo)
    {
        var t = Norm(termo);
        if (t.Length == 0) return Enumerable.Empty<Artigo>();
        return lista
            .Select(a => (a, d: Norm(a.Titulo).StartsWith(t) ? 0 : Distancia(t, Norm(a.Titulo))))
            .Where(x => x.d <= 2)
            .OrderBy(x => x.d)
            .Select(x => x.a);
    }

    /// <summary>
    /// Lowercase, without accents, every run of other characters made one space.
    /// </summary>
    private static string Norm(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s.ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return Regex.Replace(sb.ToString(), " +", " ").Trim();
    }

    /// <summary>
    /// Levenshtein distance between two strings.
    /// </summary>
    private static int Distancia(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Writes the value as UTF-8 JSON with the given status and closes the response.
    /// </summary>
    private static void Enviar(HttpListenerContext ctx, int status, object valor)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(valor, Saida);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
