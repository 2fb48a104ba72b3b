/*
 * Answers a few chat requests by acting on the local Windows machine and returning HTML. Tentar
 * checks, in order, for a file-creation request with a drive path, a request for PC specifications
 * and a question about the Windows version, and returns null when none matches. Hardware data
 * comes from short PowerShell scripts that print '|'-separated lines, which are split here; a
 * failure shows a could-not-read text instead of throwing. Every screen is assembled with Passo:
 * animated status boxes followed by answer blocks timed with a CSS --d delay.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using QuaraRo.Rower;
namespace QuaraRo.Services;

/// <summary>
/// Meltevel executando de verdade no seu Windows. Cada tela sai no mesmo
/// estilo da "Acessando Memory", com passo a passo e resultado.
/// </summary>
public static class AcoesWindows
{
    internal const string Cerebro = "<svg viewBox=\"0 0 24 24\"><circle cx=\"12\" cy=\"12\" r=\"8\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"/><path d=\"M12 7v5l3 2\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"/></svg>";
    /// <summary>Ícone do lápis.</summary>
    internal const string Lapis = "<svg viewBox=\"0 0 24 24\"><path d=\"M4 20l1-4L16 5a2.1 2.1 0 0 1 3 3L8 19z M14 7l3 3\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>";
    private const string Terminal = "<svg viewBox=\"0 0 24 24\"><path d=\"M4 7l5 5-5 5M12 18h8\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>";
    internal const string Arquivo = "<svg viewBox=\"0 0 24 24\"><path d=\"M6 3h8l5 5v13H6z M14 3v5h5 M9 13h6M9 17h6\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>";
    private const string Check = "<svg class=\"mem-check\" viewBox=\"0 0 24 24\"><circle cx=\"12\" cy=\"12\" r=\"10\" fill=\"#34c759\"/><path d=\"M7.5 12.5l3 3 6-6.5\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg>";

    /// <summary>
    /// Group 1 matches cria, crie, criar or crier as a whole word. The lazy .*? then reaches the
    /// first drive-letter path, which is group 2. That path runs to the end of the line or to the
    /// first quote, &lt;, &gt;, |, ? or *.
    /// </summary>
    static readonly Regex Caminho = new(
        @"\b(cri[ae]r?)\b.*?([A-Za-z]:\\[^\r\n""<>|?*]*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string? Tentar(string pergunta)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Keyword checks use the normalized text, while the path regex runs on the raw question,
        // so the path keeps exactly what was typed.
        var texto = RowerEngine.NormalizarTexto(pergunta);

        // File creation is checked before everything else. Example: "crie um arquivo em
        // C:\Temp\notas.txt." captures "C:\Temp\notas.txt.", and the trailing dot is trimmed
        // before CriarArquivo.
        var cam = Caminho.Match(pergunta);
        if (cam.Success && texto.Contains("arquivo", StringComparison.Ordinal))
            return CriarArquivo(cam.Groups[2].Value.Trim().TrimEnd('.', ',', ';', '!', ' ', '\''));

        // Specs need both a request word and a word naming the machine or its owner; the bare
        // substring "meu" counts, so "specs do meu" is enough.
        var pede = texto.Contains("specs", StringComparison.Ordinal)
            || texto.Contains("especificac", StringComparison.Ordinal)
            || texto.Contains("configuracao do meu", StringComparison.Ordinal);
        var quem = texto.Contains("pc", StringComparison.Ordinal)
            || texto.Contains("computador", StringComparison.Ordinal)
            || texto.Contains("notebook", StringComparison.Ordinal)
            || texto.Contains("meu", StringComparison.Ordinal);
        if (pede && quem)
            return Specs();

        if (texto.Contains("versao", StringComparison.Ordinal)
            && texto.Contains("windows", StringComparison.Ordinal)
            && (texto.Contains("minha", StringComparison.Ordinal) || texto.Contains("qual", StringComparison.Ordinal)))
            return VersaoDoWindows();

        return null;
    }

    static string VersaoDoWindows()
    {
        // Prints a single "Caption|Version.UBR" line, where UBR is read from the registry; a
        // failed run becomes an empty string.
        var saida = Powershell(
            "$o=Get-CimInstance Win32_OperatingSystem; $u=(Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion').UBR; " +
            "$o.Caption + '|' + $o.Version + '.' + $u") ?? "";
        string corpo;
        var part = saida.Split('|');
        // Any output that does not split into exactly two parts shows the could-not-read text; an
        // empty string splits into one part.
        if (part.Length == 2)
            corpo = $"<p>Executei um comando e o seu Windows é <strong>{H(part[0].Replace("Microsoft ", "").Trim())}</strong> na compilação <strong>{H(part[1].Trim())}</strong>.</p>" +
                    "<p>Se precisar de mais algo, é só chamar.</p>";
        else
            corpo = "<p>Não consegui ler a versão do Windows agora (o comando não respondeu).</p><p>Se precisar de mais algo, é só chamar.</p>";
        return "<p>Deixe eu ver...</p>" + Passo(0, Terminal, "Executando o comando", "Comando executado", corpo);
    }

    /// <summary>
    /// CPU, RAM, disco e placa de vídeo de uma vez, no mesmo estilo de caixas
    /// em sequência das outras anotações.
    /// </summary>
    static string Specs()
    {
        // GB inteiro a partir de bytes, como o Windows exibe.
        double GB(double bytes) => Math.Round(bytes / 1073741824.0);

        // Each area is read by its own PowerShell run, so a failing query blanks only its own line
        // of the answer.
        var saida = Powershell(
            "$c=Get-CimInstance Win32_Processor|Select-Object -First 1; $c.Name.Trim() + '|' + $c.NumberOfCores + '|' + $c.NumberOfLogicalProcessors");
        // Four fields: capacity summed over all modules, then type code, configured speed and
        // module count taken from the first module.
        var mem = Powershell(
            "$m=@(Get-CimInstance Win32_PhysicalMemory); ($m|Measure-Object Capacity -Sum).Sum.ToString() + '|' + $m[0].SMBIOSMemoryType + '|' + $m[0].ConfiguredClockSpeed + '|' + $m.Count");
        var discoRaw = Powershell(
            "$d=Get-CimInstance Win32_LogicalDisk -Filter \"DeviceID='C:'\"; $d.Size.ToString() + '|' + $d.FreeSpace.ToString()");
        var video = Powershell(
            "(Get-CimInstance Win32_VideoController|ForEach-Object Name) -join '; '");
        var so = Powershell("(Get-CimInstance Win32_OperatingSystem).Caption");

        var cpu = "não consegui ler";
        var p = (saida ?? "").Split('|');
        if (p.Length == 3)
        {
            cpu = $"<strong>{H(p[0])}</strong> ({p[1]} núcleos e {p[2]} threads)";
        }

        var ram = "não consegui ler";
        var dicaMemoria = "";
        var linhaMem = (mem ?? "").Split('|');
        if (linhaMem.Length == 4 && double.TryParse(linhaMem[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var memBytes))
        {
            // Bytes become whole GB by dividing by 1024^3 and rounding: 17179869184 bytes gives
            // 16.
            var gb = GB(memBytes);
            var tipo = linhaMem[1] switch
            {
                "20" => "DDR", "21" => "DDR2", "24" => "DDR3", "26" => "DDR4",
                "34" => "DDR5", "30" => "LPDDR4", "35" => "LPDDR5", _ => ""
            };
            var mts = int.TryParse(linhaMem[2], out var mhz) && mhz > 0 ? $" de {mhz}MT/s" : "";
            // An unknown type leaves two spaces, as in "16GB  de 3200MT/s", and Replace folds them
            // back to one.
            ram = $"<strong>{gb}GB {tipo}{mts}</strong>".Replace("GB  ", "GB ");
            // Rounded GB of 16 and up counts as roomy, 8 to 15 as enough, and below 8 as tight.
            dicaMemoria = gb >= 16 ? "memória folgada para o dia a dia"
                        : gb >= 8  ? "memória suficiente para o uso comum"
                        :            "memória justa: feche programas pesados";
        }

        var disco = "não consegui ler";
        var dicaDisco = "";
        var linhaDisco = (discoRaw ?? "").Split('|');
        if (linhaDisco.Length == 2
            && double.TryParse(linhaDisco[0], out var tam)
            && double.TryParse(linhaDisco[1], out var livre))
        {
            // Example: 500000000000 bytes total and 50000000000 free give 419GB used of 466GB with
            // 47GB left. Since 0.10 is under 0.15, the low-space hint is chosen.
            disco = $"<strong>{GB(tam - livre)}GB usados de {GB(tam)}GB</strong>. Resta <strong>{GB(livre)}GB</strong>";
            dicaDisco = livre / tam < 0.15 ? "pouco espaço livre no disco (menos de 15%)" : "espaço livre no disco em dia";
        }

        var sistema = (so ?? "Windows").Replace("Microsoft ", "").Trim();
        var passo1 = "<p>A sua CPU é " + cpu + ". Agora a RAM:</p>";
        var passo2 = "<p>A sua é " + ram + ". Agora o disco:</p>";
        var passo3 = "<p>O seu disco (C:) tem no total " + disco + ". Agora a placa de vídeo:</p>";
        var passo4 = "<p>A sua placa de vídeo é <strong>" + H(string.IsNullOrWhiteSpace(video) ? "não identificada" : video) + "</strong>. Por fim, o sistema:</p>";
        var passo5 = "<p>Você usa o <strong>" + H(sistema) + "</strong>.</p>";
        var resp = new StringBuilder("<h3>Resumo do seu PC</h3><ul>");
        resp.Append($"<li><strong>CPU:</strong> {cpu}</li><li><strong>RAM:</strong> {ram}</li><li><strong>Disco C:</strong> {disco}</li>");
        resp.Append($"<li><strong>Vídeo:</strong> {H(video ?? "?")}</li></ul>");
        // Hints from sections that failed to parse stay empty and are dropped; if none remain, the
        // summary sentence is left out.
        var dicas = new[] { dicaMemoria, dicaDisco }.Where(s => s.Length > 0).ToList();
        if (dicas.Count > 0) resp.Append("<p>Em resumo: " + string.Join("; ", dicas) + ".</p>");
        resp.Append("<p>Se quiser, me diga o que você usa (por exemplo <strong>\"Eu tenho um CPU ...\"</strong>) que eu guardo na Meltevel Memory.</p>");

        // Steps are staggered 2.8s apart (0, 2.8, 5.6, 8.4, 11.2), and the summary waits until
        // 12.2s, one second after the last step.
        return "<p>Vou ver as especificações do seu PC, começando pela CPU:</p>" +
               Passo(0, Terminal, "Executando o comando", "Comando executado", passo1) +
               Passo(2.8, Terminal, "Executando o comando", "Comando executado", passo2) +
               Passo(5.6, Terminal, "Executando o comando", "Comando executado", passo3) +
               Passo(8.4, Terminal, "Executando o comando", "Comando executado", passo4) +
               Passo(11.2, Terminal, "Executando o comando", "Comando executado", passo5) +
               $"<div class=\"mem-resposta\" style=\"--d:12.2s\">{resp}</div>";
    }

    static string CriarArquivo(string caminho)
    {
        string corpo;
        try
        {
            // GetFullPath resolves relative parts such as ".." first, so the protection check and
            // the creation both see the normalized path.
            var full = Path.GetFullPath(caminho);
            if (Protegido(full))
            {
                corpo = "<p>Essa pasta é do sistema do Windows, então eu não mexo nela. Escolha outra pasta (por exemplo uma dentro de Documentos).</p>";
            }
            else
            {
                // A path with an extension is treated as the file itself; one without is treated
                // as a folder that receives a new text file.
                var ehArquivo = Path.HasExtension(full);
                var pasta = ehArquivo ? Path.GetDirectoryName(full)! : full;
                Directory.CreateDirectory(pasta);
                var final = ehArquivo ? full : Unico(Path.Combine(pasta, "Novo arquivo.txt"));
                // An existing named file is reported and left untouched; only the folder case
                // picks a fresh name through Unico.
                if (ehArquivo && File.Exists(final))
                    corpo = "<p>O arquivo <strong>" + H(final) + "</strong> já existe, então não mexi nele.</p>";
                else
                {
                    // The stream is disposed at once, so the new empty file is not left open.
                    using (File.Create(final)) { }
                    corpo = "<p>Pronto! Criei o arquivo <strong>" + H(final) + "</strong>. Ele está vazio, é só abrir e escrever.</p>";
                }
            }
        }
        catch (Exception ex)
        {
            corpo = "<p>Não consegui criar: " + H(ex.Message) + "</p>";
        }

        return "<p>Vou criar nesta pasta: <code>" + H(caminho) + "</code></p>" +
               Passo(0, Lapis, "Criando...", "Criado", corpo);
    }

    static bool Protegido(string caminho)
    {
        // GetFolderPath returns an empty string when a special folder does not exist; such entries
        // are skipped below.
        var protegidas = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        };
        // A bare drive root is refused: for "C:\" both the root and the path trim to "C:", so the
        // lengths match.
        if (Path.GetPathRoot(caminho)?.TrimEnd('\\').Length == caminho.TrimEnd('\\').Length) return true;
        // Case-insensitive prefix match; empty entries are skipped because StartsWith("") would
        // match every path.
        return protegidas.Any(p => p.Length > 0 && caminho.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    static string Unico(string arquivo)
    {
        // Example: if "Novo arquivo.txt" exists, the loop tries "Novo arquivo (2).txt", then (3),
        // and so on until a name is free.
        if (!File.Exists(arquivo)) return arquivo;
        var pasta = Path.GetDirectoryName(arquivo)!;
        int n = 2;
        while (true)
        {
            var candidato = Path.Combine(pasta, $"Novo arquivo ({n}).txt");
            if (!File.Exists(candidato)) return candidato;
            n++;
        }
    }

    static string? Powershell(string script)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // ArgumentList passes each item as its own argument, so the script needs no manual
            // quoting. The Stop preference turns script errors into a non-zero exit code, which
            // becomes null below.
            foreach (var valor in new[] { "-NoProfile", "-NonInteractive", "-Command", "$ErrorActionPreference='Stop'; " + script })
                psi.ArgumentList.Add(valor);
            using var proc = Process.Start(psi);
            if (proc is null) return null;
            // Reading starts before the wait, so a full output pipe cannot stall the child while
            // this side waits.
            var saida = proc.StandardOutput.ReadToEndAsync();
            // After 20 seconds the whole process tree is killed and null is returned; an error
            // during the kill is ignored.
            if (!proc.WaitForExit(20000)) { try { proc.Kill(true); } catch { } return null; }
            return proc.ExitCode == 0 ? saida.Result.Trim() : null;
        }
        catch { return null; }
    }

    internal static string Passo(double d, string icone, string durante, string depois, string corpo)
    {
        // For d > 0 the string closes the class attribute and opens a style attribute, giving
        // class="mem-leitura mem-depois" style="--d:2.8s"; at 0 the box has no delay. The
        // invariant culture keeps the dot, so 2.8 never becomes 2,8 in CSS.
        var classe = d > 0 ? " mem-depois\" style=\"--d:" + d.ToString(CultureInfo.InvariantCulture) + "s" : "";
        var tempo = d.ToString(CultureInfo.InvariantCulture);
        return $"<div class=\"mem-leitura{classe}\"><span class=\"mem-estado mem-lendo\">{icone}<span>{durante}</span><span class=\"mem-bolas\"><i></i><i></i><i></i></span></span>" +
               $"<span class=\"mem-estado mem-leu\">{icone}<span>{depois}</span>{Check}</span></div>" +
               $"<div class=\"mem-resposta\" style=\"--d:{tempo}s\">{corpo}</div>";
    }

    /// <summary>
    /// Encodes characters such as &lt; and &amp; so text from PowerShell or file paths shows as
    /// text rather than markup.
    /// </summary>
    static string H(string s) => WebUtility.HtmlEncode(s);
}
