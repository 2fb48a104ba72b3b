/*
 * Tests of the plans and usage meter: MeltevelTokens on a Configuracao in a temporary folder, with
 * the injectable UTC clock moved by reassigning a local the lambda reads.
 */
using QuaraRo.Models;
using QuaraRo.Services;
using Xunit;

namespace QuaraRo.Testes;

public sealed class PlanosTestes : IDisposable
{
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "QuaraRoPlanos_" + Guid.NewGuid().ToString("N"));
    private DateTime _agora = new(2026, 11, 2, 12, 0, 0, DateTimeKind.Utc);

    public void Dispose()
    {
        if (Directory.Exists(_pasta)) Directory.Delete(_pasta, true);
    }

    /// <summary>A new meter on the same folder, as when the app is opened again.</summary>
    private MeltevelTokens Abrir() => new(new Configuracao(_pasta), () => _agora);

    [Fact]
    public void HomeContaVinteMensagensBloqueiaNaVigesimaPrimeiraERenovaEmCincoHoras()
    {
        var tokens = Abrir();
        Assert.Equal(("Meltevel Home", 20, 0), (tokens.Plano, tokens.Limite, tokens.UsoPct));

        // The free model never counts; on Home any other model counts one message.
        Assert.True(tokens.TentarGastar(0));
        Assert.Equal(0, tokens.Gastos);
        for (var i = 0; i < 20; i++) Assert.True(tokens.TentarGastar(i % 2 == 0 ? 550 : 30));
        Assert.Equal((20, 100, false), (tokens.Gastos, tokens.UsoPct, tokens.Bloqueado));
        Assert.Equal("Uso: 100% (20/20 msgs)", tokens.TextoSituacao);

        Assert.False(tokens.TentarGastar(250));
        Assert.True(tokens.Bloqueado);
        Assert.Contains("5h0min", tokens.MensagemInsuficiente());

        // The window counts from the first message; even the free model waits while blocked.
        _agora = _agora.AddHours(2).AddMinutes(30);
        Assert.Equal("2h30min", tokens.TempoRestanteFormatado());
        Assert.False(tokens.TentarGastar(0));

        var reaberto = Abrir();
        Assert.True(reaberto.Bloqueado);
        Assert.Equal("Renova em 2h30min", reaberto.TextoSituacao);

        _agora = _agora.AddHours(2).AddMinutes(31);
        reaberto.Atualizar();
        Assert.Equal((false, 0), (reaberto.Bloqueado, reaberto.UsoPct));
        Assert.True(reaberto.TentarGastar(250));
        Assert.Equal(1, Abrir().Gastos);
    }

    [Fact]
    public void JanelaSemBloqueioRenovaCincoHorasDepoisDaPrimeiraMensagem()
    {
        var tokens = Abrir();
        tokens.TentarGastar(250);
        _agora = _agora.AddHours(2);
        tokens.TentarGastar(250);

        _agora = _agora.AddHours(2).AddMinutes(59);
        tokens.Atualizar();
        Assert.Equal(2, tokens.Gastos);

        _agora = _agora.AddMinutes(2);
        tokens.Atualizar();
        Assert.Equal((0, 0), (tokens.Gastos, tokens.UsoPct));
    }

    [Fact]
    public void TrocarDePlanoMudaAUnidadeEPlanoDesconhecidoViraHome()
    {
        var tokens = Abrir();
        tokens.TentarGastar(250);
        Assert.Equal(1, tokens.Gastos);
        for (var i = 0; i < 20; i++) tokens.TentarGastar(250);
        Assert.True(tokens.Bloqueado);

        // Paid plans count the model's weight, starting again from zero in the new unit; an
        // upgrade at the limit, as its message advises, is no longer blocked.
        tokens.DefinirPlano("Meltevel Extended");
        Assert.False(tokens.Bloqueado);
        Assert.True(tokens.TentarGastar(1200));
        Assert.Equal((1200, 1, "Uso: 1%"), (tokens.Gastos, tokens.UsoPct, tokens.TextoUso));
        Assert.Equal(1200, Abrir().Gastos);

        // Picking the current plan again keeps the spend; an unknown name is ignored.
        tokens.DefinirPlano("Extended");
        tokens.DefinirPlano("Meltevel Advanced");
        Assert.Equal(("Meltevel Extended", 1200), (tokens.Plano, tokens.Gastos));

        // A saved plan the program does not know reads as Home, with Home's limit.
        var config = new Configuracao(_pasta);
        config.Dados.Plano = "Meltevel Advanced";
        config.Salvar();
        var desconhecido = Abrir();
        Assert.Equal(("Meltevel Home", 20, 0), (desconhecido.Plano, desconhecido.Limite, desconhecido.Gastos));
        Assert.Equal(20, MeltevelTokens.LimiteDoPlano("Meltevel Advanced"));
    }

    [Fact]
    public void CrystalSoLiberaNoExtendedENoUltra()
    {
        var tokens = Abrir();
        var crystal = Modelo.Achar("crystal")!;
        var liberado = new List<bool>();
        foreach (var plano in MeltevelTokens.Planos)
        {
            tokens.DefinirPlano(plano);
            liberado.Add(tokens.Libera(crystal));
            Assert.All(Modelo.Todos.Where(m => m.PlanoMinimo is null), m => Assert.True(tokens.Libera(m)));
        }
        Assert.Equal([false, false, true, true], liberado);
    }
}
