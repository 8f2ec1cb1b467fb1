using System;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ezssh;

using System.Threading.Tasks;
using ezssh.Managers;
using ezssh.Services;
using ezsshShared.Services;

/// <summary>
/// Contains code that starts the app.
/// </summary>
class Program
{
    /// <summary>
    /// Start of the application, reaches here after the help command has been run by the InputManager which calls an exit
    /// if not used.
    /// </summary>
    /// <param name="args">Arguments</param>
    static async Task Main(string[] args)
    {
        // Find user input options
        var inputManager = new InputManager();

        // Check if any errors in the processing
        var errorResult = inputManager.ParseInput(args);
        // A nonzero parse result ends the run before any logger or telemetry is created, and
        // Environment.ExitCode is not set on this path.
        if (errorResult != 0) return;

        // Due to public nature of clientId and appInsightsKey they are "hard-coded" here for the tool itself.
        var logger = CreateLogger("InstrumentationKey=<instrumentation-key>;IngestionEndpoint=https://eastus-2.in.applicationinsights.azure.com/;LiveEndpoint=https://eastus.livediagnostics.monitor.azure.com/;ApplicationId=<application-id>");
        var consoleService = new ConsoleService(logger);
        // The parsed user name is passed through so later steps can pick that cached account
        // rather than prompting.
        var magicManager = new MagicManager(inputManager._userName, logger, consoleService);

        // This runs before every command, including logout.
        await magicManager.CheckForUpdates();

        // ReSharper disable once SwitchStatementMissingSomeCases
        switch (inputManager._command)
        {
            case "login":
                // Of the branches in this method, only login sets Environment.ExitCode.
                Environment.ExitCode = await magicManager.LoginAsync(inputManager._loginOptions);
                break;
            case "logout":
                // Logout goes straight to the token cache, without the manager, logger or console
                // service.
                await AuthenticationService.Logout(inputManager._userName);
                break;
            case "interactive":
                Console.ForegroundColor = ConsoleColor.Magenta;
                Console.WriteLine("Welcome to EZSSH Interactive Mode");
                Console.ResetColor();
                await magicManager.StartInteractiveCommands();
                break;
            case "ssh":
                // A validation failure returns without running the command or setting an exit
                // code.
                if (!inputManager.ValidateSSHInput(inputManager._sshInfo)) return;
                await magicManager.SSHUserAsync(inputManager._sshInfo, true);
                break;
            case "cert":
                if (!inputManager.ValidateSSHInput(inputManager._sshInfo)) return;
                await magicManager.CreateSSHCertAsync(inputManager._sshInfo);
                break;
            case "batchssh":
                if (!inputManager.ValidateBatchInputs()) return;
                await magicManager.BatchSSHUserAsync(inputManager._endpointFile, inputManager._sendCommand, true);
                break;
            case "git":
                if (!inputManager.ValidateGitCommand()) return;
                await magicManager.ConnecttoGit(inputManager._sendCommand);
                break;
        }
    }

    /// <summary>
    /// Creates a connection to an app insight resource.
    /// </summary>
    /// <param name="appInsightsKey">Key to the app insight to send telemetry</param>
    private static ILogger CreateLogger(string appInsightsKey)
    {
        var services = new ServiceCollection();
        services.AddLogging(builder =>
        {
            // An empty or whitespace key leaves logging without an Application Insights provider,
            // so nothing is sent.
            if (string.IsNullOrWhiteSpace(appInsightsKey)) return;

            builder.AddApplicationInsights(
                config => { config.ConnectionString = appInsightsKey; },
                _ => { }
            );
        });

        var provider = services.BuildServiceProvider();
        return provider.GetRequiredService<ILogger<Program>>();
    }
}
