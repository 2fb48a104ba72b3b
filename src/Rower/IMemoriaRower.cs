/*
 * What the Rower engine needs from the user's memory: the nickname that fills ${nomeIA}, the
 * remembered lines that readings and style preferences use, and a way to write a new line when an
 * item carries a mem node. MemoriaMeltevel is the program's implementation.
 */
using System.Collections.Generic;

namespace QuaraRo.Rower;

public interface IMemoriaRower
{
    /// <summary>The nickname the user chose; empty when there is none.</summary>
    string Apelido { get; }

    /// <summary>A snapshot of the remembered lines, in the order they were kept.</summary>
    IReadOnlyList<FuncaoMemoria> Funcoes();

    /// <summary>
    /// Keeps texto under tipo. substitui lists, separated by '|', the beginnings of older lines of
    /// the same subject that the new one replaces.
    /// </summary>
    void Lembrar(string tipo, string texto, string substitui);
}
