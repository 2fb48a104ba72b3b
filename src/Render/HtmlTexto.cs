/*
 * Flattens an HTML fragment into plain text by walking the HtmlAgilityPack tree depth-first into
 * one StringBuilder. Text collapses its whitespace except inside pre. Blocks, list items and table
 * rows get line or paragraph breaks from two helpers that never stack extra newlines. Code boxes
 * and pre blocks can be replaced by a placeholder, and a few interface classes are dropped.
 */
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace QuaraRo.Render;

public static class HtmlTexto
{
    /// <summary>Texto linear de uma fatia de HTML, com quebras e marcadores nos lugares certos.</summary>
    public static string Extrair(string html, bool incluirCodigo = true)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // A maioria das mensagens não tem tag nem entidade: o HtmlAgilityPack seria gasto à toa.
        if (html.IndexOf('<') < 0 && html.IndexOf('&') < 0) return html.Trim();
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        var sb = new StringBuilder();
        Visitar(doc.DocumentNode, sb, false, incluirCodigo);
        // The non-breaking space becomes a normal space so the next step can remove it at line
        // ends. Three or more newlines shrink to two, so at most one blank line remains.
        var r = sb.ToString().Replace('\u00A0', ' ');
        r = Regex.Replace(r, @"[ \t]+\n", "\n");
        return LinhasEmBranco.Replace(r, "\n\n").Trim();
    }

    private static readonly Regex EspacosHtml = new(@"[ \t\r\n\f]+", RegexOptions.Compiled);
    private static readonly Regex LinhasEmBranco = new(@"\n{3,}", RegexOptions.Compiled);
    private static readonly HashSet<string> Blocos = new()
    {
        "address", "article", "aside", "blockquote", "center", "dd", "details", "div", "dl", "dt",
        "fieldset", "figcaption", "figure", "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6",
        "header", "main", "nav", "ol", "p", "section", "summary", "table", "ul", "tr",
    };

    private static void Visitar(HtmlNode no, StringBuilder sb, bool pre, bool incluirCodigo)
    {
        switch (no.NodeType)
        {
            case HtmlNodeType.Text:
                var t = HtmlEntity.DeEntitize(((HtmlTextNode)no).Text);
                // Outside pre, collapsed whitespace at the start of a line is dropped, so the
                // indentation between blocks adds no space and no blank line.
                var s = EspacosHtml.Replace(t, " ");
                sb.Append(pre ? t : sb.Length == 0 || sb[^1] == '\n' ? s.TrimStart() : s);
                return;

            case HtmlNodeType.Document:
                foreach (var c in no.ChildNodes) Visitar(c, sb, pre, incluirCodigo);
                return;

            case HtmlNodeType.Comment:
                return;
        }

        var tag = no.Name;
        if (tag is "script" or "style" or "svg" or "head") return;
        var classes = no.GetAttributeValue("class", "");
        // This is a substring test on the whole class attribute, so classes such as
        // "code-box-header" also match here.
        if (!incluirCodigo && classes.Contains("code-box"))
        {
            FimDeLinha(sb);
            sb.Append("(código)\n");
            return;
        }

        if (classes.Contains("pensando-fim"))
            return;

        if (classes.Contains("mem-estado") || classes.Contains("copy-btn") || classes.Contains("code-box-header"))
            return;

        switch (tag)
        {
            case "br": sb.Append('\n'); return;
            case "hr": FimDeBloco(sb); return;
            case "li":
                FimDeLinha(sb);
                // Only li siblings are counted, so the third li of an ol gives "3. ".
                sb.Append(no.ParentNode?.Name == "ol"
                    ? (no.ParentNode.ChildNodes.Where(n => n.Name == "li").ToList().IndexOf(no) + 1) + ". "
                    : "• ");
                foreach (var c in no.ChildNodes) Visitar(c, sb, pre, incluirCodigo);
                FimDeLinha(sb);
                return;
            // Every cell, the last one included, is followed by " | ". The row ends its line, and
            // the final cleanup removes the space before the newline, so a row reads "a | b |".
            case "td" or "th":
                foreach (var c in no.ChildNodes) Visitar(c, sb, pre, incluirCodigo);
                sb.Append(" | ");
                return;
            case "img":
                var alt = HtmlEntity.DeEntitize(no.GetAttributeValue("alt", "")).Trim();
                if (alt.Length > 0) sb.Append('[').Append(alt).Append(']');
                return;
            case "pre":
                FimDeBloco(sb);
                if (incluirCodigo)
                {
                    foreach (var c in no.ChildNodes) Visitar(c, sb, true, incluirCodigo);
                    FimDeBloco(sb);
                }
                else sb.Append("(código)\n");
                return;
        }

        var bloco = Blocos.Contains(tag) || classes.Contains("code-box")
            || classes.Contains("mem-resposta") || classes.Contains("mem-leitura");
        if (bloco) FimDeLinha(sb);
        foreach (var c in no.ChildNodes) Visitar(c, sb, pre, incluirCodigo);
        if (bloco)
        {
            // Headings h1 to h4, lists, paragraphs and tables end with a blank line. Other blocks,
            // such as div or tr, end with a single newline.
            if (tag is "h1" or "h2" or "h3" or "h4" or "ul" or "ol" or "p" or "table")
                FimDeBloco(sb);
            else
                FimDeLinha(sb);
        }
    }

    private static void FimDeLinha(StringBuilder sb)
    {
        if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
    }

    /// <summary>
    /// Makes the text end in exactly two newlines. After "abc" it gives "abc\n\n", and after
    /// "abc\n\n" it adds nothing. On an empty builder it adds nothing, so the text never starts
    /// with blank lines.
    /// </summary>
    private static void FimDeBloco(StringBuilder sb)
    {
        FimDeLinha(sb);
        if (sb.Length > 1 && sb[^2] != '\n') sb.Append('\n');
    }
}
