/*
 * Immutable three-string record; two instances are equal when all fields match.
 */
namespace QuaraRo.Rower;

public sealed record FuncaoMemoria(string Tipo, string Param, string Texto);
