/*
 * Gives a WPF window the translucent dark Windows 11 frame: it makes sure the native handle
 * exists, makes the WPF background transparent so the system backdrop shows through, then sets
 * three DWM window attributes. EnsureHandle creates the handle when missing, so Aplicar can run
 * before the window is shown.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace QuaraRo.Services;

// Deixa a área de cliente transparente e pede ao DWM o modo escuro, os cantos
// arredondados e o tipo de fundo do sistema (Mica, acrílico...).
public static class Backdrop
{
    /// <summary>
    /// Each member's number is passed directly as the DWMWA_SYSTEMBACKDROP_TYPE value, so the
    /// declared values must stay as they are.
    /// </summary>
    public enum Tipo
    {
        Nenhum = 1,
        Mica = 2,
        Acrilico = 3,
        MicaAlt = 4
    }

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

    public static void Aplicar(Window janela, Tipo tipo = Tipo.Acrilico)
    {
        var hwnd = new WindowInteropHelper(janela).EnsureHandle();
        if (HwndSource.FromHwnd(hwnd) is { CompositionTarget: { } alvo })
            alvo.BackgroundColor = Colors.Transparent;   // área de cliente transparente sobre o que o DWM pinta

        int escuro = 1;               // modo escuro imersivo
        int arredondado = 2;          // cantos arredondados do Windows 11 (ROUND)
        int atributo = (int)tipo;
        // Each attribute value is a 4-byte int passed by reference, hence the size 4; the returned
        // results are not checked.
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref escuro, 4);
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref arredondado, 4);
        DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref atributo, 4);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int atributo, ref int valor, int tamanho);
}
