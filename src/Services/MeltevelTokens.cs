/*
 * Meters usage per plan and keeps spend, window start and block time in Configuracao.Dados,
 * raising change notifications for the bound side menu. The constructor first resets counters if
 * the saved usage belongs to another plan, then applies any expired window. Every debit repeats
 * the renewal check first. A window opens at the first paid debit and lasts five hours. Going over
 * the limit records a block time, and once the window has passed all counters return to zero. Time
 * comes from an injectable UTC clock, and models that cost zero leave the counters untouched.
 */
using QuaraRo.ViewModels;

namespace QuaraRo.Services;

/// <summary>
/// O limite de uso do plano, em tokens, com uma janela de renovação de 5 h.
/// A janela vale para todos os planos, com um limite próprio por plano.
/// O estado fica na configuração (Configuracao.Dados).
/// </summary>
public sealed class MeltevelTokens : ObservableObject
{
    /// <summary>Janela de renovação: 5 horas.</summary>
    public static readonly TimeSpan Janela = TimeSpan.FromHours(5);

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    private readonly Configuracao _config;
    /// <summary>
    /// Must return UTC: every conversion to and from Unix milliseconds here uses a zero offset.
    /// </summary>
    private readonly Func<DateTime> _agora;

    public MeltevelTokens(Configuracao config, Func<DateTime>? agoraUtc = null)
    {
        _config = config;
        _agora = agoraUtc ?? (() => DateTime.UtcNow);
        // The plan sync runs first and clears spend, window start and block, so a block left on
        // another plan does not carry over.
        SincronizarUsoComPlano();
        GarantirRenovacao();   // reinício do app no meio de uma janela preserva o que falta
    }

    /// <summary>Se o uso salvo é de outro plano, zera o gasto, a janela e o bloqueio e passa a
    /// contar no plano atual.</summary>
    private void SincronizarUsoComPlano()
    {
        // Compares against the normalized name, so a saved "Go" and a current "Meltevel Go" are
        // treated as different and trigger a reset.
        if (_config.Dados.UsoPlano == Plano) return;
        _config.Dados.UsoPlano = Plano;
        _config.Dados.TokensGastos = 0;
        _config.Dados.JanelaInicioMs = 0;
        _config.Dados.BloqueadoEmMs = 0;
        _config.Salvar();
    }

    /// <summary>O plano salvo, no formato "Meltevel X". Plano desconhecido (ou nenhum) = Home.</summary>
    public string Plano
    {
        get
        {
            string p = _config.Dados.Plano ?? PlanoHome;
            // "Go" and "Meltevel Go" both become "Meltevel Go"; a name not in LimitesPorPlano, or a
            // null plan, becomes Home.
            return LimitesPorPlano.ContainsKey(Curto(p)) ? "Meltevel " + Curto(p) : PlanoHome;
        }
    }

    public string PlanoCurto => Curto(Plano);

    /// <summary>
    /// Removes every occurrence of "Meltevel " and then trims, so "Meltevel Ultra " gives "Ultra".
    /// </summary>
    private static string Curto(string plano) => plano.Replace("Meltevel ", "").Trim();

    public const string PlanoHome = "Meltevel Home";

    /// <summary>
    /// Home's 20 is a message count, because CustoNoPlano charges 1 per turn on that plan.
    /// </summary>
    private static readonly Dictionary<string, int> LimitesPorPlano = new()
    {
        ["Home"] = 20, ["Go"] = 55_000, ["Extended"] = 120_000, ["Ultra"] = 180_000,
    };

    /// <summary>Os planos, na ordem da escada.</summary>
    public static IReadOnlyList<string> Planos { get; } = ["Meltevel Home", "Meltevel Go", "Meltevel Extended", "Meltevel Ultra"];

    /// <summary>Limite do plano (plano desconhecido = limite do Home).</summary>
    public static int LimiteDoPlano(string plano)
        => LimitesPorPlano.TryGetValue(Curto(plano), out int limite) ? limite : LimitesPorPlano["Home"];

    /// <summary>
    /// Plano is always normalized to a known plan, so this is always one of the four dictionary
    /// values.
    /// </summary>
    public int Limite => LimiteDoPlano(Plano);

    // Quanto o modelo pesa no plano:
    //   0          → grátis, sempre (nem o saldo, nem o bloqueio da janela)
    //   1 a 100    → leve
    //   101 a 250  → médio
    //   251 a 450  → pesado
    // Use SEMPRE CustoNoPlano, nunca o valor cru do modelo: no plano Home tudo conta 1.
    public int CustoNoPlano(int custoModelo)
        // Home = 1 por turno, pois o saldo lá é contado em mensagens.
        => custoModelo == 0 ? 0 : PlanoCurto == "Home" ? 1 : custoModelo;

    /// <summary>Rótulo do peso. Grátis = 0 (o modelo que nunca custa nada).</summary>
    public static string PesoDoModelo(int custo)
        => custo == 0 ? "Grátis"
         : custo <= 100 ? "Leve"
         : custo <= 250 ? "Médio"
         : custo <= 450 ? "Pesado"
         : "Muito pesado";          // 451 em diante

    /// <summary>
    /// An unknown plan is ignored: nothing is saved or notified.
    /// </summary>
    public void DefinirPlano(string plano)
    {
        if (!LimitesPorPlano.ContainsKey(Curto(plano))) return;
        // Trocar de plano recomeça a contagem no plano novo (SincronizarUsoComPlano).
        _config.Dados.Plano = "Meltevel " + Curto(plano);
        // Counters reset only if the short name differs from UsoPlano, so picking the current plan
        // again keeps the spend.
        SincronizarUsoComPlano();
        _config.Salvar();
        NotificarTudo();
    }

    /// <summary>Se este modelo aparece na lista do plano atual (PlanoMinimo null = todo mundo).</summary>
    public bool Libera(Models.Modelo m) => m.PlanoMinimo == null || m.PlanoMinimo.Contains(PlanoCurto);

    public int Gastos => _config.Dados.TokensGastos;
    /// <summary>
    /// Capped at 1, so UsoPct never passes 100. Example: Go with 13_750 spent gives 0.25, so 25%.
    /// </summary>
    public double Fracao => Limite == 0 ? 0 : Math.Min(1.0, (double)Gastos / Limite);
    /// <summary>
    /// Math.Round uses banker's rounding by default, so 12.5 becomes 12.
    /// </summary>
    public int UsoPct => (int)Math.Round(Fracao * 100);

    /// <summary>Medidor do menu lateral: no Home, contagem de mensagens
    /// ("X/Y msgs") — o consumo lá é 1 por turno; nos pagos, porcentagem do limite.</summary>
    public string TextoUso => PlanoCurto == "Home"
        ? $"Uso: {UsoPct}% ({Math.Min(Gastos, Limite)}/{Limite} msgs)"
        : $"Uso: {UsoPct}%";

    /// <summary>Quando a renovação chega. Null = sem bloqueio em curso. Some sozinho ao
    /// passar o tempo.</summary>
    public DateTime? RenovaEm
    {
        get
        {
            // Zero means no block was ever recorded, or it was cleared by renewal.
            long ms = _config.Dados.BloqueadoEmMs;
            if (ms == 0) return null;
            // Renewal counts from the window start when one exists, else from the block time. A
            // window opened at 10:00 UTC and blocked at 12:00 renews at 15:00.
            long inicio = _config.Dados.JanelaInicioMs != 0 ? _config.Dados.JanelaInicioMs : ms;
            var renova = DateTimeOffset.FromUnixTimeMilliseconds(inicio).UtcDateTime + Janela;
            // Becomes null once the time passes, even though the stored fields are cleared only
            // later by GarantirRenovacao.
            return _agora() < renova ? renova : null;
        }
    }

    public bool Bloqueado => RenovaEm != null;

    /// <summary>Linha do rodapé do menu: "Renova em 3h42min" quando bloqueado,
    /// "Uso: 42%" (ou "Uso: 90% (18/20 msgs)" no Home) caso contrário.</summary>
    public string TextoSituacao => Bloqueado ? "Renova em " + TempoRestanteFormatado() : TextoUso;

    /// <summary>Zera a janela de 5 h se ela já passou. Chamado ao abrir o app e a cada
    /// mensagem.</summary>
    public void GarantirRenovacao()
    {
        long inicioWeb = _config.Dados.JanelaInicioMs;
        long bloqueadoMs = _config.Dados.BloqueadoEmMs;
        // Same choice as RenovaEm: window start first, block time as the fallback.
        long inicioMs = inicioWeb != 0 ? inicioWeb : bloqueadoMs;
        if (inicioMs != 0)
        {
            var inicio = DateTimeOffset.FromUnixTimeMilliseconds(inicioMs).UtcDateTime;
            // The window is still running, so spend and block are kept.
            if (_agora() < inicio + Janela) return;
        }
        else if (_config.Dados.TokensGastos == 0) return;

        _config.Dados.TokensGastos = 0;
        _config.Dados.BloqueadoEmMs = 0;
        _config.Dados.JanelaInicioMs = 0;
        _config.Salvar();
        NotificarTudo();
    }

    /// <summary>Debita o custo do modelo. False = bloqueado ou sem saldo — nada é
    /// debitado e o bloqueio fica marcado até a renovação.</summary>
    public bool TentarGastar(int custoModelo)
    {
        // Renewal runs first, so an expired window unblocks before the block check.
        GarantirRenovacao();
        if (Bloqueado) return false;
        int custo = CustoNoPlano(custoModelo);
        // A cost of zero returns before any counter or the window is touched.
        if (custo == 0) return true;   // grátis: nem o saldo nem o bloqueio da janela contam

        // Nothing is debited on failure. Examples: Home with 20 spent and cost 1 gives 21 > 20, so
        // it blocks; Go with 54_900 spent and cost 300 also blocks.
        if (Gastos + custo > Limite)
        {
            long agora = new DateTimeOffset(_agora(), TimeSpan.Zero).ToUnixTimeMilliseconds();
            _config.Dados.BloqueadoEmMs = agora;
            // An existing window start is kept, so a block never pushes renewal later than five
            // hours after the first debit.
            if (_config.Dados.JanelaInicioMs == 0) _config.Dados.JanelaInicioMs = agora;
            _config.Salvar();
            NotificarTudo();
            return false;
        }

        _config.Dados.TokensGastos = Gastos + custo;
        // The first paid debit opens the five-hour window.
        if (_config.Dados.JanelaInicioMs == 0)
            _config.Dados.JanelaInicioMs = new DateTimeOffset(_agora(), TimeSpan.Zero).ToUnixTimeMilliseconds();
        _config.Salvar();
        NotificarTudo();
        return true;
    }

    /// <summary>Tempo até a renovação: "3h42min".</summary>
    public string TempoRestanteFormatado()
    {
        // When not blocked, the remaining time is zero and the text is "0h0min".
        var falta = (RenovaEm ?? _agora()) - _agora();
        if (falta < TimeSpan.Zero) falta = TimeSpan.Zero;
        // Hours are truncated and minutes are not zero-padded, so 3 h 5 min prints as "3h5min".
        return $"{(int)falta.TotalHours}h{falta.Minutes}min";
    }

    public string MensagemInsuficiente()
        => $"Limite de uso atingido! Faça upgrade de plano ou espere a renovação em {TempoRestanteFormatado()}.";

    public void Atualizar()
    {
        GarantirRenovacao();   // abrir o menu também aplica a renovação vencida
        NotificarTudo();
    }

    /// <summary>
    /// Every listed property is derived from Configuracao.Dados, so any change to it can alter all
    /// of them.
    /// </summary>
    private void NotificarTudo()
    {
        Avisar(nameof(Plano));
        Avisar(nameof(PlanoCurto));
        Avisar(nameof(Limite));
        Avisar(nameof(Gastos));
        Avisar(nameof(Fracao));
        Avisar(nameof(UsoPct));
        Avisar(nameof(TextoUso));
        Avisar(nameof(RenovaEm));
        Avisar(nameof(Bloqueado));
        Avisar(nameof(TextoSituacao));
    }
}
