/*
 * Supplies a fixed lookup from formal Portuguese words and a few phrases to plainer equivalents,
 * built once by the static initializer. Each inflected form is its own key, so plural, gender and
 * tense are matched only by listing them separately: possui gives tem while possuem gives têm.
 * Several keys share one replacement, for example utilizar and empregar both give usar, so the
 * table cannot be reversed. Some replacements are longer than their keys, such as aproximadamente
 * becoming mais ou menos.
 */
namespace QuaraRo.Rower;

/// <summary>
/// Palavras difíceis e as trocas mais simples para cada uma.
/// </summary>
internal static class PalavrasSimples
{
    /// <summary>
    /// Uses the default string comparer, so lookups are ordinal and case-sensitive: possui finds
    /// tem, but Possui finds nothing, and an accented key matches only the same code points, so a
    /// decomposed é misses. The keys no entanto and além disso contain a space and cannot be
    /// reached by looking up one space-delimited word at a time. Entries go in through the indexer,
    /// so a repeated key would keep the last value instead of throwing. A form that is not listed,
    /// such as auxiliar, throws KeyNotFoundException from the indexer, so a caller that needs a
    /// fallback must use TryGetValue.
    /// </summary>
    public static readonly Dictionary<string, string> Mapa = new()
    {
        ["denominado"] = "chamado", ["denominada"] = "chamada", ["denominados"] = "chamados", ["denominadas"] = "chamadas",
        ["denomina"] = "chama", ["denominam"] = "chamam", ["denominar"] = "chamar", ["denominou"] = "chamou",
        ["interrompeu"] = "parou", ["interrompe"] = "para", ["interromper"] = "parar", ["interrompido"] = "parado",
        ["interrompida"] = "parada", ["interrupção"] = "parada", ["interrompem"] = "param",
        ["utilizar"] = "usar", ["utiliza"] = "usa", ["utilizam"] = "usam", ["utilizado"] = "usado",
        ["utilizada"] = "usada", ["utilizados"] = "usados", ["utilizadas"] = "usadas", ["utilizando"] = "usando",
        ["utilizou"] = "usou", ["utilização"] = "uso", ["utilizamos"] = "usamos",
        ["empregar"] = "usar", ["emprega"] = "usa", ["empregam"] = "usam", ["empregado"] = "usado",
        ["possui"] = "tem", ["possuem"] = "têm", ["possuir"] = "ter", ["possuía"] = "tinha", ["possuindo"] = "tendo",
        ["contém"] = "tem", ["contêm"] = "têm", ["contendo"] = "tendo",
        ["dispõe"] = "tem", ["dispõem"] = "têm",
        ["adquirir"] = "conseguir", ["adquiriu"] = "conseguiu", ["adquirido"] = "conseguido",
        ["obter"] = "conseguir", ["obtém"] = "consegue", ["obtêm"] = "conseguem", ["obteve"] = "conseguiu",
        ["obtido"] = "conseguido", ["obtendo"] = "conseguindo",
        ["permite"] = "deixa", ["permitem"] = "deixam", ["permitir"] = "deixar", ["permitiu"] = "deixou", ["permitindo"] = "deixando",
        ["efetuar"] = "fazer", ["efetua"] = "faz", ["efetuam"] = "fazem", ["efetuado"] = "feito", ["efetuou"] = "fez",
        ["realizar"] = "fazer", ["realiza"] = "faz", ["realizam"] = "fazem", ["realizado"] = "feito",
        ["realizada"] = "feita", ["realizou"] = "fez",
        ["elaborar"] = "fazer", ["elabora"] = "faz", ["elaborado"] = "feito", ["elaborada"] = "feita",
        ["iniciar"] = "começar", ["inicia"] = "começa", ["iniciam"] = "começam", ["iniciou"] = "começou",
        ["iniciado"] = "começado", ["iniciando"] = "começando",
        ["finalizar"] = "terminar", ["finaliza"] = "termina", ["finalizou"] = "terminou", ["finalizado"] = "terminado",
        ["concluir"] = "terminar", ["conclui"] = "termina", ["concluiu"] = "terminou",
        ["concluído"] = "terminado", ["concluída"] = "terminada",
        ["ocorre"] = "acontece", ["ocorrem"] = "acontecem", ["ocorreu"] = "aconteceu",
        ["ocorrer"] = "acontecer", ["ocorrido"] = "acontecido",
        ["auxilia"] = "ajuda", ["auxiliam"] = "ajudam",
        ["auxílio"] = "ajuda",
        ["demonstrar"] = "mostrar", ["demonstra"] = "mostra", ["demonstram"] = "mostram",
        ["demonstrou"] = "mostrou",
        ["visualizar"] = "ver", ["visualiza"] = "vê", ["visualizam"] = "veem",
        ["solicitar"] = "pedir", ["solicita"] = "pede", ["solicitam"] = "pedem",
        ["solicitou"] = "pediu", ["solicitado"] = "pedido",
        ["residir"] = "morar", ["reside"] = "mora", ["residem"] = "moram",
        ["indivíduo"] = "pessoa", ["indivíduos"] = "pessoas",
        ["inúmeros"] = "muitos", ["inúmeras"] = "muitas",
        ["diversos"] = "vários", ["diversas"] = "várias",
        ["aproximadamente"] = "mais ou menos",
        ["substancial"] = "grande", ["vasto"] = "grande", ["vasta"] = "grande",
        ["exclusivamente"] = "só", ["unicamente"] = "só",
        ["contudo"] = "mas", ["entretanto"] = "mas", ["todavia"] = "mas", ["porém"] = "mas", ["no entanto"] = "mas",
        ["portanto"] = "então", ["consequentemente"] = "por isso",
        ["além disso"] = "também", ["sobretudo"] = "principalmente", ["inclusive"] = "até",
        ["atualmente"] = "hoje em dia",
        ["posteriormente"] = "depois", ["anteriormente"] = "antes", ["previamente"] = "antes",
        ["simultaneamente"] = "ao mesmo tempo",
        ["frequentemente"] = "muitas vezes", ["raramente"] = "poucas vezes", ["imediatamente"] = "na hora",
        ["adequado"] = "certo", ["adequada"] = "certa", ["adequados"] = "certos", ["adequadas"] = "certas",
        ["primordial"] = "mais importante",
        ["genuíno"] = "verdadeiro", ["genuína"] = "verdadeira",
    };
}
