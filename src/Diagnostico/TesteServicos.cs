/*
 * Runs a headless self-test of the assistant's services and writes a pass/fail report to a file.
 * Executar calls five sections in a fixed order: usage limits, memory, reply engine, chat view
 * model and HTML text extraction. Each section builds fresh objects on its own temporary folder.
 * Every assertion goes through Conferir, which appends one line to the shared report and counts
 * failures. Time-dependent checks pass the services a lambda that reads a local variable, so
 * reassigning that variable moves the clock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using QuaraRo.Models;
using QuaraRo.Render;
using QuaraRo.Rower;
using QuaraRo.Services;
using QuaraRo.ViewModels;

namespace QuaraRo.Diagnostico;

/// <summary>
/// Teste real dos serviços, sem abrir janela: fala de verdade com o <see cref="MotorRower"/> e o <see cref="ChatViewModel"/>.
/// </summary>
public static class TesteServicos
{
    /// <summary>
    /// Report text shared by all sections and written out by Executar at the end. It and _falhas
    /// are static and nothing resets them, so a second Executar in the same process appends to the
    /// first run and keeps counting from it.
    /// </summary>
    static readonly StringBuilder Relatorio = new();
    /// <summary>
    /// Number of failed checks, plus one if an exception aborted the run; it decides the return
    /// value of Executar.
    /// </summary>
    static int _falhas;

    /// <summary>
    /// Records one assertion. A failure increments _falhas, and the line starts with an
    /// eight-character status column followed by the name. The detail, such as the text actually
    /// received, is appended only when the check failed and a detail was given.
    /// </summary>
    static void Conferir(string nome, bool ok, string? detalhe = null)
    {
        if (!ok)
        {
            _falhas++;
        }
        Relatorio.AppendLine((ok ? "OK      " : "FALHOU  ") + nome + (!ok && detalhe is not null ? "  -> " + detalhe : ""));
    }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise. A single GUID-based base path gets a
    /// different suffix per section, so their saved files never mix.
    /// </summary>
    public static int Executar(string saida)
    {
        var pasta = Path.Combine(Path.GetTempPath(), "QuaraRoTeste_" + Guid.NewGuid().ToString("N"));
        try
        {
            // An exception in any section skips the sections after it; the catch records it as one
            // extra failure together with the full exception text.
            Tokens(pasta + "_t");
            Memoria(pasta + "_m");
            MotorComMemoria(pasta + "_e");
            Tela(pasta + "_v");
            Texto();
            Relatorio.AppendLine(_falhas == 0 ? "\nTUDO CERTO" : $"\n{_falhas} FALHA(S)");
        }
        catch (Exception ex)
        {
            _falhas++;
            Relatorio.AppendLine("ERRO NO TESTE: " + ex);
        }
        // Runs outside the try, so the report is written even when a section threw; an exception
        // here propagates to the caller.
        File.WriteAllText(saida, Relatorio.ToString());
        return _falhas == 0 ? 0 : 1;
    }

    /// <summary>
    /// Exercises usage accounting under a clock the test controls. The lambda reads the local
    /// agora, so reassigning agora moves time for this instance and for every other instance built
    /// with the same lambda.
    /// </summary>
    static void Tokens(string pasta)
    {
        var agora = new DateTime(2026, 11, 2, 12, 0, 0, DateTimeKind.Utc);
        var tokens = new MeltevelTokens(new Configuracao(pasta), () => agora);
        // Expected starting state on an empty folder: Home plan, limit 20 and 0% use.
        Conferir("plano começa em Home com 20 mensagens e 0% de uso", tokens.Plano == "Meltevel Home" && tokens.Limite == 20 && tokens.UsoPct == 0);
        Conferir("limites dos planos: Go 55.000, Extended 120.000, Ultra 180.000",
            MeltevelTokens.LimiteDoPlano("Meltevel Go") == 55000 && MeltevelTokens.LimiteDoPlano("Extended") == 120000 && MeltevelTokens.LimiteDoPlano("Meltevel Ultra") == 180000);
        // An unknown plan name falls back to the Home limit of 20.
        Conferir("plano desconhecido vira Home", MeltevelTokens.LimiteDoPlano("Meltevel Advanced") == 20);

        var crystal = Modelo.Achar("crystal");
        // Only Extended and Ultra unlock crystal. The plans are walked in order, ending back on
        // Home for the spending checks below.
        Conferir("Crystal bloqueado no Home", !tokens.Libera(crystal));
        tokens.DefinirPlano("Meltevel Go");
        Conferir("Crystal bloqueado no Go", !tokens.Libera(crystal));
        tokens.DefinirPlano("Meltevel Extended");
        Conferir("Crystal liberado no Extended", tokens.Libera(crystal) && tokens.Limite == 120000);
        tokens.DefinirPlano("Meltevel Ultra");
        Conferir("Crystal liberado no Ultra", tokens.Libera(crystal));
        tokens.DefinirPlano("Meltevel Home");
        // Models with no minimum plan must stay available on the lowest plan.
        Conferir("modelos sem plano mínimo liberados no Home", Modelo.Todos.Where(m => m.PlanoMinimo is null).All(tokens.Libera));

        // O modelo grátis não conta no Home.
        Conferir("modelo grátis não conta no Home", tokens.TentarGastar(0) && tokens.Gastos == 0);
        // On Home every message counts as one regardless of its weight. Twenty sends alternating
        // 550 and 30 give Gastos 20 and UsoPct 20/20 = 100%, and the test still expects no block.
        var ok = true;
        for (var i = 0; i < 20; i++)
        {
            ok &= tokens.TentarGastar(i % 2 == 0 ? 550 : 30);
        }
        Conferir("20 mensagens (qualquer modelo) cabem no Home e dão 100%", ok && tokens.Gastos == 20 && tokens.UsoPct == 100 && !tokens.Bloqueado);
        // The 21st attempt is refused and starts the block, so the remaining time right after it
        // is the full 5h0min.
        Conferir("a 21ª mensagem é recusada e bloqueia", !tokens.TentarGastar(250) && tokens.Bloqueado);
        Conferir("mensagem de bloqueio fala em 5h0min", tokens.MensagemInsuficiente().Contains("5h0min"), tokens.MensagemInsuficiente());

        // Two and a half hours later the expected remainder is 5h − 2h30 = 2h30min, which shows
        // the block counts from the moment it started.
        agora = agora.AddHours(2).AddMinutes(30);
        Conferir("depois de 2h30 faltam 2h30min", tokens.TempoRestanteFormatado() == "2h30min", tokens.TempoRestanteFormatado());
        // Even a zero-cost send is refused while blocked, unlike the free send that passed
        // earlier.
        Conferir("ainda bloqueado antes das 5h (até o modelo gratuito)", !tokens.TentarGastar(0) && tokens.Bloqueado);

        // Reabre o app (carrega do disco): o bloqueio continua.
        var reaberto = new MeltevelTokens(new Configuracao(pasta), () => agora);
        // A new instance on the same folder reads the block from disk and reports the same
        // remainder.
        Conferir("bloqueio continua depois de reabrir o app", reaberto.Bloqueado && reaberto.TempoRestanteFormatado() == "2h30min");
        // Adding 2h31 puts the clock at 5h01 after the block. Atualizar must then clear the block,
        // reset use to 0% and accept a new send.
        agora = agora.AddHours(2).AddMinutes(31);
        reaberto.Atualizar();
        Conferir("passadas as 5h o uso volta a 0%", !reaberto.Bloqueado && reaberto.UsoPct == 0 && reaberto.TentarGastar(250));

        // Janela nova: começa na 1ª mensagem do período, expira 5h depois.
        var pasta2 = Path.Combine(pasta, "janela");
        Directory.CreateDirectory(pasta2);
        // Separate folder and clock, so the window rules start clean. Sends happen at 0h and 2h,
        // and checks run at 4h59 and 5h01.
        var agoraJ = new DateTime(2026, 11, 3, 8, 0, 0, DateTimeKind.Utc);
        var cfg2 = new Configuracao(pasta2);
        var janela = new MeltevelTokens(cfg2, () => agoraJ);
        janela.TentarGastar(250);
        agoraJ = agoraJ.AddHours(2);
        janela.TentarGastar(250);
        Conferir("duas mensagens contam 2 no Home, sem bloqueio", janela.Gastos == 2 && !janela.Bloqueado);
        // 4h59 after the first send the window is still open, because it counts from the first
        // message and not the last.
        agoraJ = agoraJ.AddHours(2).AddMinutes(59);
        janela.Atualizar();
        Conferir("antes de 5h da 1ª mensagem o uso continua", janela.Gastos == 2);
        // Two more minutes reach 5h01 after the first send, so use resets even though the limit
        // was never hit.
        agoraJ = agoraJ.AddMinutes(2);
        janela.Atualizar();
        Conferir("5h depois da 1ª mensagem o uso volta a 0% (sem ter estourado o limite)", janela.Gastos == 0 && janela.UsoPct == 0);
        // Writes a count straight into the saved data with no window start and no block; Atualizar
        // is expected to treat this shape as stale and zero it.
        cfg2.Dados.TokensGastos = 5;
        cfg2.Dados.JanelaInicioMs = 0;
        cfg2.Dados.BloqueadoEmMs = 0;
        janela.Atualizar();
        Conferir("uso preso de versão antiga (sem início de janela) é zerado", janela.Gastos == 0);

        // Reopens the first folder. The expected count of 1 is the single send that reaberto made
        // after its block expired.
        var tokens2 = new MeltevelTokens(new Configuracao(pasta), () => agora);
        Conferir("o uso fica salvo no disco", tokens2.Gastos == 1);

        // Nos outros planos o envio usa o peso do modelo (em %).
        tokens2.DefinirPlano("Meltevel Extended");
        // On Extended the amount spent is the model weight: 1200 of 120000 is 1%. Gastos 1200
        // shows the earlier Home count of 1 did not carry into the new unit.
        Conferir("nos outros planos o envio usa o peso do modelo (em %)", tokens2.TentarGastar(1200) && tokens2.UsoPct == 1 && tokens2.Gastos == 1200, tokens2.UsoPct.ToString());

        // A third instance on the same folder, checked against the saved count and against the
        // usage text of tokens2.
        var tokens3 = new MeltevelTokens(new Configuracao(pasta), () => agora);
        Conferir("trocar de plano zera o uso (a unidade muda)", tokens3.Gastos == 1200 && tokens2.TextoUso == "Uso: 1%");
        // Weight labels at sample points: 0, 100, 250, 450 and 650.
        Conferir("pesos dos modelos", MeltevelTokens.PesoDoModelo(0) == "Grátis" && MeltevelTokens.PesoDoModelo(100) == "Leve"
            && MeltevelTokens.PesoDoModelo(250) == "Médio" && MeltevelTokens.PesoDoModelo(450) == "Pesado"
            && MeltevelTokens.PesoDoModelo(650) == "Muito pesado");
    }

    /// <summary>
    /// A memória grava o que a pessoa diz.
    /// </summary>
    static void Memoria(string pasta)
    {
        // Each MemoriaMeltevel reads and writes its folder, so a second instance on the same path
        // is how persistence is checked.
        var memoria = new MemoriaMeltevel(pasta);
        memoria.Apelido = "Teo";

        // The third argument is a '|'-separated list. The test expects a new line to replace an
        // existing line matching one of those texts, as the Windows 10 to 11 swap below shows.
        memoria.Lembrar("tenho", "um PC com Windows 10", "um PC com Windows|um Mac");
        memoria.Lembrar("tenho", "um CPU Ryzen 5 5600", "um CPU");
        Conferir("grava duas linhas", memoria.Funcoes().Count == 2);

        memoria.Lembrar("tenho", "um PC com Windows 11", "um PC com Windows|um Mac");
        var linhas = memoria.Funcoes();
        Conferir("trocar o Windows tira o antigo e põe o novo",
            linhas.Count(x => x.Texto.Contains("Windows")) == 1 && linhas.Any(x => x.Texto == "um PC com Windows 11"));

        // The same type and text again must not add a second copy, even with an empty replace
        // list.
        memoria.Lembrar("tenho", "um PC com Windows 11", "");
        Conferir("linha repetida não duplica", memoria.Funcoes().Count(x => x.Texto == "um PC com Windows 11") == 1);

        // Types outside the known set are dropped instead of stored.
        memoria.Lembrar("inventado", "isto não existe", "");
        Conferir("tipo desconhecido é ignorado", memoria.Funcoes().All(x => x.Tipo != "inventado"));

        memoria.Lembrar("fale", "emojis", "");
        // A new 'fale' line takes the first parameter option, expected to be 'com'.
        Conferir("tipo 'fale' começa com o 1º parâmetro (com)", memoria.Funcoes().First(x => x.Tipo == "fale").Param == "com");

        // Eighty more lines overflow the cap of 60. The oldest go first, so the newest, number 79,
        // ends up last.
        for (var i = 0; i < 80; i++)
        {
            memoria.Lembrar("tenho", "coisa número " + i, "");
        }
        Conferir("no máximo 60 linhas (as mais antigas saem)", memoria.Funcoes().Count == 60 && memoria.Funcoes().Last().Texto == "coisa número 79");

        // A 300-character text is stored as the newest line, cut to 120 characters.
        memoria.Lembrar("tenho", new string('x', 300), "");
        Conferir("texto longo é cortado em 120 letras", memoria.Funcoes().Last().Texto.Length == 120);

        var reaberta = new MemoriaMeltevel(pasta);
        // The nickname and the 60 lines come back. Editaveis, the list the screen edits, has the
        // same 60 entries.
        Conferir("apelido e linhas voltam depois de reabrir", reaberta.Apelido == "Teo" && reaberta.Funcoes().Count == 60 && reaberta.Editaveis.Count == 60);
        // A 100-character nickname is kept at 60 characters.
        reaberta.Apelido = new string('a', 100);
        Conferir("apelido é cortado em 60 letras", reaberta.Apelido.Length == 60);

        // A tela edita a mesma memória.
        var pastaTela = pasta + "_tela";
        var memTela = new MemoriaMeltevel(pastaTela);
        // Adicionar returns an item whose later property changes are saved with no explicit save
        // call, as the reopen on the next lines confirms.
        var nova = memTela.Adicionar("quero");
        nova.Texto = "amigável";
        nova.Param = "seja";
        var reabertaTela = new MemoriaMeltevel(pastaTela);
        Conferir("o que a pessoa digita na tela é salvo",
            reabertaTela.Funcoes().Count == 1 && reabertaTela.Funcoes()[0] is { Tipo: "quero", Param: "seja", Texto: "amigável" });
        // Removing through the first instance must delete the line from disk, as a brand-new
        // instance then sees.
        memTela.Remover(nova);
        Conferir("remover pela tela apaga do disco", new MemoriaMeltevel(pastaTela).Funcoes().Count == 0);
    }

    /// <summary>
    /// Drives the reply engine with memory attached, choosing models by string id. Replies are
    /// HTML, so the checks look for fragments and tags inside them.
    /// </summary>
    static void MotorComMemoria(string pasta)
    {
        // Sorteio is replaced by a function that always returns 0, so any choice the engine makes
        // through it is the same on every call.
        RowerEngine.Sorteio = _ => 0;
        var memoria = new MemoriaMeltevel(pasta);
        var motor = new MotorRower(memoria, null);

        // Sem nada na memória, pergunta o que falta.
        var semDados = motor.Responder("standard23", "meu pc atende os requisitos do windows 11?");
        // With empty memory, the reply must contain the memory-reading marker and must write
        // nothing.
        Conferir("sem nada na memória, a resposta pede para contar o processador", semDados.Contains("mem-leitura") && memoria.Funcoes().Count == 0);

        // "eu uso o windows 11" vira linha na memória.
        motor.Responder("standard23", "eu uso o windows 11");
        Conferir("'eu uso o windows 11' é gravado na memória",
            memoria.Funcoes().Any(x => x.Tipo == "tenho" && x.Texto.Contains("Windows 11")),
            string.Join(" | ", memoria.Funcoes().Select(x => x.Texto)));

        // Trocar o Windows tira o anterior (uma só linha de Windows).
        var r = motor.Responder("standard23", "eu uso windows");
        // A bare 'windows' statement replaces the earlier Windows line instead of adding another.
        Conferir("o Windows novo substitui o antigo (uma só linha de Windows)", memoria.Funcoes().Count(x => x.Texto.Contains("Windows")) == 1, r);

        // Processador e RAM da memória entram no cálculo.
        motor.Responder("standard23", "eu tenho um cpu Ryzen 5 5600");
        motor.Responder("standard23", "meu pc tem 16 gb de ram");
        // The processor and RAM given in earlier messages must appear in this answer.
        var atende = motor.Responder("standard23", "meu pc atende os requisitos do windows 11?");
        // Tags become spaces only to build the failure detail. The range keeps the last 500
        // characters, and Math.Max avoids a negative start on short replies.
        var atendeLimpo = Regex.Replace(atende, "<[^>]+>", " ");
        Conferir("a resposta lê o processador e a RAM da memória", atende.Contains("Ryzen 5 5600") && atende.Contains("16"),
            string.Join(" | ", memoria.Funcoes().Select(x => x.Texto)) + " ## " + atendeLimpo[Math.Max(0, atendeLimpo.Length - 500)..]);

        // A saudação usa o apelido.
        memoria.Apelido = "Teo";
        // The nickname was set on the same memory object the engine holds, so this reply sees it
        // without rebuilding the engine.
        var saudacao = motor.Responder("standard23", "oi");
        Conferir("a saudação usa o apelido", saudacao.Contains("Teo"), saudacao);

        // Sem apelido, "usuário" (e não "você").
        memoria.Apelido = "";
        Conferir("sem apelido a saudação usa 'usuário'", motor.Responder("standard23", "oi").Contains("usuário"));

        // Captured before any 'fale' line exists, as the with-emoji baseline for the comparison
        // below.
        var viajando = motor.Responder("standard23", "estou viajando");

        // "fale com emojis" na memória: o bot passa a usar emojis nas respostas.
        memoria.Lembrar("fale", "emojis", "");
        // Refreshes Editaveis before it is searched for the 'fale' line just added through
        // Lembrar.
        memoria.AtualizarEditaveis();
        Conferir("a memória tem a linha 'fale'", memoria.Funcoes().Any(x => x.Tipo == "fale"));
        // The Lembrar line is swapped for an editable one, so its parameter and text can change
        // between replies without calling Lembrar again.
        memoria.Remover(memoria.Editaveis.First(x => x.Tipo == "fale"));
        var editavel = memoria.Adicionar("fale");
        editavel.Param = "com nenhum(a)";
        editavel.Texto = "emojis";
        var semEmoji = motor.Responder("standard23", "estou viajando");
        // Passes only if the baseline had an emoji and the reply under 'com nenhum(a)' has none.
        Conferir("'com nenhum emojis' tira os emojis das respostas", TemEmoji(viajando) && !TemEmoji(semEmoji), semEmoji[..Math.Min(200, semEmoji.Length)]);

        // The same item is reused: a quoted opening text must start every reply in its own
        // paragraph.
        editavel.Param = "com";
        editavel.Texto = "no início: \"Oiii\"";
        var comOiii = motor.Responder("standard23", "estou viajando");
        Conferir("'no início: Oiii' começa toda resposta com Oiii", comOiii.TrimStart().StartsWith("<p>Oiii</p>", StringComparison.Ordinal), comOiii[..Math.Min(120, comOiii.Length)]);
        // Removed so the prefix does not reach later replies.
        memoria.Remover(editavel);

        // "seja amigável" na memória: o bot escreve mais simples.
        var editavelSimples = memoria.Adicionar("quero");
        editavelSimples.Param = "seja";
        editavelSimples.Texto = "amigável";
        // A 'seja amigável' line must keep 'utilizar' out of the answer, in any case.
        var simples = motor.Responder("standard23", "o que é fotossíntese?");
        Conferir("'seja amigável' troca palavras difíceis (nenhuma 'utilizar' sobra)", !simples.Contains("utilizar", StringComparison.OrdinalIgnoreCase));

        // O Deluxe W mexe no computador de verdade.
        var pastaNova = Path.Combine(Path.GetTempPath(), "MeltevelW_" + Guid.NewGuid().ToString("N"), "PASTA", "PASTA");
        // The target is two nested folders that do not exist yet under a unique temp folder, so a
        // pass also shows the missing folders were created.
        var criou = motor.Responder("deluxe23w", "Cria arquivo em " + pastaNova);
        Conferir("Deluxe W cria o arquivo na pasta pedida", Directory.Exists(pastaNova) && Directory.GetFiles(pastaNova).Length == 1 && criou.Contains("Criei o arquivo"), criou);
        // A second identical request must add another file instead of overwriting the first.
        motor.Responder("deluxe23w", "Cria arquivo em " + pastaNova);
        Conferir("Deluxe W não sobrescreve (cria 'Novo arquivo (2)')", Directory.GetFiles(pastaNova).Length == 2);
        // Two GetDirectoryName calls climb from PASTA\PASTA up to the unique temp folder, which is
        // deleted with everything in it.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(pastaNova))!, true);
        // A request inside the system folder must be refused with a reply that mentions it.
        Conferir("Deluxe W recusa pasta do sistema", motor.Responder("deluxe23w", "Cria arquivo em C:\\Windows\\System32").Contains("do sistema"));

        // These replies read the real machine, so the checks look only for fixed fragments, such
        // as the '10.0.' build prefix.
        var versao = motor.Responder("deluxe23w", "Qual é a minha versão do Windows?");
        Conferir("Deluxe W lê a versão do Windows de verdade", versao.Contains("na compilação <strong>10.0."), versao);
        var specs = motor.Responder("deluxe23w", "Specs do meu PC");
        Conferir("Deluxe W lê CPU, RAM e disco de verdade", specs.Contains("A sua CPU é") && specs.Contains("GB") && specs.Contains("Resta"), specs);
        // The same question to the model without the w suffix must not report running a command.
        Conferir("os outros modelos NÃO executam comandos", !motor.Responder("deluxe23", "Qual é a minha versão do Windows?").Contains("Executei um comando"));
        // Exact string equality depends on replies being repeatable, which the pinned Sorteio
        // above is set up for.
        Conferir("o Deluxe W responde o resto igual ao Deluxe", motor.Responder("deluxe23w", "oi") == motor.Responder("deluxe23", "oi"));

        // Arquivo Python anexado: o Deluxe W acha e corrige os bugs.
        var pastaAnexo = Path.Combine(Path.GetTempPath(), "MeltevelW_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pastaAnexo);
        var anexo = Path.Combine(pastaAnexo, "teste.py");
        // The script contains a def without its colon, a comparison with == None, a print
        // statement without parentheses and a bare except.
        File.WriteAllText(anexo, "def soma(a, b)\n    return a + b\n\nx = None\nif x == None:\n    print 'oi'\ntry:\n    soma(1, 2)\nexcept:\n    pass\n");
        // The attachment path is the third argument. The file is expected to be rewritten in
        // place, with the untouched original kept beside it under a .bak suffix.
        var bugs = motor.Responder("deluxe23w", "verifique os bugs", anexo);
        Conferir("Deluxe W acha e corrige bugs do Python anexado", File.Exists(anexo + ".bak") && bugs.Contains("Resumo") && bugs.Contains("Corrigindo"), bugs[..Math.Min(400, bugs.Length)]);
        Conferir("o arquivo corrigido tem 'def soma(a, b):' e 'is None'",
            File.ReadAllText(anexo).Contains("def soma(a, b):") && File.ReadAllText(anexo).Contains("is None") && File.ReadAllText(anexo).Contains("print('oi')"), File.ReadAllText(anexo));
        Conferir("o backup é o original intacto", File.ReadAllText(anexo + ".bak").Contains("def soma(a, b)\n"));
        // Running again on the rewritten file must find nothing.
        Conferir("rodando de novo: sem bugs", motor.Responder("deluxe23w", "verifique os bugs", anexo).Contains("Não achei bugs"));
        // An attachment sent with an unrelated message is only acknowledged.
        Conferir("sem pedir nada o arquivo só é recebido (não mexe)", motor.Responder("deluxe23w", "oi", anexo).Contains("Recebi o arquivo"));
        // Other models answer with a refusal starting 'Só o' instead of reading the file.
        Conferir("outros modelos não leem anexo", motor.Responder("standard23", "verifique os bugs", anexo).Contains("Só o"));
        // Deletes the script and its backup together with the folder.
        Directory.Delete(pastaAnexo, true);

        // A hora certa nos modelos novos.
        foreach (var id in new[] { "deluxe23", "deluxe23w", "standard23", "mini23", "crystal" })
        {
            // Each newer model id must answer with the 'Agora são' time block.
            Conferir("'que horas são?' responde a hora no " + id,
                motor.Responder(id, "Que horas são?").Contains("Agora são <strong>" + DateTime.Now.ToString("HH:mm")) || motor.Responder(id, "Que horas são?").Contains("Agora são <strong>"));
        }
        // Older ids must not produce that block.
        Conferir("modelos antigos não respondem a hora",
            !motor.Responder("classic", "que horas são?").Contains("Agora são <strong>") && !motor.Responder("deluxe", "que horas são").Contains("Agora são <strong>"));
        // The static detector is checked directly: two phrasings count as asking the time, while a
        // sentence that only contains 'hora' does not.
        Conferir("variações: 'qual a hora' e 'horas são agora'",
            MotorRower.EhPerguntaDaHora("qual a hora?") && MotorRower.EhPerguntaDaHora("me diz que horas são agora") && !MotorRower.EhPerguntaDaHora("o que é uma hora extra"));
        // Exact match, so any change to this wording breaks the check.
        Conferir("'qual modelo você está usando?' responde com o nome", motor.Responder("crystal", "qual modelo você está usando?") == "Estou usando o Rower 2.2 Crystal.");

        var pizza = motor.Responder("crystal", "gráfico de pizza com 30 50 20");
        // The chart reply must carry inline SVG with at least one path element.
        Conferir("Crystal desenha gráfico de pizza (SVG)", pizza.Contains("<svg") && pizza.Contains("<path"));
        var soma = motor.Responder("crystal", "soma 1 2 3 4");
        // 1+2+3+4 = 10 must appear in bold, next to the code-box wrapper.
        Conferir("Crystal soma e mostra o código (Markdown já convertido em HTML)", soma.Contains("<strong>Resultado: 10</strong>") && soma.Contains("code-box"), soma[..Math.Min(250, soma.Length)]);
    }

    /// <summary>
    /// Polls condicao until it is true or limiteMs passes, pumping the current thread's dispatcher
    /// between polls. Each pass posts a Background-priority callback that ends a nested frame, and
    /// PushFrame runs queued items ahead of it before returning. A timeout returns silently, so
    /// anything still pending shows up afterwards as failed checks.
    /// </summary>
    static void Esperar(Func<bool> condicao, int limiteMs = 15000)
    {
        var relogio = Stopwatch.StartNew();
        while (!condicao() && relogio.ElapsedMilliseconds < limiteMs)
        {
            var quadro = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => quadro.Continue = false));
            Dispatcher.PushFrame(quadro);
            // The short sleep keeps the loop from spinning between frames.
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Sends the way the screen would: fill the draft, run the send command, then wait until the
    /// view model is no longer busy.
    /// </summary>
    static void Enviar(ChatViewModel vm, string texto)
    {
        vm.Rascunho = texto;
        vm.EnviarCmd.Execute(null);
        Esperar(() => !vm.Ocupado);
    }

    /// <summary>
    /// Tests the chat view model on its own folder with a controllable clock. config, tokens and
    /// memoria are the same objects the view model holds, so changing them directly is visible to
    /// the screen logic.
    /// </summary>
    static void Tela(string pasta)
    {
        // Pinned again because this section builds its own engine.
        RowerEngine.Sorteio = _ => 0;
        var agora = new DateTime(2026, 11, 2, 12, 0, 0, DateTimeKind.Utc);
        var config = new Configuracao(pasta);
        var tokens = new MeltevelTokens(config, () => agora);
        var memoria = new MemoriaMeltevel(pasta);
        var vm = new ChatViewModel(new MotorRower(memoria, null), config, tokens, memoria, new Voz(), true);

        Conferir("o seletor tem os 9 modelos (5 principais + 4 antigos)", vm.ModelosPrincipais.Count == 5 && vm.ModelosLegados.Count == 4);
        Conferir("no plano Home só o Crystal está bloqueado",
            vm.ModelosItens.Count(m => !m.Liberado) == 1 && !vm.ModelosItens.First(m => m.Modelo.Id == "crystal").Liberado);
        Conferir("o Standard é o modelo padrão e vem marcado",
            vm.ModeloAtual.Id == "standard23" && vm.ModelosItens.First(m => m.Selecionado).Modelo.Id == "standard23");

        // A new conversation opens nothing; the conversation itself is created by the first send.
        vm.NovaConversaCmd.Execute(null);
        Conferir("nova conversa começa vazia (sem mensagens, sem conversa aberta)", vm.Atual is null && !vm.TemMensagens);
        var antes = vm.Conversas.Count;
        Enviar(vm, "oi");
        // Index 1 is the reply, after the user's message at index 0. It is null if the reply never
        // arrived, and the checks below guard against that.
        var resposta = vm.Mensagens.Count > 1 ? vm.Mensagens[1] : null;
        Conferir("enviar cria a conversa com a pergunta e a resposta", vm.Mensagens.Count == 2 && vm.Conversas.Count == antes + 1 && vm.Atual?.Titulo == "oi");
        Conferir("a resposta chegou (HTML, sem 'pensando', com animação ligada)",
            resposta is not null && !resposta.Digitando && resposta.Animar && resposta.Texto.Length > 0 && !resposta.DoUsuario);
        // One of Home's 20 messages is 1/20 = 5%.
        Conferir("o envio contou 1 das 20 mensagens do Home (5%)", tokens.Gastos == 1 && tokens.UsoPct == 5);
        Conferir("o texto puro da resposta não tem tags", resposta is not null && !resposta.TextoPuro.Contains('<') && resposta.TextoPuro.Length > 0, resposta?.TextoPuro);
        Conferir("Crystal bloqueado no Home (UsarModelo recusa)", !vm.UsarModelo("crystal") && vm.ModeloAtual.Id == "standard23");

        // The plan is changed on tokens rather than through the view model, and the model list is
        // expected to follow.
        tokens.DefinirPlano("Meltevel Extended");
        Conferir("com Extended o Crystal é liberado na lista e dá para escolher",
            vm.ModelosItens.All(m => m.Liberado) && vm.UsarModelo("crystal") && vm.ModeloAtual.Id == "crystal");
        Enviar(vm, "soma 1 2 3");
        // Crystal spends 650 of Extended's limit, counted from 0 after the plan change.
        Conferir("Crystal calcula pela tela e usa 650 do limite do Extended",
            vm.Mensagens[^1].Texto.Contains("Resultado: 6") && tokens.Gastos == 650, vm.Mensagens[^1].Texto);
        tokens.DefinirPlano("Meltevel Home");
        // Dropping back to Home must move the current model to the default and raise a notice
        // naming Crystal.
        Conferir("voltar para Home tira o Crystal e avisa", vm.ModeloAtual.Id == "standard23" && vm.Aviso is not null && vm.Aviso.Contains("Crystal"), vm.Aviso);
        // A fresh Configuracao on the same folder reads the saved model id.
        Conferir("a escolha de modelo fica salva no disco", new Configuracao(pasta).Dados.ModeloId == "standard23");

        // Busca nas conversas.
        vm.Busca = "soma";
        // Expects a hit on what was said inside a conversation, not only on titles.
        Conferir("a busca acha a conversa pelo que foi dito dentro dela", vm.ConversasView.Cast<Conversa>().Count() == 1 && !vm.SemResultados);
        vm.Busca = "FOTOSSÍNTESE";
        // Upper case with an accent must still find a title written in lower case.
        Conferir("a busca ignora acento e maiúsculas", vm.ConversasView.Cast<Conversa>().Any(c => c.Titulo.Contains("fotossíntese")));
        vm.Busca = "zzzxyz";
        Conferir("busca sem resultado avisa", vm.SemResultados);
        vm.LimparBuscaCmd.Execute(null);
        Conferir("limpar a busca mostra tudo de novo", !vm.TemBusca && vm.ConversasView.Cast<Conversa>().Count() == vm.Conversas.Count);

        // Sem saldo o envio é recusado.
        config.Dados.TokensGastos = 20;
        config.Dados.JanelaInicioMs = new DateTimeOffset(agora, TimeSpan.Zero).ToUnixTimeMilliseconds();
        tokens.Atualizar();
        var total = vm.Mensagens.Count;
        Enviar(vm, "oi de novo");
        // Exactly two new messages, the user's text and the refusal, and the view model is not
        // left busy.
        Conferir("sem saldo o envio é recusado (nada de resposta do motor)", tokens.Bloqueado && vm.Mensagens.Count == total + 2 && !vm.Ocupado);
        Conferir("a mensagem de bloqueio fala dos tokens e tem o link dos planos",
            vm.Mensagens[^1].Texto.Contains("Limite de uso atingido") && vm.Mensagens[^1].Texto.Contains("meltevel://planos"), vm.Mensagens[^1].Texto);
        Enviar(vm, "outra");
        Conferir("bloqueado continua bloqueado em novas tentativas", vm.Mensagens[^1].Texto.Contains("Limite de uso atingido"));
        // 5h01 later the block expires, and the next send counts as 1 in a fresh window.
        agora = agora.AddHours(5).AddMinutes(1);
        tokens.Atualizar();
        Enviar(vm, "oi");
        Conferir("passadas as 5h o uso volta e o envio funciona",
            !tokens.Bloqueado && tokens.Gastos == 1 && !vm.Mensagens[^1].Texto.Contains("Limite de uso atingido"));

        // Painéis, planos e memória.
        vm.AbrirPlanosCmd.Execute(null);
        Conferir("abrir Planos", vm.PainelAberto && vm.MostrarPlanos && !vm.MostrarMemoria);
        // The internal link target 'memoria' switches the open panel to memory and hides plans.
        vm.AbrirLinkInterno("memoria");
        Conferir("o link meltevel://memoria abre a Meltevel Memory", vm.MostrarMemoria && !vm.MostrarPlanos);
        vm.FecharPainelCmd.Execute(null);
        Conferir("fechar o painel", !vm.PainelAberto);
        // The command parameter is the plan card; afterwards exactly one card is marked as
        // current.
        vm.EscolherPlanoCmd.Execute(vm.Planos.First(p => p.Curto == "Ultra"));
        Conferir("escolher um plano muda o plano, marca o cartão e avisa",
            tokens.PlanoCurto == "Ultra" && vm.Planos.Single(p => p.Atual).Curto == "Ultra" && vm.Aviso is not null);

        // Deleting the open conversation must also clear Atual.
        var aberta = vm.Atual;
        vm.ApagarConversaCmd.Execute(aberta);
        Conferir("apagar a conversa aberta fecha ela", !vm.Conversas.Contains(aberta!) && vm.Atual is null);

        // The command parameter is the line type. The new line lands at the end of Editaveis and
        // is removed right after.
        vm.AdicionarMemoriaCmd.Execute("tenho");
        Conferir("o botão da Meltevel Memory adiciona uma linha", memoria.Editaveis.Count >= 1 && memoria.Editaveis[^1].Tipo == "tenho");
        vm.RemoverMemoriaCmd.Execute(memoria.Editaveis[^1]);
    }

    /// <summary>
    /// Checks HtmlTexto.Extrair. Its second argument picks copy mode (true, code kept) or
    /// read-aloud mode (false, code replaced by a marker).
    /// </summary>
    static void Texto()
    {
        // A paragraph followed by a list gives a blank line, then one bullet line per item.
        Conferir("HtmlTexto: lista vira marcadores",
            HtmlTexto.Extrair("<p>Olá</p><ul><li>um</li><li>dois</li></ul>", true) == "Olá\n\n• um\n• dois",
            HtmlTexto.Extrair("<p>Olá</p><ul><li>um</li><li>dois</li></ul>", true));
        // Entities are decoded and <br> becomes a newline.
        Conferir("HtmlTexto: entidades e <br>", HtmlTexto.Extrair("a &lt; b<br>c &amp; d", true) == "a < b\nc & d");
        var codigo = "<p>Veja:</p><div class=\"code-box\"><div class=\"code-box-header\">Python</div><pre><code>print(1)</code></pre></div>";
        // The language label in the code header is left out of the copy.
        Conferir("HtmlTexto: código entra na cópia", HtmlTexto.Extrair(codigo, true).Contains("print(1)") && !HtmlTexto.Extrair(codigo, true).Contains("Python"));
        Conferir("HtmlTexto: código não entra na leitura em voz alta", !HtmlTexto.Extrair(codigo, false).Contains("print(1)") && HtmlTexto.Extrair(codigo, false).Contains("(código)"));
        Conferir("HtmlTexto: texto sem tags passa direto", HtmlTexto.Extrair("Estou usando o Rower 2.3 Standard.", true) == "Estou usando o Rower 2.3 Standard.");
        // Text inside SVG, such as a chart label, is dropped.
        Conferir("HtmlTexto: o SVG de um gráfico some (não é texto)", !HtmlTexto.Extrair("<p>Gráfico</p><svg><text>10</text></svg>", true).Contains("10"));
        // Informational only: records whether a Portuguese voice exists and does not affect the
        // failure count.
        Relatorio.AppendLine("        (voz em português do Windows: " + (new Voz().TemVozEmPortugues ? "sim" : "não") + ")");
    }

    /// <summary>
    /// True if any Unicode scalar falls in 0x1F300–0x1FAFF or 0x2600–0x27BF. EnumerateRunes joins
    /// surrogate pairs, so characters above the Basic Multilingual Plane are compared as single
    /// values.
    /// </summary>
    static bool TemEmoji(string s) =>
        s.EnumerateRunes().Any(r => r.Value is >= 0x1F300 and <= 0x1FAFF || r.Value is >= 0x2600 and <= 0x27BF);
}
