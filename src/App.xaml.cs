/*
 * Starts the program. With a diagnostic argument (--teste-motor, --teste, --render, --render-html,
 * --estresse) it runs that diagnostic inside the WPF application and shuts down with its return
 * code. Otherwise it creates the services, the answer engine and the chat view model, turns on the
 * rounded corners once and shows the main window; --demo starts it on the demo conversations.
 */
using System.Windows;
using QuaraRo.Diagnostico;
using QuaraRo.Render;
using QuaraRo.Services;
using QuaraRo.ViewModels;

namespace QuaraRo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;

        // Diagnostics run without a window; the exit code is theirs.
        if (Diagnostico(args) is int codigo)
        {
            Shutdown(codigo);
            return;
        }

        var config = new Configuracao();
        var tokens = new MeltevelTokens(config);
        var memoria = new MemoriaMeltevel();
        var motor = new MotorRower(memoria);
        var voz = new Voz();
        var vm = new ChatViewModel(motor, config, tokens, memoria, voz, demo: args.Contains("--demo"));

        CantosPerfeitos.Ativar();
        var janela = new MainWindow(vm, voz);
        MainWindow = janela;
        janela.Show();
    }

    /// <summary>
    /// Runs the diagnostic that the arguments ask for and returns its code, or null when the
    /// arguments name none (or lack its files), so the normal window starts.
    /// </summary>
    private static int? Diagnostico(string[] args)
    {
        if (args.Length == 0) return null;
        switch (args[0])
        {
            case "--teste-motor" when args.Length >= 3:
                return TesteMotor.Executar(args[1], args[2]);
            case "--teste" when args.Length >= 2:
                return TesteServicos.Executar(args[1]);
            case "--render" or "--render-html":
                return RenderTeste.Executar(args);
            case "--estresse" when args.Length >= 2:
                return RenderTeste.Estresse(args[1], args.Length >= 3 && int.TryParse(args[2], out var n) ? n : 100);
            default:
                return null;
        }
    }
}
