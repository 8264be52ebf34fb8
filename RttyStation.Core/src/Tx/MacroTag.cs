using System;
using RttyStation.Core.Localization;

namespace RttyStation.Core.Tx;

/// <summary>
/// Descrizione di un token dei macro, per l'elenco raggruppato del selettore contestuale.
/// </summary>
public sealed record MacroTag(string Name, MacroTagGroup Group, params string[] Descriptions)
{
    /// <summary>
    /// Uses the same angle-bracket form that the macro expander matches.
    /// </summary>
    public string Token => $"<{Name}>";

    public string Description
    {
        get
        {
            // Falls back to the second description when the language is unlisted or has no entry.
            int i = Array.IndexOf(Strings.Languages, Strings.Current);
            return Descriptions[i >= 0 && i < Descriptions.Length ? i : 1];
        }
    }
}
