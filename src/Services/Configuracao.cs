/*
 * Loads and saves the per-profile config.json holding the token counter, plan usage, chosen model,
 * lockout deadline, warning window start and sidebar state. The constructor reads the file once
 * into Dados and falls back to defaults when the file is missing, cannot be read or deserializes
 * to null. Callers change Dados and then call Salvar to write all of it back. Gravar is internal
 * and static so the memory store can write its own file the same way.
 */
using System.IO;
using System.Text.Json;

namespace QuaraRo.Services;

/// <summary>
/// Só o que é validável: contador de tokens (com reset mensal por prefixo do plano/uso)
/// e o assinante gravados em config.json.
///
/// Tema e tamanho da janela NÃO são persistidos — nascem e morrem com o processo
/// (pedido do dono: "não precisa guardar na config as mudanças de cores e tamanho de
/// tela"). Se algum valor antigo ainda existir no arquivo, simplesmente não é usado.
/// </summary>
public sealed class DadosConfig
{
    public int TokensGastos { get; set; }
    public string UsoPlano { get; set; } = "";
    public string Plano { get; set; } = "Meltevel Home";
    // ID do modelo a usar. Salvo para a escolha sobreviver a um reinício.
    public string ModeloId { get; set; } = "standard23";
    public long BloqueadoEmMs { get; set; }        // até quando (epoch ms) — persistido: penalidade não se anula fechando o app
    public long JanelaInicioMs { get; set; }       // início da janela dos avisos (epoch ms)
    public bool BarraExpandida { get; set; }       // a barra lateral fica aberta entre execuções
}

public sealed class Configuracao
{
    private readonly string _arquivo;
    public DadosConfig Dados { get; private set; } = new();

    /// Pasta por perfil: sem isso instâncias diferentes liam o MESMO config.json
    /// e gravavam uma por cima da outra.
    public Configuracao(string? pasta = null)
    {
        // With no folder given, the shared ArmazenamentoConversas.Pasta is used, and config.json
        // always sits directly inside the chosen folder.
        _arquivo = Path.Combine(pasta ?? ArmazenamentoConversas.Pasta, "config.json");
        // Any read or parse error leaves a fresh DadosConfig, so a corrupt file loses the saved
        // values but does not stop startup.
        try
        {
            if (File.Exists(_arquivo))
                Dados = JsonSerializer.Deserialize<DadosConfig>(File.ReadAllText(_arquivo)) ?? new DadosConfig();
        }
        catch { Dados = new DadosConfig(); }
    }

    public void Salvar() => Gravar(_arquivo, JsonSerializer.Serialize(Dados, Opcoes));

    /// Escreve em temporário + rename (NUNCA pode virar arquivo pela metade), cria a
    /// pasta na hora (memoria.json grava na mesma pasta do config), e engole falha:
    /// gravar é melhoria, não motivo para o app cair.
    internal static void Gravar(string arquivo, string conteudo)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo)!);
            var tmp = arquivo + ".tmp";
            File.WriteAllText(tmp, conteudo);
            // The overwrite flag lets the rename replace an existing config. If the write to .tmp
            // throws, the target file is left as it was.
            File.Move(tmp, arquivo, true);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions Opcoes = new() { WriteIndented = true };
}
