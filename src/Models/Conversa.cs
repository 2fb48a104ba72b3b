/*
 * A conversation with a fixed Guid identity, a title that raises change notifications, its
 * creation time, RecusouEm defaulting to -1, and its observable messages.
 */
using System;
using System.Collections.ObjectModel;
using QuaraRo.ViewModels;

namespace QuaraRo.Models;

public class Conversa : ObservableObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    private string _titulo = "Nova conversa";
    public string Titulo { get => _titulo; set => Definir(ref _titulo, value); }
    public DateTime Criada { get; set; } = DateTime.Now;
    public int RecusouEm { get; set; } = -1;
    public ObservableCollection<Mensagem> Mensagens { get; set; } = new();
}
