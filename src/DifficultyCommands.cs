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
