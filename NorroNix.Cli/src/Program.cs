/*
 * Entry point: a first argument of "mcp" hosts the MCP tools over standard input and output until
 * the host stops. Otherwise it runs the command line, printing any ToolException message to
 * standard error and returning 1.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using NorroNix.Cli;

if (args.Length > 0 && args[0] == "mcp")
{
    var builder = Host.CreateApplicationBuilder(args[1..]);
    builder.Logging.ClearProviders();
    // Every log level goes to standard error, because standard output carries the MCP stdio
    // messages.
    builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
    builder.Logging.SetMinimumLevel(LogLevel.Warning);

    builder.Services
        .AddMcpServer(options => options.ServerInfo = new ModelContextProtocol.Protocol.Implementation
        {
            Name = "NorroNix",
            Version = typeof(NorroNix.Engine.PdfDocument).Assembly.GetName().Version?.ToString(3) ?? "0",
        })
        .WithStdioServerTransport()
        .WithTools([typeof(McpTools)]);

    await builder.Build().RunAsync();
    return 0;
}

try
{
    return Cli.Run(args, Console.Out);
}
catch (PdfTools.ToolException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
