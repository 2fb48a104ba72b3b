/*
 * Removes emoji groups from a string but keeps the first `deixar` groups intact, reporting how
 * many were kept through `mantidos`. The text is walked as runes, so a code point above U+FFFF is
 * tested as a single value. A run of consecutive emoji and modifier code points forms one group
 * and counts once.
 */
using System.Text;

namespace QuaraRo.Rower;

// --- Port fiel de js/rower-extras.js -----------------------------------
/// <summary>Filtro de emojis: remove emojis e mantém os "deixar" primeiros.</summary>
internal static class Emojis
{
    /// <summary>
    /// Fixed code-point ranges counted as emoji; the last range lies above U+FFFF, which is why the
    /// text is read as runes and not chars.
    /// </summary>
    private static bool EhEmoji(int c) =>
        c == 0x203C || c == 0x2049 || c == 0x2139 ||
        (c >= 0x231A && c <= 0x231B) ||
        (c >= 0x23E9 && c <= 0x23F3) ||
        (c >= 0x23F8 && c <= 0x23FA) ||
        c == 0x25B6 || c == 0x25C0 ||
        (c >= 0x25FB && c <= 0x25FE) ||
        (c >= 0x2600 && c <= 0x27BF) ||
        (c >= 0x2934 && c <= 0x2935) ||
        (c >= 0x2B05 && c <= 0x2B07) ||
        (c >= 0x2B1B && c <= 0x2B1C) ||
        c == 0x2B50 || c == 0x2B55 ||
        c == 0x3030 || c == 0x303D || c == 0x3297 || c == 0x3299 ||
        (c >= 0x1F000 && c <= 0x1FAFF);

    /// <summary>
    /// Code points that join or modify an emoji; through EhDoGrupo they can also start or extend a
    /// group.
    /// </summary>
    private static bool EhModificador(int c) =>
        c == 0xFE0F || c == 0x200D || c == 0x20E3 ||
        (c >= 0xE0020 && c <= 0xE007F);

    private static bool EhDoGrupo(int c) => EhEmoji(c) || EhModificador(c);

    public static string Remover(string texto, int deixar, out int mantidos)
    {
        var sb = new StringBuilder(texto.Length);
        var runas = texto.EnumerateRunes().ToList();
        mantidos = 0;
        int i = 0;
        while (i < runas.Count)
        {
            int inicio = i;
            int j = i;
            // emoji com espaço antes
            if (runas[j].Value == ' ' && j + 1 < runas.Count && EhDoGrupo(runas[j + 1].Value))
                j++;
            // A group starts here, or one rune later when a single space comes before it, and that
            // space is kept or dropped with the group. Example: "oi 😀😀 x" with deixar 0 drops "
            // 😀😀" and gives "oi x".
            if (EhDoGrupo(runas[j].Value))
            {
                while (j < runas.Count && EhDoGrupo(runas[j].Value)) j++;
                if (mantidos < deixar)
                {
                    for (int k = inicio; k < j; k++) sb.Append(runas[k].ToString());
                    mantidos++;
                }
                i = j;
            }
            else
            {
                sb.Append(runas[i].ToString());
                i++;
            }
        }
        return sb.ToString();
    }
}
