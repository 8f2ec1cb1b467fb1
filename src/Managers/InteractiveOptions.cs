/*
 * Declares the CommandLineParser verb "interactive", also reachable as "i", "explore" and "e",
 * with one optional user-name option that defaults to empty.
 */
using CommandLine;

namespace ezssh.Managers;

[Verb("interactive", aliases: new []{ "i", "explore", "e" } ,HelpText = "This command helps you explore and request access to your assets.")]
public class InteractiveOptions
{
    /// <summary>
    /// User Name.
    /// </summary>
    [Option('u', "userName", Required = false, HelpText = "User Name (only required if multiple accounts registered)", Default = "")]
    public string UserName { get; set; } = "";
}
