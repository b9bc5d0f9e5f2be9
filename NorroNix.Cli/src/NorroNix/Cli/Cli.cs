/*
 * Turns a command-line argument list into a single PdfTools call and prints the returned object as
 * JSON using the McpTools.Json options. Run first strips --password and --overwrite from anywhere
 * in the list, then matches the first remaining word and the total word count against a fixed
 * table of commands. Take, Number, Pages and Values parse the option value, integers, page lists
 * and name=value pairs, throwing PdfTools.ToolException on bad input. Run returns exit code 0 for
 * a result or explicit help, and 2 for no arguments or an unmatched command.
 */
using System.Globalization;
using System.Text.Json;

namespace NorroNix.Cli;

/// <summary>
/// NorroNix driven from a command line. Everything a conversation can ask for (MakoBot,
/// Claude Code or a script) goes through <see cref="Run"/>, printing the tool's JSON
/// answer; <see cref="Usage"/> is the same commands listed for a person to read.
/// </summary>
internal static class Cli
{
    /// <summary>
    /// The argument positions listed here are the ones Run's switch reads, with the output file
    /// always second for commands that write one.
    /// </summary>
    public const string Usage =
        "NorroNix command line. Pages count from 1; \"1,3-5\" means pages 1, 3, 4 and 5.\n"
        + "Changes are always saved to a new file; add --overwrite to replace an existing one.\n\n"
        + "  norronix-cli info <pdf>\n"
        + "  norronix-cli text <pdf> [pages]\n"
        + "  norronix-cli find <pdf> <words>\n"
        + "  norronix-cli fields <pdf>\n"
        + "  norronix-cli comments <pdf>\n"
        + "  norronix-cli word <pdf> <out.docx>\n"
        + "  norronix-cli archive <pdf> <out.pdf>   (a PDF/A-2b archive copy)\n"
        + "  norronix-cli compress <pdf> <out.pdf> [smallest|standard|high]\n"
        + "  norronix-cli protect <pdf> <out.pdf> <new password>\n"
        + "  norronix-cli redact <pdf> <out.pdf> <word>...\n"
        + "  norronix-cli fill <pdf> <out.pdf> <name=value>...\n"
        + "  norronix-cli paragraphs <pdf> <page>\n"
        + "  norronix-cli edit <pdf> <out.pdf> <page> <paragraph> <new text>\n"
        + "  norronix-cli rotate <pdf> <out.pdf> <pages> <degrees>\n"
        + "  norronix-cli delete <pdf> <out.pdf> <pages>\n"
        + "  norronix-cli extract <pdf> <out.pdf> <pages>\n"
        + "  norronix-cli combine <out.pdf> <first.pdf> <second.pdf>...\n"
        + "  norronix-cli mcp            (run as an MCP server for MakoBot and other AI agents)\n\n"
        + "Options: --password <password>   --overwrite";

    /// <summary>Runs one command; returns a process exit code and writes the result
    /// (JSON from the tools, or the usage for anything it doesn't recognise) to
    /// <paramref name="output"/>.</summary>
    public static int Run(string[] args, TextWriter output)
    {
        // Copying into a list lets options be removed without changing the caller's array.
        var rest = args.ToList();
        // Taking the option and its value out first means positional indexes are the same wherever
        // the option was typed.
        var password = Take(rest, "--password");
        // List.Remove drops only the first match, so a second --overwrite would stay behind as a
        // positional word.
        var overwrite = rest.Remove("--overwrite");

        // The count test short-circuits, so rest[0] is read only when the list is non-empty.
        if (rest.Count == 0 || rest[0] is "help" or "--help" or "-h" or "/?" )
        {
            output.WriteLine(Usage);
            return rest.Count == 0 ? 2 : 0;
        }

        var command = rest[0];
        // Each arm checks the command word and the count including it; for example "text a.pdf
        // 1-3" has a count of 3, so the page list is parsed. Exceptions from Number, Pages or
        // Values propagate out of Run.
        object? result = command switch
        {
            "info" when rest.Count == 2 => PdfTools.GetInfo(rest[1], password),
            "text" when rest.Count is 2 or 3 => PdfTools.ReadText(rest[1], rest.Count == 3 ? Pages(rest[2]) : null, password),
            "find" when rest.Count >= 3 => PdfTools.Find(rest[1], string.Join(' ', rest.Skip(2)), false, password),
            "fields" when rest.Count == 2 => PdfTools.ListFields(rest[1], password),
            "comments" when rest.Count == 2 => PdfTools.ListComments(rest[1], password),
            "word" when rest.Count == 3 => PdfTools.ExportWord(rest[1], rest[2], overwrite, password),
            "archive" when rest.Count == 3 => PdfTools.ArchiveCopy(rest[1], rest[2], overwrite, password),
            "compress" when rest.Count is 3 or 4 => PdfTools.Compress(rest[1], rest[2], rest.Count == 4 ? rest[3] : "standard", overwrite, password),
            "protect" when rest.Count == 4 => PdfTools.Protect(rest[1], rest[3], rest[2], overwrite, password),
            "redact" when rest.Count >= 4 => PdfTools.Redact(rest[1], rest.Skip(3).ToList(), rest[2], false, overwrite, password),
            "fill" when rest.Count >= 4 => PdfTools.FillFields(rest[1], Values(rest.Skip(3)), rest[2], overwrite, password),
            "paragraphs" when rest.Count == 3 => PdfTools.ListParagraphs(rest[1], Number(rest[2]), password),
            "edit" when rest.Count >= 6 => PdfTools.EditParagraph(rest[1], Number(rest[3]), Number(rest[4]),
                string.Join(' ', rest.Skip(5)).Replace("\\n", "\n"), rest[2], overwrite, password),
            "rotate" when rest.Count == 5 => PdfTools.RotatePages(rest[1], Pages(rest[3]), Number(rest[4]), rest[2], overwrite, password),
            "delete" when rest.Count == 4 => PdfTools.DeletePages(rest[1], Pages(rest[3]), rest[2], overwrite, password),
            "extract" when rest.Count == 4 => PdfTools.ExtractPages(rest[1], Pages(rest[3]), rest[2], overwrite, password),
            "combine" when rest.Count >= 4 => PdfTools.Combine(rest.Skip(2).ToList(), rest[1], overwrite),
            _ => null,
        };

        // The message goes to standard error, so output receives only JSON or the usage text.
        if (result is null)
        {
            Console.Error.WriteLine("Not a command NorroNix knows, or the wrong number of things after it.\n\n" + Usage);
            return 2;
        }

        output.WriteLine(JsonSerializer.Serialize(result, McpTools.Json));
        return 0;
    }

    /// <summary>Removes <paramref name="option"/> and its value from the list,
    /// returning the value (or <see langword="null"/> if it wasn't there).</summary>
    private static string? Take(List<string> list, string option)
    {
        var i = list.IndexOf(option);
        // If the option is the last word, it has no value; it stays in the list and null is
        // returned.
        if (i < 0 || i + 1 >= list.Count)
        {
            return null;
        }
        var value = list[i + 1];
        list.RemoveRange(i, 2);
        return value;
    }

    /// <summary>
    /// With invariant culture and NumberStyles.Integer, surrounding spaces and a sign are accepted,
    /// so "-3" parses as -3.
    /// </summary>
    private static int Number(string text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : throw new PdfTools.ToolException($"\"{text}\" isn't a whole number.");

    /// <summary>
    /// Expands "1,3-5" into 1, 3, 4, 5. A range that runs backwards is a mistake
    /// worth naming; one big enough to be a page-by-page explosion is refused.
    /// </summary>
    internal static List<int> Pages(string text)
    {
        // Order and duplicates are kept, so "2,1,2" yields 2, 1, 2, and an empty string yields an
        // empty list.
        var pages = new List<int>();
        foreach (var piece in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splitting into at most two parts means "3-5-7" hands "5-7" to Number, which throws.
            // A leading minus gives an empty start, which also throws.
            var ends = piece.Split('-', 2);
            var start = Number(ends[0]);
            var end = ends.Length == 2 ? Number(ends[1]) : start;
            if (end < start || end - start > NorroNix.Engine.PdfDocument.MaxPages)
            {
                throw new PdfTools.ToolException($"\"{piece}\" isn't a page range NorroNix understands.");
            }
            // A long counter keeps i++ from overflowing when end is int.MaxValue.
            for (long i = start; i <= end; i++)
            {
                pages.Add((int)i);
            }
        }
        return pages;
    }

    private static Dictionary<string, string> Values(IEnumerable<string> pairs)
    {
        var values = new Dictionary<string, string>();
        foreach (var pair in pairs)
        {
            var equals = pair.IndexOf('=');
            // Zero rejects an empty name and -1 rejects a missing '='. Splitting at the first '='
            // lets values contain '=', and "name=" gives an empty value.
            if (equals <= 0)
            {
                throw new PdfTools.ToolException($"\"{pair}\" should be name=value.");
            }
            // A repeated name overwrites the earlier value.
            values[pair[..equals]] = pair[(equals + 1)..];
        }
        return values;
    }
}
