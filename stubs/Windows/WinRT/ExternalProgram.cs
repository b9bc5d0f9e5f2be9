// Part of a stand-in for the Windows Runtime (the WinRT namespace is where the real projection keeps its runtime
// support). Here the "runtime" under the stand-in's APIs is two programs: Tesseract for text recognition and SANE's
// scanimage for scanners. This class starts them and collects what they print.
using System.Diagnostics;
using System.Text;

namespace WinRT;

/// <summary>What a finished program printed, and how it ended.</summary>
internal sealed record ProgramOutput(int ExitCode, string Output, string Errors)
{
    /// <summary>The last line of the error output, without the program's "name: " prefix, for messages.</summary>
    public string LastError(string program)
    {
        string line = Errors.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? "";
        return line.StartsWith(program + ": ", StringComparison.Ordinal) ? line[(program.Length + 2)..] : line;
    }
}

/// <summary>Starts external programs (found on PATH) with arguments passed as a list, never through a shell.</summary>
internal static class ExternalProgram
{
    /// <summary>A start description with redirected output, UTF-8 text, and the C locale where asked (for output
    /// that is parsed rather than shown).</summary>
    public static ProcessStartInfo Describe(string program, IEnumerable<string> arguments, bool cLocale = false)
    {
        var start = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        if (cLocale)
        {
            start.Environment["LC_ALL"] = "C";
            start.Environment.Remove("LANGUAGE");
        }
        return start;
    }

    /// <summary>Runs a program to its end. Throws <see cref="System.ComponentModel.Win32Exception"/> when it
    /// can't be started (not installed); cancelling kills it and throws <see cref="OperationCanceledException"/>.</summary>
    public static async Task<ProgramOutput> RunAsync(ProcessStartInfo start, CancellationToken cancel = default)
    {
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException(start.FileName + " didn't start.");
        process.StandardInput.Close();
        Task<string> output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        Task<string> errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using (cancel.Register(() => Kill(process)))
        {
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            string text = await output.ConfigureAwait(false), errorText = await errors.ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            return new ProgramOutput(process.ExitCode, text, errorText);
        }
    }

    /// <summary>Ends a program and its children, if it is still running.</summary>
    public static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { } // already ended
        catch (System.ComponentModel.Win32Exception) { }
    }
}
