/*
 * Checks a Python file on request: after confirming the file exists, ends in .py and the question
 * contains a request word, it finds a Python interpreter and parses the code with it. Each
 * reported syntax error goes to Consertar, which edits the in-memory line list, and parsing
 * repeats until the code is valid, an error has no repair or 25 repairs are used; an error still
 * reported after them is left pending. Estilo then rewrites a few patterns and collects warnings
 * into the same lists. The file is written only when no error is left pending and something
 * changed, after the original is copied to a backup. Every outcome comes back as HTML.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraRo.Services;

// Verificação de arquivos Python: valida a sintaxe no próprio Python, corrige o
// que é erro claro, deixa os avisos de estilo registrados e grava o resultado
// com um backup ao lado.
public static class AnaliseDePython
{
    // Valida a sintaxe com ast.parse, lendo o código por stdin, e responde em JSON.
    private const string ScriptSintaxe =
        "import ast,sys,json\n" +
        "src=sys.stdin.buffer.read().decode('utf-8','replace')\n" +
        "try:\n ast.parse(src);print(json.dumps({'ok':True}))\n" +
        "except SyntaxError as e:\n print(json.dumps({'ok':False,'line':e.lineno or 1,'msg':e.msg}))\n";

    /// <summary>
    /// Every path returns HTML; plain text such as the file name and error messages goes through H,
    /// while the descriptions from Consertar and Estilo are already HTML and are inserted as they
    /// are.
    /// </summary>
    public static string Responder(string pergunta, string caminho)
    {
        string nome = Path.GetFileName(caminho);
        if (!File.Exists(caminho))
            return $"<p>Não achei o arquivo <strong>{H(nome)}</strong> (ele foi movido ou apagado?).</p>";
        if (!Path.GetExtension(caminho).Equals(".py", StringComparison.OrdinalIgnoreCase))
            return $"<p>Por enquanto eu só leio arquivos de <strong>Python</strong> (.py). O <strong>{H(nome)}</strong> é de outro tipo.</p>";

        string pergNorm = QuaraRo.Rower.RowerEngine.NormalizarTexto(pergunta);
        string original = File.ReadAllText(caminho);
        // Counting pieces split on '\n' gives one more than the number of newlines, so "a\nb\n" is
        // reported as 3 lines.
        int qtdLinhas = original.Split('\n').Length;

        if (!Verbos.IsMatch(pergNorm))
            return $"<p>Recebi o arquivo <strong>{H(nome)}</strong> ({qtdLinhas} linhas). " +
                   "Quer que eu verifique se tem bugs? É só pedir. 🙂</p>";

        string? python = AcharPython();
        if (python is null)
            return "<p>Preciso do Python instalado para verificar o arquivo e não encontrei no seu PC.</p>";

        // Splitting on '\n' alone leaves any '\r' at the end of each line; Consertar puts it back
        // after editing, and rejoining with '\n' restores CRLF endings unchanged.
        var linhas = original.Split('\n').ToList();
        var corrigidos = new List<string>();
        string? pendencia = null;

        for (int passo = 0; passo <= 25; passo++)   // um bug por vez; a última leitura só confere
        {
            var erro = Sintaxe(python, string.Join("\n", linhas));
            if (erro is null) break;
            var (numero, msg) = erro.Value;

            string? feito = passo < 25 ? Consertar(linhas, numero, msg) : null;
            // An error with no repair, or one still left after 25 repairs, ends the loop, and
            // pendencia then blocks both Estilo and any write.
            if (feito is null) { pendencia = $"linha {numero}: {msg}"; break; }
            corrigidos.Add(feito);
        }

        var avisos = new List<string>();
        // Estilo adds to corrigidos, so a file whose only issues are '== None' or a bare 'except:'
        // is still rewritten and backed up.
        if (pendencia is null) Estilo(linhas, corrigidos, avisos);

        if (corrigidos.Count == 0 && pendencia is null)
        {
            string corpo = avisos.Count == 0
                ? "<p>Não achei bugs neste arquivo. 🎉</p>"
                : $"<p>Não achei erros que quebrem o código, só pontos de atenção:</p>{Lista(avisos)}<p>Não mexi no arquivo.</p>";
            return $"<p>Deixa eu ler:</p>{AcoesWindows.Passo(0, AcoesWindows.Arquivo, "Lendo e verificando alguns bugs...", "Verificação concluída", corpo)}";
        }

        if (pendencia is not null)
        {
            // Nunca grava arquivo estragado se nem todo erro foi resolvido.
            string corpo = $"<p>Achei um bug que não consegui corrigir sozinho: <code>{H(pendencia)}</code>." +
                           (corrigidos.Count > 0 ? $"</p><p>Cheguei a ajeitar:</p>{Lista(corrigidos)}" : "</p>") +
                           "<p>Não mexi no arquivo original.</p>";
            return $"<p>Deixa eu ler:</p>{AcoesWindows.Passo(0, AcoesWindows.Arquivo, "Lendo e verificando alguns bugs...", "Verificação concluída", corpo)}";
        }

        // If script.py.bak already exists, the current time in yyyyMMdd-HHmmss form is inserted,
        // giving script.py.<time>.bak, so an earlier backup is not replaced.
        string backup = caminho + ".bak";
        if (File.Exists(backup)) backup = caminho + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";

        string corpo2 = (corrigidos.Count == 1 ? "<p>Achei um bug:</p>" : $"<p>Achei {corrigidos.Count} bugs:</p>") +
                        Lista(corrigidos) +
                        (avisos.Count > 0 ? $"<p>E pontos de atenção que deixei como estão:</p>{Lista(avisos)}" : "") +
                        $"<p>Vou criar o backup do original (<code>{H(Path.GetFileName(backup))}</code>) e corrigir.</p>";
        string resultado;
        try
        {
            // The copy runs first and does not overwrite, so when it throws the original file has
            // not been touched and the message is shown instead of the success text.
            File.Copy(caminho, backup);
            File.WriteAllText(caminho, string.Join("\n", linhas));
            resultado = $"<p>Pronto! Corrigi o <strong>{H(nome)}</strong>. O original ficou guardado em " +
                        $"<strong>{H(backup)}</strong>.</p>";
        }
        catch (Exception ex)
        {
            resultado = $"<p>Não consegui gravar a correção: {H(ex.Message)}</p>";
        }

        return "<p>Deixa eu ler:</p>" +
               AcoesWindows.Passo(0, AcoesWindows.Arquivo, "Lendo e verificando alguns bugs...", "Verificação concluída", corpo2) +
               AcoesWindows.Passo(2.8, AcoesWindows.Lapis, "Corrigindo...", "Corrigido", resultado) +
               $"<div class=\"mem-resposta\" style=\"--d:5.4s\"><h3>Resumo</h3>" +
               $"<ul><li><strong>{corrigidos.Count}</strong> {(corrigidos.Count == 1 ? "bug corrigido" : "bugs corrigidos")} em <strong>{H(nome)}</strong></li>" +
               $"<li>Backup do original: <code>{H(Path.GetFileName(backup))}</code> (na mesma pasta)</li>" +
               (avisos.Count > 0 ? $"<li><strong>{avisos.Count}</strong> ponto(s) de atenção que deixei como estão</li>" : "") +
               "</ul><p>Se algo não ficou como você queria, é só voltar o backup. Quer que eu verifique outro arquivo?</p></div>";
    }

    // Linhas que abrem bloco; usadas para achar o dois-pontos que faltou.
    private static readonly Regex Bloco = new(
        "^(\\s*)(if|elif|else|for|while|def|class|try|except|finally|with|async\\s+def)\\b(.*)$",
        RegexOptions.Compiled);

    // Aplica a correção e devolve a descrição pronta para HTML (ou null se o erro
    // não tem conserto seguro: nesse caso nada é gravado).
    private static string? Consertar(List<string> linhas, int numero, string msg)
    {
        // numero is 1-based as Python reports it; a line outside the list gets no repair.
        int i = numero - 1;
        if (i < 0 || i >= linhas.Count) return null;
        // The '\r' is removed before matching so the patterns see the bare line, and fimLinha
        // restores it in every rewrite.
        string fimLinha = linhas[i].EndsWith('\r') ? "\r" : "";
        string linha = linhas[i].TrimEnd('\r');

        // print "oi" de Python 2.
        var print = Regex.Match(linha, @"^(\s*)print\s+(?!\()(.+)$");
        // The repairs are tried in order (print, colon, pass) and the first two do not look at
        // msg; the lookahead skips lines already written as print(...), so '    print "oi"  '
        // becomes '    print("oi")'.
        if (print.Success)
        {
            linhas[i] = $"{print.Groups[1].Value}print({print.Groups[2].Value.TrimEnd()}){fimLinha}";
            return $"Linha {numero}: <code>print</code> sem parênteses (estilo Python 2): virou <code>print(...)</code>.";
        }

        var bloco = Bloco.Match(linha);
        if (bloco.Success)
        {
            // Text from the first ' #' onward is kept after the inserted colon: 'if x > 1 # check'
            // becomes 'if x > 1: # check'.
            string semComentario = linha.Contains(" #") ? linha[..linha.IndexOf(" #", StringComparison.Ordinal)] : linha;
            string tira = semComentario.TrimEnd();
            // A line ending in ',', '(' or '\\' continues on the next line, so no colon is added
            // here; a line already ending in ':' falls through to the pass repair.
            if (!tira.EndsWith(':') && !tira.EndsWith(',') && !tira.EndsWith('(') && !tira.EndsWith('\\'))
            {
                linhas[i] = tira + ":" + linha[semComentario.Length..] + fimLinha;
                return $"Linha {numero}: faltava o <code>:</code> no fim do <code>{H(bloco.Groups[2].Value.Trim())}</code>.";
            }
        }

        // Bloco sem nada dentro: coloca um pass.
        if (msg.Contains("indented block", StringComparison.OrdinalIgnoreCase))
        {
            // The nearest non-blank line above sets the indentation; with '    def f():' the pass
            // is inserted at eight spaces before the reported line, shifting later lines down by
            // one. Leading whitespace is counted in characters, so a tab counts as one.
            int j = i - 1;
            while (j >= 0 && linhas[j].Trim().Length == 0) j--;
            if (j >= 0)
            {
                string recuo = new(' ', linhas[j].Length - linhas[j].TrimStart().Length + 4);
                linhas.Insert(i, recuo + "pass" + fimLinha);
                return $"Linha {numero}: o bloco ficou sem nada dentro; coloquei um <code>pass</code>.";
            }
        }

        // null makes Responder record the error as pending, so nothing is written.
        return null;
    }

    // Comparação com None via == e "except:" sem tipo são trocados
    // automaticamente; argumento padrão mutável vira aviso.
    private static void Estilo(List<string> linhas, List<string> corrigidos, List<string> avisos)
    {
        // A line gets at most one change per run: after the None rewrite, continue skips the
        // except check for that line.
        for (int i = 0; i < linhas.Count; i++)
        {
            string linha = linhas[i];
            if (linha.TrimStart().StartsWith('#')) continue;

            // The lookbehind skips '==' preceded by another comparison character; 'if x == None:'
            // becomes 'if x is None:'.
            string nova = Regex.Replace(linha, @"(?<![=!<>])==\s*None\b", "is None");
            nova = Regex.Replace(nova, @"!=\s*None\b", "is not None");
            if (nova != linha)
            {
                linhas[i] = nova;
                corrigidos.Add($"Linha {i + 1}: comparação com <code>None</code> deve usar <code>is</code>/<code>is not</code> (e não <code>==</code>/<code>!=</code>).");
                continue;
            }

            // Indentation and the rest of the line are kept: '  except:  # ignore' becomes '
            // except Exception:  # ignore'.
            var exceto = Regex.Match(linha, @"^(\s*)except\s*:(.*)$");
            if (exceto.Success)
            {
                linhas[i] = $"{exceto.Groups[1].Value}except Exception:{exceto.Groups[2].Value}";
                corrigidos.Add($"Linha {i + 1}: <code>except:</code> sem tipo engole até Ctrl+C; virou <code>except Exception:</code>.");
                continue;
            }

            // Mutable defaults are only reported; the line is never edited.
            if (Regex.IsMatch(linha, @"^\s*def\s+\w+\(.*=\s*(\[\]|\{\})"))
                avisos.Add($"Linha {i + 1}: argumento padrão mutável (<code>[]</code> ou <code>{{}}</code>) guarda valores entre chamadas; prefira <code>None</code>.");
        }
    }

    // Roda o script de sintaxe; devolve a linha e a mensagem do erro, ou null se o código está válido.
    private static (int, string)? Sintaxe(string python, string codigo)
    {
        try
        {
            // The script goes in with -c and the code through stdin, so no temporary file is
            // written.
            using var processo = Process.Start(new ProcessStartInfo(python)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true,
                UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                ArgumentList = { "-c", ScriptSintaxe }
            })!;
            // Reading stdout starts before stdin is written, so a full output pipe cannot stall
            // the child while the parent is still writing; disposing the writer closes stdin and
            // ends the script's read.
            var saida = processo.StandardOutput.ReadToEndAsync();
            using (var entrada = new StreamWriter(processo.StandardInput.BaseStream, new UTF8Encoding(false)))
                entrada.Write(codigo);

            if (!processo.WaitForExit(15000))
            {
                try { processo.Kill(true); } catch { }
                return (1, "o Python demorou demais");
            }
            using var doc = JsonDocument.Parse(saida.Result);
            return doc.RootElement.GetProperty("ok").GetBoolean()
                ? null
                : (doc.RootElement.GetProperty("line").GetInt32(), doc.RootElement.GetProperty("msg").GetString() ?? "erro");
        }
        catch (Exception ex)
        {
            // Start failures and unreadable JSON also come back as a line-1 error, so the caller
            // never sees an exception from here.
            return (1, ex.Message);
        }
    }

    /// <summary>
    /// Each name is tried in order through the normal executable search; the first that answers
    /// --version with exit code 0 within 5 seconds is used, and names that fail to start are
    /// skipped.
    /// </summary>
    private static string? AcharPython()
    {
        foreach (var candidato in new[] { "python3", "python" })
        {
            try
            {
                var teste = new ProcessStartInfo(candidato, "--version")
                { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                using var p = Process.Start(teste);
                if (p is not null && p.WaitForExit(5000) && p.ExitCode == 0) return candidato;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Items are inserted without encoding, so callers must pass HTML that is already escaped.
    /// </summary>
    private static string Lista(IEnumerable<string> itens) =>
        "<ul>" + string.Concat(itens.Select(i => $"<li>{i}</li>")) + "</ul>";

    private static string H(string s) => WebUtility.HtmlEncode(s);

    // Palavras que indicam pedido de verificação ou correção.
    private static readonly Regex Verbos = new(
        "bug|erro|verific|corrig|revis|problema|conserta|arrum|confere|confira|analis",
        RegexOptions.Compiled);
}
