/*
 * Prints messages to the console, colouring success, warning and error lines by setting the
 * foreground colour around one WriteLine and resetting it; plain lines keep whatever colour the
 * console has.
 */
using Microsoft.Extensions.Logging;

namespace ezsshShared.Services;

/// <summary>
/// Writes to the console in the colours InputManager uses; errors are also sent to the logger.
/// </summary>
public class ConsoleService : IOutputService
{
    private readonly ILogger _logger;

    public ConsoleService(ILogger logger)
    {
        _logger = logger;
    }

    public void WriteLine(string message)
    {
        Console.WriteLine(message);
    }

    public void WriteSuccess(string message)
    {
        WriteInColor(message, ConsoleColor.Green);
    }

    public void WriteWarning(string message)
    {
        WriteInColor(message, ConsoleColor.Yellow);
    }

    public void WriteError(string message)
    {
        WriteInColor(message, ConsoleColor.Red);
        _logger.LogError(message);
    }

    private static void WriteInColor(string message, ConsoleColor color)
    {
        // Colour is console-wide state, so resetting right after the line keeps later output out
        // of this colour.
        Console.ForegroundColor = color;
        Console.WriteLine(message);
        Console.ResetColor();
    }
}
