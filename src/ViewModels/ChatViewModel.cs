/*
 * Backs the chat window. It loads saved conversations and filters and searches them without regard
 * to case or accents. It sends each question through the injected motor, with optional web search,
 * spends plan tokens per answer and offers a stop button. The current conversation (Atual) is the
 * hub: switching it moves the CollectionChanged subscription, resets the motor's focus, stops
 * speech and refreshes the context panel and suggestions. After each reply it checks whether the
 * model's token window is full and asks before compacting. Plan changes from MeltevelTokens flow
 * back in to lock or unlock models, and most changes persist the conversation list except in demo
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using QuaraRo.Models;
using QuaraRo.Render;
using QuaraRo.Services;

namespace QuaraRo.ViewModels;

/// <summary>
/// Views react through property notifications plus the Rolar and MostrarInicioDaMensagem events,
/// which ask the view to scroll or to bring a given bubble into view.
/// </summary>
public sealed class ChatViewModel : ObservableObject
{
    private readonly IMotorMeltevel _motor;
    private readonly Configuracao _config;
    private readonly Voz _voz;
    private readonly bool _demo;

    /// <summary>
    /// Current conversation, or null when the user is on a fresh "new conversation" screen that
    /// only becomes a real Conversa on the first send.
    /// </summary>
    private Conversa? _atual;
    private bool _barraExpandida;
    private bool _ocupado;
    private bool _seletorAberto;
    private Painel _painelAtual = Painel.Nenhum;
    private string? _aviso;
    /// <summary>
    /// The message whose text is being spoken, so a later stop or a new request can clear its
    /// Falando flag.
    /// </summary>
    private Mensagem? _falandoAgora;
    /// <summary>
    /// Full path of the attached file. Null means no attachment, and every derived property
    /// (TemAnexo, AnexoNome, TemChips) reads from it.
    /// </summary>
    private string? _anexoCaminho;
    private bool _menuAnexoAberto;
    private bool _raciocinio;
    private bool _web;
    /// <summary>
    /// The reply bubble of the latest send. Respondendo and Parar use it to tell whether a reply is
    /// still in progress.
    /// </summary>
    private Mensagem? _respostaAtual;
    /// <summary>
    /// Token source of the latest send. Enviar also keeps its own local copy, so a newer send
    /// replacing this field does not affect an older pending one.
    /// </summary>
    private CancellationTokenSource? _cancelar;
    private bool _pesquisaAberta;
    /// <summary>
    /// True once a search has actually run, so PesquisaSemResultado stays false while the search
    /// box is still blank.
    /// </summary>
    private bool _pesquisou;
    private bool _contextoAberto;
    /// <summary>
    /// Returned by Mensagens when there is no current conversation, so bindings always get a
    /// collection instead of null.
    /// </summary>
    private readonly ObservableCollection<Mensagem> _semMensagens = [];
    /// <summary>
    /// Hides the on-screen notice 3.2 seconds after MostrarAviso starts it; the Tick handler stops
    /// itself so it fires once per notice.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _avisoTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3.2)
    };
    /// <summary>
    /// Every 20 seconds asks MeltevelTokens to refresh, so usage limits and renewal times stay
    /// current while the window is open.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _relogio = new()
    {
        Interval = TimeSpan.FromSeconds(20)
    };

    public ChatViewModel(IMotorMeltevel motor, Configuracao config, MeltevelTokens tokens, MemoriaMeltevel memoria, Voz voz, bool demo = false)
    {
        _motor = motor;
        _config = config;
        _voz = voz;
        _demo = demo;
        Tokens = tokens;
        Memoria = memoria;
        // Demo mode starts with an empty list and never reads from or writes to storage;
        // CarregarDemo fills it at the end of the constructor.
        Conversas = demo ? [] : ArmazenamentoConversas.Carregar();
        ConversasView = CollectionViewSource.GetDefaultView(Conversas);
        // The filter runs for every conversation each time Busca changes and ConversasView.Refresh
        // is called.
        ConversasView.Filter = Filtrar;

        // Created before the model list because every ModeloItem holds this command as its
        // Escolher action.
        EscolherModeloCmd = new RelayCommand(p => { if (p is ModeloItem m) EscolherModelo(m); });
        ModelosItens = Modelo.Todos.Select(m => new ModeloItem(m) { Escolher = EscolherModeloCmd }).ToList();
        ModelosPrincipais = ModelosItens.Where(m => m.Principal).ToList();
        ModelosLegados = ModelosItens.Where(m => !m.Principal).ToList();
        Planos = CatalogoPlanos.Criar();
        // A saved model id that no longer exists, or whose plan the user no longer has, falls back
        // to Modelo.Padrao before anything is shown.
        _modeloAtual = Modelo.Achar(config.Dados.ModeloId) ?? Modelo.Padrao;
        if (!tokens.Libera(_modeloAtual)) _modeloAtual = Modelo.Padrao;
        _barraExpandida = config.Dados.BarraExpandida;
        // Must run after _modeloAtual is final, since it marks which item is selected and which
        // are unlocked.
        AtualizarModelos();
        AtualizarPlanos();
        SortearSugestoes();
        // Any plan change made elsewhere re-checks whether the current model is still allowed.
        tokens.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MeltevelTokens.Plano)) AoMudarPlano(); };
        _avisoTimer.Tick += (_, _) => { _avisoTimer.Stop(); Aviso = null; };
        _relogio.Tick += (_, _) => tokens.Atualizar();
        _relogio.Start();

        // Sending is allowed only when no reply is in progress and there is either non-blank text
        // or an attachment; both conditions are re-evaluated through InvalidateRequerySuggested.
        EnviarCmd = new RelayCommand(_ => Enviar(), _ => !Respondendo && (!string.IsNullOrWhiteSpace(Rascunho) || TemAnexo));
        // One button doubles as send and stop: while Respondendo it calls Parar, so it stays
        // enabled even with an empty draft.
        BotaoEnviarCmd = new RelayCommand(_ => { if (Respondendo) Parar(); else Enviar(); },
            _ => Respondendo || !string.IsNullOrWhiteSpace(Rascunho) || TemAnexo);
        AlternarMenuAnexoCmd = new RelayCommand(_ => MenuAnexoAberto = !MenuAnexoAberto);
        AdicionarArquivoCmd = new RelayCommand(_ => PedirArquivo());
        AlternarRaciocinioCmd = new RelayCommand(_ => AlternarRaciocinio());
        AlternarWebCmd = new RelayCommand(_ => AlternarWeb());
        RemoverAnexoCmd = new RelayCommand(_ => Anexar(null));
        NovaConversaCmd = new RelayCommand(_ => NovaConversa());
        AlternarBarraCmd = new RelayCommand(_ => BarraExpandida = !BarraExpandida);
        UsarSugestaoCmd = new RelayCommand(p => { if (p is string s) { Rascunho = s; Enviar(); } });
        ApagarConversaCmd = new RelayCommand(p => { if (p is Conversa c) Apagar(c); });
        AlternarSeletorCmd = new RelayCommand(_ => SeletorAberto = !SeletorAberto);
        AbrirPlanosCmd = new RelayCommand(_ => AbrirPainel(Painel.Planos));
        AbrirMemoriaCmd = new RelayCommand(_ => AbrirPainel(Painel.Memoria));
        // These two helpers assign the search and context commands through private setters, so
        // those commands exist before the view binds to them.
        IniciarContexto();
        IniciarPesquisa();
        FecharPainelCmd = new RelayCommand(_ => PainelAtual = Painel.Nenhum);
        EscolherPlanoCmd = new RelayCommand(p => { if (p is PlanoItem x) EscolherPlano(x); });
        CopiarCmd = new RelayCommand(p => { if (p is Mensagem m) Copiar(m); });
        OuvirCmd = new RelayCommand(p => { if (p is Mensagem m) Ouvir(m); });
        AdicionarMemoriaCmd = new RelayCommand(p => { if (p is string s) Memoria.Adicionar(s); });
        RemoverMemoriaCmd = new RelayCommand(p => { if (p is FuncaoEditavel f) Memoria.Remover(f); });
        LimparBuscaCmd = new RelayCommand(_ => Busca = "");
        // Outside demo mode the chosen model is warmed up in the background without awaiting; the
        // constructor returns immediately.
        if (demo) CarregarDemo();
        else _ = _motor.PreCarregarAsync(_modeloAtual.Id);
    }

    // ------- uso do plano + memória
    public MeltevelTokens Tokens { get; }
    public MemoriaMeltevel Memoria { get; }

    // ------- conversas
    public ObservableCollection<Conversa> Conversas { get; }
    public ICollectionView ConversasView { get; }

    private string _busca = "";
    public string Busca
    {
        get => _busca;
        // The name is passed as a literal; TemBusca and SemResultados depend on the text and the
        // refreshed view, so they are raised by hand.
        set { if (Definir(ref _busca, value ?? "", "Busca")) { ConversasView.Refresh(); Avisar(nameof(TemBusca)); Avisar(nameof(SemResultados)); } }
    }
    public bool TemBusca => !string.IsNullOrWhiteSpace(_busca);
    /// <summary>
    /// Enumerates the filtered view, so it is true only when a non-blank search leaves no
    /// conversation visible.
    /// </summary>
    public bool SemResultados => TemBusca && !ConversasView.Cast<object>().Any();

    /// <summary>
    /// A blank search or a non-Conversa item always passes. Otherwise a conversation passes when
    /// the accent-free, lower-cased term appears in its title or in the plain text of any message.
    /// For example, the term "pagina" matches a title of "Página inicial".
    /// </summary>
    private bool Filtrar(object o)
    {
        if (string.IsNullOrWhiteSpace(_busca) || o is not Conversa c) return true;
        var termo = SemAcento(_busca.Trim());
        if (SemAcento(c.Titulo).Contains(termo, StringComparison.Ordinal)) return true;
        return c.Mensagens.Any(m => SemAcento(m.TextoPuro).Contains(termo, StringComparison.Ordinal));
    }

    /// <summary>Minúsculas e sem acento, para "internet" achar "Internet" e "pagina" achar "página".</summary>
    private static string SemAcento(string s)
    {
        // FormD splits an accented letter into its base letter plus a combining mark. For example,
        // "Á" becomes "á" after lower-casing, then "a" plus an acute mark, and the loop below
        // drops the mark to leave "a".
        var f = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(f.Length);
        foreach (var ch in f)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString();
    }

    public Conversa? Atual
    {
        get => _atual;
        set
        {
            // The CollectionChanged handler follows the current conversation, so only its message
            // changes update TemMensagens and the context panel. Setting the conversation already
            // current changes nothing, so its handler stays hooked.
            if (_atual is not null && _atual != value) _atual.Mensagens.CollectionChanged -= AoMudarMensagens;
            if (!Definir(ref _atual, value)) return;
            if (_atual is not null) _atual.Mensagens.CollectionChanged += AoMudarMensagens;
            // After a switch the motor's focus is reset and any speech is stopped, so neither
            // carries over into the newly shown conversation.
            _motor.ResetarFoco();
            PararVoz();
            Avisar(nameof(Mensagens));
            Avisar(nameof(TemMensagens));
            AtualizarContexto();
            SortearSugestoes();
            Rolar?.Invoke();
        }
    }

    /// <summary>
    /// Bindings read messages through this property, so PropertyChanged for Mensagens is raised
    /// whenever Atual changes.
    /// </summary>
    public ObservableCollection<Mensagem> Mensagens => _atual?.Mensagens ?? _semMensagens;
    public bool TemMensagens => Mensagens.Count > 0;

    // ------- digitação
    private string _rascunho = "";
    public string Rascunho
    {
        get => _rascunho;
        // Re-queries commands so the send button enables or disables as the user types.
        set { if (Definir(ref _rascunho, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public bool Ocupado
    {
        get => _ocupado;
        // Respondendo partly depends on Ocupado, so both are announced and commands are
        // re-queried.
        private set { if (Definir(ref _ocupado, value)) { Avisar(nameof(Respondendo)); CommandManager.InvalidateRequerySuggested(); } }
    }

    private IReadOnlyList<string> _sugestoes = Array.Empty<string>();
    public IReadOnlyList<string> Sugestoes { get => _sugestoes; private set => Definir(ref _sugestoes, value); }

    // ------- modelos
    public IReadOnlyList<ModeloItem> ModelosItens { get; }
    public IReadOnlyList<ModeloItem> ModelosPrincipais { get; }
    public IReadOnlyList<ModeloItem> ModelosLegados { get; }

    private Modelo _modeloAtual;
    public Modelo ModeloAtual
    {
        get => _modeloAtual;
        private set
        {
            if (!Definir(ref _modeloAtual, value)) return;
            // Persists the choice so the same model is restored at the next start.
            _config.Dados.ModeloId = value.Id;
            _config.Salvar();
            AtualizarModelos();
            Avisar(nameof(CustoModeloAtual));
            // The context panel depends on the model's token window, so it is recomputed for the
            // new model.
            AtualizarContexto();
        }
    }

    /// <summary>
    /// A model that costs zero tokens reads "grátis"; any other cost uses the weight label from
    /// MeltevelTokens in lower case.
    /// </summary>
    public string CustoModeloAtual
        => _modeloAtual.CustoTokens == 0 ? "grátis" : "uso " + MeltevelTokens.PesoDoModelo(_modeloAtual.CustoTokens).ToLowerInvariant();

    /// <summary>
    /// Recomputes every item's lock state from the current plan and marks only the item whose Id
    /// equals the current model's as selected.
    /// </summary>
    private void AtualizarModelos()
    {
        foreach (var item in ModelosItens)
        {
            item.Liberado = Tokens.Libera(item.Modelo);
            item.Selecionado = item.Modelo.Id == _modeloAtual.Id;
        }
    }

    /// <summary>Entrada usada pela tela de teste: escolhe pelo id do cérebro.</summary>
    public bool UsarModelo(string id)
    {
        // Returns false without changing anything when the id is unknown or the model is locked by
        // the plan.
        var item = ModelosItens.FirstOrDefault(m => m.Modelo.Id == id);
        if (item is null || !item.Liberado) return false;
        ModeloAtual = item.Modelo;
        return true;
    }

    private void EscolherModelo(ModeloItem item)
    {
        SeletorAberto = false;
        // A locked model is not switched to; instead a notice names the required plan and the
        // plans panel opens.
        if (!item.Liberado)
        {
            MostrarAviso($"O {item.Nome} é para quem tem o plano {item.PlanoTexto}.");
            AbrirPainel(Painel.Planos);
            return;
        }
        ModeloAtual = item.Modelo;
        // Warming up the newly chosen model runs in the background and is not awaited.
        _ = _motor.PreCarregarAsync(item.Modelo.Id);
    }

    // ------- planos
    public IReadOnlyList<PlanoItem> Planos { get; }

    /// <summary>
    /// Marks as current only the plan item whose name equals Tokens.Plano.
    /// </summary>
    private void AtualizarPlanos()
    { foreach (var p in Planos) p.Atual = p.Nome == Tokens.Plano; }

    /// <summary>
    /// When the new plan no longer allows the current model, the model falls back to the default
    /// and the user is told which model was dropped. Otherwise only the lock flags are refreshed.
    /// </summary>
    private void AoMudarPlano()
    {
        AtualizarPlanos();
        if (!Tokens.Libera(_modeloAtual))
        {
            var estavaEm = _modeloAtual.Nome;
            ModeloAtual = Modelo.Padrao;
            MostrarAviso($"O {estavaEm} precisa de outro plano. Voltei para o {Modelo.Padrao.Nome}.");
        }
        else AtualizarModelos();
    }

    private void EscolherPlano(PlanoItem p)
    {
        // Setting the plan here is what can trigger AoMudarPlano through the constructor's
        // PropertyChanged handler when MeltevelTokens reports the Plano change.
        Tokens.DefinirPlano(p.Nome);
        MostrarAviso("Plano " + p.Nome + " selecionado");
        PainelAtual = Painel.Nenhum;
    }

    // ------- painéis (planos, memória)
    public enum Painel { Nenhum, Planos, Memoria }

    public bool BarraExpandida
    {
        get => _barraExpandida;
        set
        {
            // Only a real change is saved, so setting the same value does not rewrite the
            // configuration.
            if (!Definir(ref _barraExpandida, value)) return;
            _config.Dados.BarraExpandida = value;
            _config.Salvar();
        }
    }

    public bool SeletorAberto { get => _seletorAberto; set => Definir(ref _seletorAberto, value); }

    public Painel PainelAtual
    {
        get => _painelAtual;
        set
        {
            // The three derived visibility flags are raised together so exactly one panel state
            // shows at a time.
            if (!Definir(ref _painelAtual, value)) return;
            Avisar(nameof(PainelAberto));
            Avisar(nameof(MostrarPlanos));
            Avisar(nameof(MostrarMemoria));
        }
    }
    public bool PainelAberto => _painelAtual != Painel.Nenhum;
    public bool MostrarPlanos => _painelAtual == Painel.Planos;
    public bool MostrarMemoria => _painelAtual == Painel.Memoria;

    /// <summary>
    /// Closes the model picker first so it never stays open over a panel.
    /// </summary>
    private void AbrirPainel(Painel p) { SeletorAberto = false; PainelAtual = p; }

    /// <summary>Link meltevel://planos|memoria dentro de resposta do motor.</summary>
    public void AbrirLinkInterno(string destino)
    {
        // Comparison ignores case; any destination other than planos or memoria is ignored.
        if (destino.Equals("planos", StringComparison.OrdinalIgnoreCase)) AbrirPainel(Painel.Planos);
        else if (destino.Equals("memoria", StringComparison.OrdinalIgnoreCase)) AbrirPainel(Painel.Memoria);
    }

    // ------- aviso da tela
    public string? Aviso
    {
        get => _aviso;
        private set { if (Definir(ref _aviso, value)) Avisar(nameof(TemAviso)); }
    }
    public bool TemAviso => _aviso is not null;

    public void MostrarAviso(string texto)
    {
        // Stopping and restarting the timer gives each new notice the full 3.2 seconds, even if an
        // earlier notice was still visible.
        Aviso = texto;
        _avisoTimer.Stop();
        _avisoTimer.Start();
    }

    // ------- eventos para a tela reagir
    public event Action? Rolar;
    public event Action<Mensagem>? MostrarInicioDaMensagem;

    // ------- comandos
    public ICommand EnviarCmd { get; }
    public ICommand BotaoEnviarCmd { get; }
    public ICommand NovaConversaCmd { get; }
    public ICommand AlternarBarraCmd { get; }
    public ICommand UsarSugestaoCmd { get; }
    public ICommand ApagarConversaCmd { get; }
    public ICommand EscolherModeloCmd { get; }
    public ICommand AlternarSeletorCmd { get; }
    public ICommand AbrirPlanosCmd { get; }
    public ICommand AbrirMemoriaCmd { get; }
    public ICommand FecharPainelCmd { get; }
    public ICommand EscolherPlanoCmd { get; }
    public ICommand CopiarCmd { get; }
    public ICommand OuvirCmd { get; }
    public ICommand AdicionarMemoriaCmd { get; }
    public ICommand RemoverMemoriaCmd { get; }
    public ICommand LimparBuscaCmd { get; }
    public ICommand AlternarMenuAnexoCmd { get; }
    public ICommand AdicionarArquivoCmd { get; }
    public ICommand AlternarRaciocinioCmd { get; }
    public ICommand AlternarWebCmd { get; }
    public ICommand RemoverAnexoCmd { get; }

    // ------- + e barrinha sobre a caixa de digitar
    public bool MenuAnexoAberto { get => _menuAnexoAberto; set => Definir(ref _menuAnexoAberto, value); }

    public bool TemAnexo => _anexoCaminho is not null;
    public string? AnexoNome => _anexoCaminho is null ? null : Path.GetFileName(_anexoCaminho);
    /// <summary>
    /// Turning reasoning or web search on or off changes whether the chip strip above the input has
    /// anything to show.
    /// </summary>
    public bool RaciocinioProfundo { get => _raciocinio; private set { if (Definir(ref _raciocinio, value)) Avisar(nameof(TemChips)); } }
    public bool ProcurarNaWeb { get => _web; private set { if (Definir(ref _web, value)) Avisar(nameof(TemChips)); } }
    public bool TemChips => TemAnexo || RaciocinioProfundo || ProcurarNaWeb;

    /// <summary>
    /// Passing null removes the attachment. The send commands are re-queried because an attachment
    /// alone is enough to allow sending.
    /// </summary>
    public void Anexar(string? caminho)
    {
        _anexoCaminho = caminho;
        Avisar(nameof(TemAnexo)); Avisar(nameof(AnexoNome)); Avisar(nameof(TemChips));
        CommandManager.InvalidateRequerySuggested();
    }

    private void PedirArquivo()
    {
        MenuAnexoAberto = false;
        // Attaching is offered only with the "deluxe23w" model; any other model shows a notice and
        // opens no dialog.
        if (_modeloAtual.Id != "deluxe23w")
        {
            MostrarAviso("Anexar arquivo só funciona no Rower 2.3 Deluxe W. Troque de modelo embaixo da caixa.");
            return;
        }
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolha um arquivo Python",
            Filter = "Python (*.py)|*.py"
        };
        // A cancelled dialog leaves any earlier attachment untouched.
        if (d.ShowDialog() == true) Anexar(d.FileName);
    }

    private void AlternarWeb()
    {
        MenuAnexoAberto = false;
        // Turning web search off is always allowed, but turning it on requires the "deluxe23"
        // model.
        if (!ProcurarNaWeb && _modeloAtual.Id != "deluxe23")
        {
            MostrarAviso("Procurar na Web só funciona no Rower 2.3 Deluxe. Troque de modelo embaixo da caixa.");
            return;
        }
        ProcurarNaWeb = !ProcurarNaWeb;
    }

    private void AlternarRaciocinio()
    {
        MenuAnexoAberto = false;
        RaciocinioProfundo = !RaciocinioProfundo;
    }

    private void NovaConversa()
    {
        // Leaving Atual at null means the next send creates and inserts a new Conversa.
        if (_atual is { Mensagens.Count: 0 }) return;   // já está vazia
        Atual = null;
        Rascunho = "";                                   // limpa o que foi digitado
    }

    /// <summary>
    /// Full send flow: validate input, show the user's bubble, check the plan and spend tokens, run
    /// the motor off the UI thread with optional web search, then show the reply and check the
    /// context window. It is async void because it is started from commands.
    /// </summary>
    private async void Enviar()
    {
        var texto = Rascunho.Trim();
        var anexo = _anexoCaminho;
        if ((texto.Length == 0 && anexo is null) || Respondendo) return;
        // With only a file attached, the motor gets a fixed question, while the bubble shows just
        // the file name.
        var perguntaMotor = texto.Length > 0 ? texto : "Verifique os bugs";   // só com arquivo: testa os bugs
        // The web toggle is read here and then cleared, so it applies to this one send only, and
        // only when there is typed text and the model is "deluxe23".
        var forcarWeb = ProcurarNaWeb && texto.Length > 0 && _modeloAtual.Id == "deluxe23";
        ProcurarNaWeb = false;

        // The bubble shows a clip marker and the file name, followed by the typed text on a second
        // line when there is any.
        var exibido = anexo is null
            ? texto
            : "📎 " + Path.GetFileName(anexo) + (texto.Length > 0 ? "\n" + texto : "");
        Rascunho = "";
        Anexar(null);
        PainelAtual = Painel.Nenhum;

        // First message of a fresh screen: the conversation's title is the question cut to 42
        // characters, and it goes to the top of the list.
        if (_atual is null)
        {
            var nova = new Conversa { Titulo = Encurtar(perguntaMotor, 42) };
            Conversas.Insert(0, nova);
            Atual = nova;
        }
        var conversa = _atual!;
        // The user's bubble is added before tokens are checked, so it stays visible even if the
        // send is then blocked.
        conversa.Mensagens.Add(new Mensagem(true, exibido));
        Rolar?.Invoke();

        var modelo = _modeloAtual;
        // The plan may have changed since the model was picked; if it is now locked, this send and
        // the selector both fall back to the default.
        if (!Tokens.Libera(modelo)) modelo = ModeloAtual = Modelo.Padrao;

        if (!Tokens.TentarGastar(modelo.CustoTokens))
        {
            var bloqueada = new Mensagem(false, "<p><strong>Limite de uso atingido!</strong> Faça <a href=\"meltevel://planos\">upgrade de plano</a> ou espere a renovação em <strong>" + Tokens.TempoRestanteFormatado() + "</strong>.</p>");
            conversa.Mensagens.Add(bloqueada);
            Salvar();
            MostrarInicioDaMensagem?.Invoke(bloqueada);
            return;
        }

        // Recent questions are gathered only when the model has a finite window and there is no
        // attachment; otherwise the motor gets the question and file directly.
        var janela = modelo.JanelaTokens;
        var recentes = janela > 0 && anexo is null
            ? JanelaContexto.PerguntasRecentes(conversa.Mensagens, janela, exibido)
            : null;

        var resposta = new Mensagem(false, "") { Digitando = true, Animar = true };
        // The typing animation raises Escrevendo after the motor returns, which keeps Respondendo
        // and the stop button in step. When the writing ends, Animar is cleared, so a reply types
        // only the first time it is shown and a rebuilt bubble is drawn whole.
        resposta.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Mensagem.Escrevendo) && !resposta.Escrevendo) resposta.Animar = false;
            if (e.PropertyName == nameof(Mensagem.Escrevendo)) { Avisar(nameof(Respondendo)); CommandManager.InvalidateRequerySuggested(); }
        };
        _respostaAtual = resposta;
        // Kept as a local so the cancellation check below tests this send's own source.
        var cancelar = _cancelar = new CancellationTokenSource();
        conversa.Mensagens.Add(resposta);
        Ocupado = true;
        string html;
        try
        {
            var modeloId = modelo.Id;
            // The motor runs on a worker thread so the window stays responsive. With recent
            // questions, JanelaContexto.Resolver calls the motor per prompt and uses the
            // default-answer check to decide how to proceed.
            html = await Task.Run(() => recentes is null
                ? _motor.Responder(modeloId, perguntaMotor, anexo)
                : JanelaContexto.Resolver(perguntaMotor, recentes,
                    p => _motor.Responder(modeloId, p),          // cada turno re-resolve o pronome
                    () => _motor.RespostaFoiPadrao(modeloId)));
            // Rower 2.3 Deluxe: procura na web quando o motor não sabe ou cuspiu
            // cardápio claramente em resposta a pergunta de fato (ex.: "stack overflow").
            if (anexo is null && texto.Length > 0 && modeloId == "deluxe23" && !cancelar.IsCancellationRequested
                && (forcarWeb || _motor.RespostaFoiPadrao(modeloId)
                    || !BuscaWeb.RespostaCombina(texto, html)))
            {
                // BuscandoWeb lets the bubble show a searching state while the web request is
                // pending.
                resposta.BuscandoWeb = true;
                var web = await BuscaWeb.BuscarAsync(texto, cancelar.Token);
                resposta.BuscandoWeb = false;
                // A null web result keeps the motor's answer and appends a small note that nothing
                // was found.
                html = web ?? html + "<p style=\"font-size:12.5px;opacity:.75\">Tentei procurar na web, mas não achei nada sobre isso (ou você está sem internet).</p>";
            }
            // Deep reasoning only appends a marker element to the reply HTML.
            if (RaciocinioProfundo) html += "<div class=\"pensando-fim\"></div>";
            await Task.Delay(280);   // pequena pausa, como se estivesse pensando
        }
        catch (Exception ex)
        {
            // Any failure, including a cancelled web request, becomes a readable reply with the
            // message HTML-encoded so it cannot inject markup.
            html = "<p>Não consegui responder agora: " + WebUtility.HtmlEncode(ex.Message) + "</p>";
        }

        // Parou no meio: descarta a resposta inteira (digitando e escrevendo) e fica parado.
        if (cancelar.IsCancellationRequested) return;

        // Setting the text and clearing Digitando lets the bubble start writing; Ocupado turns
        // off, but Respondendo stays true while Escrevendo is true.
        resposta.Texto = html;
        resposta.Digitando = false;
        Ocupado = false;
        Salvar();
        MostrarInicioDaMensagem?.Invoke(resposta);
        AtualizarContexto();

        // Short pause after the reply before the window check, which may add a compaction question
        // below it; saving runs again to keep it.
        await Task.Delay(900);
        VerificarJanela(conversa);
        Salvar();
    }

    private void Apagar(Conversa c)
    {
        // Checked before removal, because once removed the conversation can no longer be compared
        // with the current one.
        var eraAtual = c == _atual;
        Conversas.Remove(c);
        if (eraAtual) Atual = null;
        Salvar();
    }

    /// <summary>
    /// Any add or remove in the current conversation refreshes TemMensagens and the context panel.
    /// </summary>
    private void AoMudarMensagens(object? remetente, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        Avisar(nameof(TemMensagens));
        AtualizarContexto();
    }

    /// <summary>
    /// True while the motor is working, or while the latest reply is still writing inside the
    /// conversation on screen. Switching to another conversation therefore re-enables sending even
    /// if that reply is still writing.
    /// </summary>
    public bool Respondendo => Ocupado || (_respostaAtual is { Escrevendo: true } r && (_atual?.Mensagens.Contains(r) ?? false));

    /// <summary>
    /// Two stop cases. While the answer is still pending, the send is cancelled and its bubble
    /// removed; Enviar then sees the cancellation and returns without touching anything. While the
    /// bubble is already writing, only the writing stops and the text shown so far is kept and
    /// saved.
    /// </summary>
    public void Parar()
    {
        var r = _respostaAtual;
        if (r is null) return;
        if (Ocupado)
        {
            // Ainda está pensando/pesquisando: aborta e tira a bolha da conversa que a tem, que
            // pode não ser a que está aberta.
            _cancelar?.Cancel();
            Conversas.FirstOrDefault(c => c.Mensagens.Contains(r))?.Mensagens.Remove(r);
            _respostaAtual = null;
            Ocupado = false;   // reativa a caixa de imediato
            Salvar();
        }
        else if (r.Escrevendo)
        {
            // Já está escrevendo: pede a parada e guarda só o que já apareceu.
            r.Parar = true;
            Salvar();
        }
    }

    // ------- barra de pesquisa (filtra as conversas e vai para a mensagem) --------

    public ICommand AbrirPesquisaCmd { get; private set; } = null!;
    public ICommand FecharPesquisaCmd { get; private set; } = null!;
    public ICommand PesquisarCmd { get; private set; } = null!;
    public ICommand AbrirResultadoCmd { get; private set; } = null!;

    public bool PesquisaAberta
    {
        get => _pesquisaAberta;
        set
        {
            if (!Definir(ref _pesquisaAberta, value)) return;
            // Opening the search panel always expands the side bar so the results have room.
            if (value) BarraExpandida = true;               // a barra está recolhida neste momento
            Avisar(nameof(MenuVisivel));
        }
    }
    public bool MenuVisivel => !_pesquisaAberta;

    private string _termoPesquisa = "";
    public string TermoPesquisa
    {
        get => _termoPesquisa;
        set
        {
            if (!Definir(ref _termoPesquisa, value ?? "")) return;
            // A blank term clears the results and the count instead of running a search.
            if (string.IsNullOrWhiteSpace(_termoPesquisa)) { LimparPesquisa(); return; }
            Pesquisar();
        }
    }

    private IReadOnlyList<ResultadoPesquisa> _resultados = Array.Empty<ResultadoPesquisa>();
    public IReadOnlyList<ResultadoPesquisa> Resultados { get => _resultados; private set { if (Definir(ref _resultados, value)) { Avisar(nameof(TemResultados)); Avisar(nameof(PesquisaSemResultado)); } } }
    public bool TemResultados => _resultados.Count > 0;
    public bool PesquisaSemResultado => _pesquisou && _resultados.Count == 0;

    private string _contagemPesquisa = "";
    public string ContagemPesquisa { get => _contagemPesquisa; private set => Definir(ref _contagemPesquisa, value); }

    private void IniciarPesquisa()
    {
        AbrirPesquisaCmd = new RelayCommand(_ => PesquisaAberta = true);
        FecharPesquisaCmd = new RelayCommand(_ => PesquisaAberta = false);
        PesquisarCmd = new RelayCommand(_ => Pesquisar());
        // Opening a result switches to its conversation and closes the search panel.
        AbrirResultadoCmd = new RelayCommand(p =>
        {
            if (p is not ResultadoPesquisa r) return;
            Atual = r.Conversa;          // o ListBox rola até a bolha onde o termo apareceu — com o que está digitado marcado
            PesquisaAberta = false;
        });
    }

    private void LimparPesquisa() { _pesquisou = false; ContagemPesquisa = ""; Resultados = Array.Empty<ResultadoPesquisa>(); }

    /// <summary>
    /// Builds one result per conversation whose title or joined messages contain the accent-free
    /// term. Only messages with an empty Tipo are joined, with line breaks and repeated whitespace
    /// collapsed to single spaces.
    /// </summary>
    private void Pesquisar()
    {
        var termo = _termoPesquisa.Trim();
        if (termo.Length == 0) { LimparPesquisa(); return; }
        var chave = SemAcento(termo);
        var achados = new List<ResultadoPesquisa>();
        foreach (var c in Conversas)
        {
            var msgs = string.Join(" ", c.Mensagens.Where(m => m.Tipo == "").Select(m => m.TextoPuro)).ReplaceLineEndings(" ");
            // O trecho que aparece em cima deve casar exatamente com o marcado no meio
            // (IndexOf sem comparador acha letras "equivalentes" de Unicode, mesmo em inglês).
            msgs = Regex.Replace(msgs, @"\s+", " ").Trim();
            var noTitulo = SemAcento(c.Titulo).Contains(chave, StringComparison.Ordinal);
            // The position is found in the accent-free copy and then used to slice the original
            // text. The length check keeps the slice inside msgs.
            var pos = SemAcento(msgs).IndexOf(chave, StringComparison.Ordinal);
            if (!noTitulo && pos < 0) continue;

            var antes = ""; var pego = ""; var depois = "";
            if (pos >= 0 && pos + chave.Length <= msgs.Length)
            {
                // Snippet of up to 28 characters before and 52 after the match, with ellipses
                // where text was cut. For example, pos 100, a 5-letter term and 300 characters
                // give antes as "…" plus characters 72–99, the match at 100–104, and depois as
                // characters 105–156 plus "…".
                var i = Math.Max(0, pos - 28);
                var j = Math.Min(msgs.Length, pos + chave.Length + 52);
                antes = (i > 0 ? "…" : "") + msgs[i..pos];
                pego = msgs.Substring(pos, chave.Length);
                depois = msgs[(pos + chave.Length)..j] + (j < msgs.Length ? "…" : "");
            }
            // A match found only in the title still produces a result, with empty snippet parts.
            achados.Add(new ResultadoPesquisa { Conversa = c, Titulo = c.Titulo, Antes = antes, Achado = pego, Depois = depois });
        }
        _pesquisou = true;
        // The count text is empty for zero results and singular for exactly one.
        ContagemPesquisa = achados.Count == 0 ? "" : (achados.Count == 1 ? "1 conversa encontrada" : $"{achados.Count} conversas encontradas");
        Resultados = achados;
        Avisar(nameof(PesquisaSemResultado));
    }

    // ------- janela de contexto: painel "Ver contexto" (colapsado por padrão) --------

    public bool ContextoAberto
    {
        get => _contextoAberto;
        set
        {
            if (!Definir(ref _contextoAberto, value)) return;
            // The panel is recomputed when it opens, because AtualizarContexto does nothing while
            // it is closed.
            if (value) AtualizarContexto();
        }
    }

    private ContextoInfo _contexto = ContextoInfo.Vazio;
    public ContextoInfo Contexto { get => _contexto; private set => Definir(ref _contexto, value); }

    public ICommand AlternarContextoCmd { get; private set; } = null!;
    public ICommand CompactarCmd { get; private set; } = null!;
    public ICommand RecusarCompactarCmd { get; private set; } = null!;
    public ICommand IrParaMensagemCmd { get; private set; } = null!;

    private void IniciarContexto()
    {
        AlternarContextoCmd = new RelayCommand(_ => ContextoAberto = !ContextoAberto);
        CompactarCmd = new RelayCommand(_ => Compactar());
        RecusarCompactarCmd = new RelayCommand(_ => RecusarCompactar());
        // Only context items that point to a message ask the view to show that message.
        IrParaMensagemCmd = new RelayCommand(p => { if (p is ItemContexto { Alvo: { } m }) MostrarInicioDaMensagem?.Invoke(m); });
    }

    /// <summary>
    /// Uses Brazilian grouping, so 12345 is shown as "12.345".
    /// </summary>
    private static string Num(int n) => n.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Splits the current messages into turns, measures them against the model's window, and
    /// rebuilds the panel: one status line, one row per turn and the totals.
    /// </summary>
    private void AtualizarContexto()
    {
        if (!_contextoAberto) return;       // só pensa nisso se o usuário abriu o painel
        var janela = _modeloAtual.JanelaTokens;
        var turnos = JanelaContexto.Turnos(Mensagens);
        var estado = JanelaContexto.Calcular(turnos, janela);

        // The first true condition wins. For example, a window that is not full but is 85% used
        // shows "Quase cheia", even if the conversation was compacted earlier.
        var status = janela <= 0 ? "Este modelo não tem limite de janela: ele não esquece nada."
            : estado.Cheia ? "Cheia — as mensagens mais antigas já saíram do contexto. Compacte para liberar espaço."
            : estado.Pct >= 80 ? "Quase cheia — em breve vou pedir para compactar."
            : turnos.Any(t => t.Papel == JanelaContexto.Papel.Resumo) ? "Compactada — o resumo das perguntas antigas está guardado."
            : "Tudo cabe: a Meltevel lembra da conversa inteira.";

        var itens = new List<ItemContexto>();
        for (var i = 0; i < turnos.Count; i++)
        {
            var t = turnos[i];
            // Marcas is indexed in parallel with turnos, so each row takes its in-window,
            // outside-window or compacted state by position.
            var estadoItem = estado.Marcas[i];
            itens.Add(new ItemContexto
            {
                Papel = t.Papel == JanelaContexto.Papel.Usuario ? "Você" : t.Papel == JanelaContexto.Papel.Meltevel ? "Meltevel" : "Resumo",
                CorPapel = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                    .ConvertFromString(t.Papel == JanelaContexto.Papel.Usuario ? "#4F8CFF" : t.Papel == JanelaContexto.Papel.Meltevel ? "#A35CF0" : "#FFA94D")!,
                Chip = janela <= 0 ? "" : estadoItem == JanelaContexto.Marca.Dentro ? "No contexto" : estadoItem == JanelaContexto.Marca.Fora ? "Fora da janela" : "Compactada",
                Tokens = Num(estadoItem == JanelaContexto.Marca.Compactada ? JanelaContexto.Tokens(t.Texto) : t.Tokens) + " tk",
                Texto = JanelaContexto.Corta(t.Texto) is { Length: > 0 } corta ? corta : "(sem texto)",
                Opacidade = estadoItem == JanelaContexto.Marca.Dentro ? 1.0 : 0.55,
                Alvo = t.Origem
            });
        }

        Contexto = new ContextoInfo
        {
            Modelo = _modeloAtual.Nome,
            TemJanela = janela > 0,
            Numeros = janela > 0 ? $"{Num(estado.Total)} / {Num(janela)} tokens · {estado.Pct}%" : Num(estado.Total) + " tokens usados",
            Fracao = janela > 0 ? Math.Min(1.0, (double)estado.Total / janela) : 0,
            Status = status,
            PodeCompactar = janela > 0 && !Ocupado && turnos.Where((t, i) => estado.Marcas[i] != JanelaContexto.Marca.Compactada).Any(t => t.Papel != JanelaContexto.Papel.Resumo),
            Itens = itens
        };
    }

    /// <summary>A barrinha está cheia: pergunta se pode compactar, em vez de ir apagando sozinha.</summary>
    private void VerificarJanela(Conversa conversa)
    {
        // Uses the model selected now, which is the same one used for the send unless the plan
        // forced a fallback or the user switched during the reply.
        var janela = _modeloAtual.JanelaTokens;
        if (janela <= 0) return;                                        // todo o contexto
        if (conversa.Mensagens.Any(m => m.Tipo == JanelaContexto.TipoAviso)) return;     // já está perguntando
        var estado = JanelaContexto.Calcular(JanelaContexto.Turnos(conversa.Mensagens), janela);
        if (!estado.Cheia) return;
        var msgsUsuario = conversa.Mensagens.Count(m => m.Tipo == "");
        // After a refusal, the question is asked again only once six more empty-Tipo messages
        // exist. For example, refused at 10: asked again at 16, not at 15.
        if (conversa.RecusouEm >= 0 && msgsUsuario - conversa.RecusouEm < JanelaContexto.TurnosParaPerguntarDeNovo) return;   // acabou de recusar — respeita

        // The question is a message of Tipo "aviso"; its presence keeps the check above from
        // asking twice.
        conversa.Mensagens.Add(new Mensagem(false, $"O {_modeloAtual.Nome} lembra até {Num(janela)} tokens da conversa e já usou {Num(estado.Total)}. Quer que eu compacte? Guardo só um resumo das perguntas anteriores e libero espaço.")
        {
            Tipo = JanelaContexto.TipoAviso
        });
        Rolar?.Invoke();
    }

    /// <summary>"Sim": troca o miolo da conversa por tudo que o usuário perguntou.</summary>
    private void Compactar()
    {
        // Refused while a reply is pending or when there are no questions to keep.
        var conversa = _atual;
        if (conversa is null || Ocupado) return;
        var perguntas = JanelaContexto.Resumo(conversa.Mensagens);
        if (perguntas.Count == 0) return;
        // The pending question is removed and the summary is appended as a "compactada" message,
        // with one earlier question per line.
        foreach (var m in conversa.Mensagens.Where(m => m.Tipo == JanelaContexto.TipoAviso).ToList()) conversa.Mensagens.Remove(m);
        conversa.Mensagens.Add(new Mensagem(false, string.Join("\n", perguntas)) { Tipo = JanelaContexto.TipoCompactada });
        Salvar();
        Rolar?.Invoke();
        AtualizarContexto();
    }

    /// <summary>"Não": segue como está, mas não volta a perguntar nas próximas mensagens.</summary>
    private void RecusarCompactar()
    {
        var conversa = _atual;
        if (conversa is null) return;
        foreach (var m in conversa.Mensagens.Where(m => m.Tipo == JanelaContexto.TipoAviso).ToList()) conversa.Mensagens.Remove(m);
        // Records the empty-Tipo message count at refusal, which VerificarJanela uses to wait
        // before asking again.
        conversa.RecusouEm = conversa.Mensagens.Count(m => m.Tipo == "");
        Salvar();
        AtualizarContexto();
    }

    private void SortearSugestoes()
    {
        var sorteio = new Random();
        // Sorting by random keys shuffles the bank; the first three become the suggestions shown
        // on an empty conversation.
        Sugestoes = BancoDeSugestoes.OrderBy(_ => sorteio.Next()).Take(3).ToArray();
    }

    private void Salvar()
    {
        if (_demo) return;
        // Conversations with no messages are left out, so an opened but unused conversation is
        // never stored.
        ArmazenamentoConversas.Salvar(Conversas.Where(c => c.Mensagens.Count > 0));
    }

    private static string Encurtar(string texto, int max)
    {
        texto = texto.ReplaceLineEndings(" ").Trim();
        // Cuts to max − 1 characters and adds an ellipsis, so the result never exceeds max. For
        // example, a 50-character question with max 42 keeps 41 characters plus "…".
        return texto.Length > max ? texto[..(max - 1)].TrimEnd() + "…" : texto;
    }

    // ------- menu de contexto: copiar bolha, parar voz

    private void Copiar(Mensagem m)
    {
        try
        {
            // Passing true asks the clipboard to keep the text after the app exits. Any failure
            // shows a notice instead of throwing.
            Clipboard.SetDataObject(m.TextoPuro, true);
            MostrarAviso("Copiado");
        }
        catch
        {
            MostrarAviso("Não consegui copiar agora (outro programa está usando a área de transferência)");
        }
    }

    private void Ouvir(Mensagem m)
    {
        // Clicking listen on the message being read stops it, so the same command works as a
        // toggle.
        if (m.Falando) { PararVoz(); return; }
        PararVoz();
        if (!_voz.TemVozEmPortugues)
        {
            MostrarAviso("Não achei uma voz em português no Windows (Configurações > Hora e idioma > Fala).");
            return;
        }
        // User text is read as written; replies are HTML, so their text is extracted with code
        // blocks left out.
        var texto = m.DoUsuario ? m.Texto : HtmlTexto.Extrair(m.Texto, incluirCodigo: false);
        m.Falando = true;
        _falandoAgora = m;
        // The end callback clears _falandoAgora only if it still points to this message, so an old
        // callback cannot clear a newer one.
        var vaiFalar = _voz.Falar(texto, () =>
        {
            m.Falando = false;
            if (ReferenceEquals(_falandoAgora, m)) _falandoAgora = null;
        });
        // When Falar returns false, the speaking flags are cleared immediately.
        if (!vaiFalar) { m.Falando = false; _falandoAgora = null; }
    }

    private void PararVoz()
    {
        if (_falandoAgora is not null) { _falandoAgora.Falando = false; _falandoAgora = null; }
        _voz.Parar();
    }

    // ------- conversas de demonstração para a pré-visualização
    private void CarregarDemo()
    {
        // Builds one conversation with two questions and answers plus two empty, title-only
        // entries. The full one is inserted first and opened, and nothing is saved because of demo
        // mode.
        var conversa = new Conversa { Titulo = "O que é fotossíntese?" };
        conversa.Mensagens.Add(new Mensagem(true, "O que é fotossíntese?"));
        conversa.Mensagens.Add(new Mensagem(false,
            "<h3>🌱 Fotossíntese</h3><p>A <strong>fotossíntese</strong> é o processo em que as plantas transformam gás carbônico e água em <strong>glicose</strong> e oxigênio usando luz solar.</p><p>As plantas possuem clorofila, um pigmento que capta a luz do sol. Com essa energia, elas convertem o CO₂ da atmosfera e a água do solo em glicose (açúcar usado como energia) e liberam oxigênio para o ar.</p>"));
        conversa.Mensagens.Add(new Mensagem(true, "e o que é JSON?"));
        conversa.Mensagens.Add(new Mensagem(false,
            "<p><strong>JSON</strong> é um formato leve de troca de dados, baseado em texto, fácil de ler para humanos e de processar para máquinas.</p>"));

        Conversas.Add(new Conversa { Titulo = "O que é o Big Bang?" });
        Conversas.Add(new Conversa { Titulo = "Gráfico de barras com 10, 25, 40" });
        Conversas.Insert(0, conversa);
        Atual = conversa;
        BarraExpandida = true;
    }

    // ------- sorteio das sugestões quando a conversa está vazia
    private static readonly string[] BancoDeSugestoes =
    [
        "O que é fotossíntese?",
        "O que é o Big Bang?",
        "O que foi o Renascimento?",
        "O que é democracia?",
        "O que é uma equação?",
        "Como funciona a internet?",
        "O que é inteligência artificial?",
        "O que é JSON?",
        "Gráfico de pizza com 30, 50 e 20",
        "Exemplo de código em Python"
    ];
}
