/*
 * The chat window's code-behind. Everything on screen is bound to the ChatViewModel in the XAML;
 * this file only does what bindings cannot: it scrolls when the view model asks (Rolar,
 * MostrarInicioDaMensagem), sends on Enter, follows the links inside answers (meltevel:// opens a
 * panel, web links open the browser), applies the system backdrop once the window has a handle,
 * and releases the speech engine when the window closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using QuaraRo.Models;
using QuaraRo.Services;
using QuaraRo.ViewModels;

namespace QuaraRo;

/// <summary>Tela do chat: a ChatViewModel é o DataContext e a Voz é liberada ao fechar.</summary>
public partial class MainWindow : Window
{
    private readonly ChatViewModel _vm;

    public MainWindow(ChatViewModel vm, Voz voz)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.Rolar += Rolar;
        vm.MostrarInicioDaMensagem += MostrarInicio;
        // Links are Hyperlinks built inside the answers; their event bubbles up to the window.
        AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(AoNavegar));
        // The backdrop needs the native handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => Backdrop.Aplicar(this);
        Closed += (_, _) => voz.Dispose();
    }

    /// <summary>
    /// Scrolls the messages to the end. It waits for the Loaded priority so a bubble added just
    /// now already has its height.
    /// </summary>
    private void Rolar() => Dispatcher.InvokeAsync(() => Rolagem.ScrollToEnd(), DispatcherPriority.Loaded);

    /// <summary>
    /// Brings the top of the message's bubble to the top of the view, so a long answer is read
    /// from its start instead of its end.
    /// </summary>
    private void MostrarInicio(Mensagem m) => Dispatcher.InvokeAsync(() =>
    {
        if (ListaMensagens.ItemContainerGenerator.ContainerFromItem(m) is not FrameworkElement bolha) return;
        var topo = bolha.TransformToAncestor(Rolagem).Transform(new Point(0, 0)).Y;
        Rolagem.ScrollToVerticalOffset(Rolagem.VerticalOffset + topo - 12);
    }, DispatcherPriority.Loaded);

    /// <summary>
    /// A click in the list opens that conversation. The list shows Atual one-way because the
    /// filter drops a hidden conversation from the selection, and that must not close it.
    /// </summary>
    private void AoEscolherConversa(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is Conversa c) _vm.Atual = c;
    }

    /// <summary>
    /// Enter runs the send button's command; Shift+Enter is left to the box, which breaks the
    /// line.
    /// </summary>
    private void AoTeclar(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        if (_vm.BotaoEnviarCmd.CanExecute(null)) _vm.BotaoEnviarCmd.Execute(null);
    }

    /// <summary>
    /// meltevel://planos and meltevel://memoria open the panels; other links open in the default
    /// browser.
    /// </summary>
    private void AoNavegar(object sender, RequestNavigateEventArgs e)
    {
        e.Handled = true;
        var uri = e.Uri;
        if (uri is null || !uri.IsAbsoluteUri) return;
        if (uri.Scheme.Equals("meltevel", StringComparison.OrdinalIgnoreCase)) { _vm.AbrirLinkInterno(uri.Host); return; }
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            _vm.MostrarAviso("Não consegui abrir o navegador.");
        }
    }
}
