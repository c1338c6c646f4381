/*
 * Holds one version's notes; HasNotes is false when Notes is empty or whitespace.
 */
namespace Ralvovia.Launcher;

/// <summary>Заметки к одной версии.</summary>
public class ReleaseNote
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool IsLatest { get; set; }
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
}
