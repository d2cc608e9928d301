// Stand-in: writes placeholder topic text files for the game folder stand-in tool.
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using System.Text;

/// <summary>
/// The topic file layout TextBlockPainter reads: an index of 8 lines of 64 '0' and an empty line,
/// which the program fills in as it finds topics (so the file stays writable), then each topic's
/// heading line, a short placeholder body (with a question's answer lines) and the next '*' line,
/// up to "*END".
/// </summary>
internal static class TopicFiles
{
    public static void Write(string folder, string name, IEnumerable<string> topics)
    {
        var content = new StringBuilder();
        for (var line = 0; line < 8; line++)
            content.Append('0', 64).Append("\r\n");
        content.Append("\r\n");
        foreach (var topic in topics.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            content.Append(topic).Append("\r\n");
            // '^' starts a new page or line where the text is shown.
            content.Append($"Stand-in text for {topic[1..]}.^\r\n");
            // A question's answers follow, each on its own line after a space (DialogPainter's
            // option lines); the '^' before each turns the joining space into the line break.
            content.Append(StandInTexts.Answers.TryGetValue(topic, out var answers)
                ? string.Join("^\r\n", answers.Select(answer => " " + answer)) + "\r\n"
                : "There is no more to read here.\r\n");
        }
        content.Append("*END\r\n\r\n\x1A");
        File.WriteAllText(Path.Combine(folder, name.ToUpperInvariant()), content.ToString(), Encoding.ASCII);
    }

    /// <summary>
    /// A text read line by line (CREDITS.TXT, STORY.TXT).
    /// </summary>
    public static void WriteLines(string folder, string name, IEnumerable<string> lines) =>
        File.WriteAllText(Path.Combine(folder, name.ToUpperInvariant()),
            string.Concat(lines.Select(line => line + "\r\n")), Encoding.ASCII);
}
