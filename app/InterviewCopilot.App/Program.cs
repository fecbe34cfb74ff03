/*
 * Wires the console shell to the host: attach, start, read commands, then stop.
 */
using InterviewCopilot.App;

using var host = AppHost.Build(args);
var shell = new ConsoleShell(host, Console.Out);
shell.Attach();
await host.StartAsync();
await shell.RunAsync(Console.In, CancellationToken.None);
await host.StopAsync();
