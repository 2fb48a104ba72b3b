/*
 * Reproduces JavaScript's number-to-string, toFixed and rounding results with invariant-culture
 * formatting and exact BigInteger arithmetic, so the output never depends on the machine's locale.
 */
using System.Globalization;
using System.Numerics;

namespace QuaraRo.Rower;

/// <summary>
/// Conversões numéricas no jeito que o JavaScript faz.
/// </summary>
internal static class Js
{
    /// <summary>
    /// Mesma conversão de número para texto que o JS faz.
    /// </summary>
    public static string Numero(double v)
    {
        if (double.IsNaN(v)) return "NaN";
        if (double.IsInfinity(v)) return v > 0 ? "Infinity" : "-Infinity";

        // Whole values below 1e21 print every digit exactly, so 1e20 gives 100000000000000000000,
        // and negative zero also lands here and prints 0.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e21)
            return new BigInteger(v).ToString(CultureInfo.InvariantCulture);

        // R gives the shortest round-trip digits, which may carry an exponent such as 1.23E-05
        // that is rebuilt below.
        string r = v.ToString("R", CultureInfo.InvariantCulture);
        int e = r.IndexOf('E');
        if (e < 0) return r;
        int exp = int.Parse(r[(e + 1)..], CultureInfo.InvariantCulture);
        string mantissa = r[..e];
        bool neg = mantissa.StartsWith('-');
        if (neg) mantissa = mantissa[1..];
        string dig = mantissa.Replace(".", "");
        int ponto = mantissa.IndexOf('.');
        // k is where the decimal point falls among the digits: for 1.23E-05, dig is 123 and k is 1
        // - 5 = -4, so the k <= 0 branch gives 0.0000123.
        int k = (ponto < 0 ? mantissa.Length : ponto) + exp;
        string core;
        if (k > 21 || k <= -6)
        {
            int exp10 = k - 1;
            string parte = dig.Length > 1 ? dig[0] + "." + dig[1..] : dig;
            core = parte + "e" + (exp10 >= 0 ? "+" : "-") + Math.Abs(exp10);
        }
        else if (k <= 0) core = "0." + new string('0', -k) + dig;
        else if (k >= dig.Length) core = dig + new string('0', k - dig.Length);
        else core = dig[..k] + "." + dig[k..];
        return (neg ? "-" : "") + core;
    }

    /// <summary>toFixed do JS.</summary>
    public static string Fixo(double v, int casas)
    {
        if (double.IsNaN(v)) return "NaN";
        if (double.IsInfinity(v)) return v > 0 ? "Infinity" : "-Infinity";
        long bits = BitConverter.DoubleToInt64Bits(v);
        int exp = (int)((bits >> 52) & 0x7FF);
        long mant = bits & 0xFFFFFFFFFFFFFL;
        if (exp == 0) exp = 1;
        else mant |= 1L << 52;
        // Subtracting 1075 makes the value exactly mant times 2^exp, which the next lines hold as
        // the fraction n/d.
        exp -= 1075;
        BigInteger n = mant, d = BigInteger.One;
        if (exp > 0) n <<= exp;
        else d <<= -exp;
        n *= BigInteger.Pow(10, casas);
        // Floor of n/d + 1/2 rounds half up in magnitude: 1.005 is stored slightly below itself,
        // so with 2 places q is 100 and the result is 1.00; PadLeft then turns q = 5 into 0.05.
        BigInteger q = (2 * n + d) / (2 * d);
        string s = q.ToString(CultureInfo.InvariantCulture).PadLeft(casas + 1, '0');
        string resto = casas == 0 ? s : s[..^casas] + "." + s[^casas..];
        // As in JS, any negative input keeps its sign, even when it rounds to zero; -0 does not.
        return (v < 0 ? "-" : "") + resto;
    }

    /// <summary>
    /// Arredondamento de .5 para cima, como o JS (Math.floor(x + 0.5)).
    /// </summary>
    public static double Arredondar(double v) => Math.Floor(v + 0.5);
}
