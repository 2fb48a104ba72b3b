/*
 * Renders Markdown with Markdig, with pipe tables and strikethrough enabled, then uses regexes to
 * rewrite each code block's HTML so it sits in a boxed div whose header names the language, or
 * reads Código when the block has none.
 */
using System.Text.RegularExpressions;

using Markdig;
using Markdig.Extensions.EmphasisExtras;

namespace QuaraRo.Rower;

/// <summary>
/// Markdown para HTML; os blocos de código ganham uma caixa com cabeçalho da linguagem.
/// </summary>
public static class MarkdownHtml
{
    static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough)   // ~~tachado~~
        .Build();

    static readonly Regex CodigoComLinguagem = new(
        @"<pre><code class=""language-([a-zA-Z0-9_+#.-]+)"">([\s\S]*?)</code></pre>",
        RegexOptions.Compiled);
    static readonly Regex CodigoSemLinguagem = new(
        @"<pre><code>([\s\S]*?)</code></pre>",
        RegexOptions.Compiled);

    public static string Converter(string markdown)
    {
        string html = Markdig.Markdown.ToHtml(markdown, Pipeline);
        // The wrapped output still holds a code tag with a class, so the second pattern, which
        // needs a bare code tag, does not match it again; the title only capitalizes the first
        // letter, so python becomes Python.
        html = CodigoComLinguagem.Replace(html, m =>
        {
            string lang = m.Groups[1].Value;
            string titulo = char.ToUpperInvariant(lang[0]) + lang[1..];
            return $"<div class=\"code-box\"><div class=\"code-box-header\">{titulo}</div><pre><code class=\"language-{lang}\">{m.Groups[2].Value}</code></pre></div>";
        });
        return CodigoSemLinguagem.Replace(html, m =>
            $"<div class=\"code-box\"><div class=\"code-box-header\">Código</div><pre><code>{m.Groups[1].Value}</code></pre></div>");
    }
}
