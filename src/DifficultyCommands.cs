namespace ScheduleIDifficultyOverhaul;

internal sealed record DifficultyCommand(
    CommandKind Kind,
    string Argument = "",
    string Target = "player",
    bool Immediate = false,
    int Count = 8);

internal static class DifficultyCommands
{
    private static DifficultyCommand Error(string message) =>
        new(CommandKind.Error, message);

    /// <summary>
    /// False only when the line is not a "do" command, so the game runs it. Otherwise the command,
    /// or an Error whose Argument names the right form. Examples: "do" gives Help; "do police 12"
    /// gives Police with Count 12; "do raid \"Motel Room\" now" gives Raid "Motel Room" with
    /// Immediate; "do gang mexican dealer:Ann Lee" gives Gang "mexican" with Target "dealer:Ann Lee";
    /// "do police 41" gives an Error.
    /// </summary>
    internal static bool TryParse(string text, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out DifficultyCommand command)
    {
        command = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        if (!Tokenize(text, out var tokens))
        {
            // The raw first word decides, since the tokens are unusable.
            if (!text.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0].Equals("do", StringComparison.OrdinalIgnoreCase))
                return false;
            command = Error("Unclosed quote. Use: do raid \"Motel Room\" now");
            return true;
        }
        if (tokens.Count == 0 || !tokens[0].Equals("do", StringComparison.OrdinalIgnoreCase))
            return false;
        var name = tokens.Count > 1 ? tokens[1].ToLowerInvariant() : "help";
        var words = tokens.Skip(2).ToList();
        // A trailing "now" is only meaningful to raid; elsewhere it is an ordinary word.
        var immediate = words.Count > 0 && words[^1].Equals("now", StringComparison.OrdinalIgnoreCase);
        command = name switch
        {
            "help" or "status" or "cancel" when words.Count > 0 => Error($"do {name} takes no arguments."),
            "help" => new(CommandKind.Help),
            "status" => new(CommandKind.Status),
            "cancel" => new(CommandKind.Cancel),
            "police" when words.Count == 0 => new(CommandKind.Police),
            "police" => words.Count == 1 && int.TryParse(words[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var count) && count is >= 1 and <= 40
                ? new(CommandKind.Police, Count: count)
                : Error("Use: do police [count from 1 to 40]"),
            "raid" => new(CommandKind.Raid, string.Join(" ", immediate ? words.SkipLast(1) : words), Immediate: immediate),
            "gang" => new(CommandKind.Gang, words.Count > 0 ? words[0] : "random",
                words.Count > 1 ? string.Join(" ", words.Skip(1)) : "player"),
            _ => Error($"Unknown difficulty command '{tokens[1]}'. Use: do help"),
        };
        return true;
    }

    /// <summary>
    /// Splits on whitespace and drops the quote characters. A double quote opens quoted text
    /// anywhere, but a single quote does so only at the start of a token. Returns false if a quote
    /// is never closed.
    /// </summary>
    private static bool Tokenize(string input, out List<string> tokens)
    {
        tokens = [];
        var current = new System.Text.StringBuilder();
        char quote = '\0';
        foreach (var c in input)
        {
            if (quote != '\0')
            {
                if (c == quote)
                    quote = '\0';
                else
                    current.Append(c);
            }
            else if (c == '"' || c == '\'' && current.Length == 0)
            {
                quote = c;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(c);
            }
        }
        if (quote != '\0')
            return false;
        if (current.Length > 0)
            tokens.Add(current.ToString());
        return true;
    }
}
