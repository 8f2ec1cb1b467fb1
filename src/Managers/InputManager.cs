/*
 * Turns the program's command-line arguments into one chosen action plus its settings. Each verb
 * class declares the options of one command through CommandLineParser attributes. ParseInput hands
 * the arguments to the parser, and MapResult routes the matched options object to a Process
 * method. That method records an action keyword in _command and copies the needed values into
 * InputManager's properties. A caller then reads those properties and runs the Validate methods,
 * which print red messages and return false on bad input, while parse failures print error lines
 * plus generated help and yield 1 instead of 0.
 */
using CommandLine;
using CommandLine.Text;
using ezsshShared.Models;

namespace ezssh.Managers
{
    /// <summary>
    /// Nothing in InputManager checks that the service-principal values described in the help text
    /// are supplied together; ProcessLogin stores the whole object as given.
    /// </summary>
    [Verb("login", HelpText = "Authenticates you to EZSSH. Defaults to interactive browser login.")]
    public class LoginOptions
    {
        [Option("identity", Required = false, Default = false, HelpText = "Authenticate using Managed Identity (MSI)")]
        public bool Identity { get; set; }

        [Option("service-principal", Required = false, Default = false, HelpText = "Authenticate as a service principal, needs --username, --password or --certificate and --tenant to be passed as well")]
        public bool ServicePrincipal { get; set; }

        [Option("username", Required = false, Default = "", HelpText = "Application (client) ID for service principal authentication")]
        public string Username { get; set; } = "";

        [Option("password", Required = false, Default = "", HelpText = "Client secret for service principal authentication only password or certificate path are needed for Service Principal authentication")]
        public string Password { get; set; } = "";

        [Option("certificate", Required = false, Default = "", HelpText = "Path to PEM certificate file for service principal authentication only password or certificate path are needed for Service Principal authentication")]
        public string Certificate { get; set; } = "";

        [Option("tenant", Required = false, Default = "", HelpText = "Tenant ID for service principal authentication")]
        public string Tenant { get; set; } = "";
    }


    /// <summary>
    /// Both "certificate" and the alias "cert" select this verb, and ProcessCertificate records it
    /// under the keyword "cert".
    /// </summary>
    [Verb("certificate", aliases: new[] {"cert"}, HelpText = "This command requests certificate, adds it to ssh-agent and returns the path of the new certificate")]
    public class CertificateOptions
    {
        // Required, so leaving out -e makes the parser report MissingRequiredOptionError and no
        // Process method runs.
        [Option('e', "endpoint", Required = true, HelpText = "ssh username and endpoint. Example: user@YOURENDPOINT")]
        public string Endpoint { get; set; } = "";

        [Option('u', "userName", Required = false, Default = "", HelpText = "User Name (only required if multiple accounts registered)")]
        public string UserName { get; set; } = "";

        [Option('t', "policyType", Required = false, HelpText = "Policy Type, accepted values: AADGroup, AzurePolicy")]
        public string PolicyType { get; set; } = "";


        // Whole hours, passed unchanged into SSHInputModel; ValidateSSHInput does not look at this
        // value.
        [Option('l', "certLength", Required = false, Default = 1, HelpText = "How many hours of access do you need, if not passed it will be default to 1 hour")]
        public int CertLength { get; set; } = 1;

        [Option("policyID", Required = false, HelpText = "The Policy ID to get the certificate")]
        public string PolicyID { get; set; } = "";
    }

    /// <summary>
    /// Carries the certificate settings plus connection settings; ProcessSSH passes port, jit and
    /// agent into SSHInputModel alongside them.
    /// </summary>
    [Verb("ssh", HelpText = "This command requests certificate and connects you to your ssh endpoint")]
    public class SSHOptions
    {

        [Option('e', "endpoint", Required = true,HelpText = "ssh username and endpoint. Example: user@YOURENDPOINT")]
        public string Endpoint { get; set; } = "";

        [Option('u', "userName", Required = false, Default = "", HelpText = "User Name (only required if multiple accounts registered)")]
        public string UserName { get; set; } = "";
        
        /// <summary>
        /// ValidateSSHInput accepts only these two names or a blank value.
        /// </summary>
        [Option('t', "policyType", Required = false, HelpText = "Policy Type, accepted values: HybridPolicy, AzurePolicy")]
        public string PolicyType { get; set; } = "";

        [Option('l', "certLength", Required = false, Default = 1, HelpText = "How many hours of access do you need, if not passed it will be default to 1 hour")]
        public int CertLength { get; set; } = 1;

        [Option("policyID", Required = false, HelpText = "The Policy ID to get the certificate")]
        public string PolicyID { get; set; } = "";

        /// <summary>
        /// The default of 22 applies when -p is omitted.
        /// </summary>
        [Option('p', "port", Required = false, Default = 22, HelpText = "Port to SSH into")]
        public int Port { get; set; } = 22;

        [Option('j', "jit", Required = false, Default = false, HelpText = "Only for Azure VMs. If true, ezssh will request network JIT to your VM for your current IP address")]
        public bool Jit { get; set; }
        
        [Option('a', "agent", Required = false, Default=false, HelpText = "Forward SSH Agent to endpoint (used for pass-through authentication bastion hosts)")]
        public bool Agent { get; set; }
    }

    /// <summary>
    /// The parser accepts both "batchSSH" and "batchssh" as this verb.
    /// </summary>
    [Verb("batchSSH", aliases: new[] {"batchssh"},HelpText = "SSH this command requests certificate and connects you to all ssh endpoints in the CSV file")]
    public class BatchSSHOptions
    {
        // ValidateBatchInputs later requires this path to end in ".csv".
        [Option('f', "file", Required = true, HelpText = "csv file with a column for username, column for endpoint, (optional columns: CertificateLength, PolicyID, PolicyType, jit)")]
        public string File { get; set; } = "";

        [Option('c', "command", Required = false, Default = "", HelpText = "Command sent to all servers in the file")]
        public string Command { get; set; } = "";

        [Option('u', "userName", Required = false, Default = "", HelpText = "User Name (only required if multiple accounts registered)")]
        public string UserName { get; set; } = "";
    }

    [Verb("git", HelpText = "authenticates you into GitHub and sends the GitHub Command passed")]
    public class GitOptions
    {
        /// <summary>
        /// Optional; ValidateGitCommand prefixes "git " when the text lacks it.
        /// </summary>
        [Option('c', "command", Required = false, HelpText = "Git Command to send to git")]
        public string Command { get; set; } = "";

        [Option('u', "userName", Required = false, Default = "", HelpText = "User Name (only required if multiple accounts registered)")]
        public string UserName { get; set; } = "";
    }

    /// <summary>
    /// UserName defaults to an empty string, which the help text describes as logging out of every
    /// account.
    /// </summary>
    [Verb("logout",HelpText = "Logs you out of all your accounts, if you want to only log out of specific account pass the username with the -u flag")]
    public class LogoutOptions
    {
        [Option('u', "userName", Required = false, Default = "", HelpText = "User Name (only required if multiple accounts registered)")]
        public string UserName { get; set; } = "";
    }

    public class InputManager
    {
        /// <summary>
        /// Set only by the cert and ssh verbs and null otherwise, which ValidateSSHInput reports as
        /// an error.
        /// </summary>
        public SSHInputModel? _sshInfo { get; set; }
        /// <summary>
        /// Action keyword set by the matched Process method: login, interactive, cert, ssh,
        /// batchssh, git or logout. It stays empty when parsing fails.
        /// </summary>
        public string _command { get; set; }
        public string _endpointFile { get; set; }
        /// <summary>
        /// Shared by batchssh and git: it holds either the command sent to every server or the git
        /// command.
        /// </summary>
        public string _sendCommand { get; set; }
        public string _userName { get; set; }
        public LoginOptions _loginOptions { get; set; }

        /// <summary>
        /// Starts every string as empty rather than null so callers can test with
        /// IsNullOrWhiteSpace without null checks, and gives non-login verbs a default
        /// LoginOptions.
        /// </summary>
        public InputManager()
        {
            _command = string.Empty;
            _endpointFile = string.Empty;
            _userName = string.Empty;
            _sendCommand = string.Empty;
            _loginOptions = new LoginOptions();
        }

        public int ParseInput(string[] args)
        {
            // Setting HelpWriter to null stops the library from printing its own help and errors,
            // so HandleParseError produces the only output on failure.
            var parser = new Parser(with => with.HelpWriter = null);
            
            // The type list fixes which verbs exist; a verb class not named here cannot be chosen,
            // even if it carries a Verb attribute.
            var parserResult = parser.ParseArguments<LoginOptions, InteractiveOptions, CertificateOptions, SSHOptions, BatchSSHOptions, GitOptions, LogoutOptions>(args);
            
            // Exactly one lambda runs: the one matching the parsed verb type, or the error branch.
            // Each Process method returns 0, and the error branch returns 1.
            return parserResult.MapResult(
                (LoginOptions opts) => ProcessLogin(opts),
                (InteractiveOptions opts) => ProcessInteractive(opts),
                (CertificateOptions opts) => ProcessCertificate(opts),
                (SSHOptions opts) => ProcessSSH(opts),
                (BatchSSHOptions opts) => ProcessBatchSSH(opts),
                (GitOptions opts) => ProcessGit(opts),
                (LogoutOptions opts) => ProcessLogout(opts),
                errs => HandleParseError(parserResult, errs.ToList()));
        }

        private int ProcessLogin(LoginOptions opts)
        {
            _command = "login";
            _loginOptions = opts;
            return 0;
        }

        private int ProcessInteractive(InteractiveOptions opts)
        {
            _command = "interactive";
            _userName = opts.UserName;
            return 0;
        }

        private int ProcessCertificate(CertificateOptions opts)
        {
            _command = "cert";
            // The cert verb has no port, jit or agent options, so SSHInputModel receives only the
            // four certificate values.
            _sshInfo = new SSHInputModel(opts.Endpoint, opts.PolicyType, opts.CertLength, opts.PolicyID);
            _userName = opts.UserName;
            return 0;
        }

        private int ProcessSSH(SSHOptions opts)
        {
            _command = "ssh";
            _sshInfo = new SSHInputModel(opts.Endpoint, opts.PolicyType, opts.CertLength, opts.PolicyID, opts.Port, opts.Jit, opts.Agent);
            _userName = opts.UserName;
            return 0;
        }

        private int ProcessBatchSSH(BatchSSHOptions opts)
        {
            // The keyword is lowercase whichever verb spelling was typed.
            _command = "batchssh";
            _sendCommand = opts.Command;
            _endpointFile = opts.File;
            _userName = opts.UserName;
            return 0;
        }

        private int ProcessGit(GitOptions opts)
        {
            _command = "git";
            _sendCommand = opts.Command;
            _userName = opts.UserName;
            return 0;
        }

        private int ProcessLogout(LogoutOptions opts)
        {
            _command = "logout";
            _userName = opts.UserName;
            return 0;
        }

        /// <summary>
        /// Builds help text for the failed result and prints one red line per error, then the help,
        /// returning 1 as the parse result.
        /// </summary>
        private int HandleParseError<T>(ParserResult<T> result, List<Error> errs)
        {
            var helpText = HelpText.AutoBuild(result, h =>
            {
                h.AdditionalNewLineAfterOption = false;
                h.Heading = "EZSSH is a tool that allows you to easily connect to your SSH endpoints.";
                h.Copyright = "";
                return h;
            }, e => e, false, 80);


            // Help and version requests also arrive in errs, as HelpRequestedError,
            // HelpVerbRequestedError or VersionRequestedError, so they reach the default case
            // below and print their tag name.
            if (errs.Any())
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Errors:");
                foreach (var err in errs)
                {
                    switch (err.Tag)
                    {
                        case ErrorType.BadFormatTokenError:
                            Console.WriteLine("  - Bad format in argument");
                            break;
                        case ErrorType.MissingValueOptionError:
                            // The type pattern guards the cast; if the error is not that subclass,
                            // nothing is printed for it.
                            if (err is MissingValueOptionError missingValue)
                                Console.WriteLine($"  - Missing value for option: --{missingValue.NameInfo.NameText}");
                            break;
                        case ErrorType.UnknownOptionError:
                            if (err is UnknownOptionError unknownOption)
                                Console.WriteLine($"  - Unknown option: --{unknownOption.Token}");
                            break;
                        case ErrorType.MissingRequiredOptionError:
                            if (err is MissingRequiredOptionError missingOption)
                                Console.WriteLine($"  - Missing required option: --{missingOption.NameInfo.NameText}");
                            break;
                        case ErrorType.BadVerbSelectedError:
                            Console.WriteLine("  - Invalid command specified");
                            break;
                        case ErrorType.NoVerbSelectedError:
                            Console.WriteLine("  - No command specified. Use one of: login, interactive, certificate, ssh, batchSSH, git, logout");
                            break;
                        case ErrorType.BadFormatConversionError:
                            if (err is BadFormatConversionError badFormat)
                                Console.WriteLine($"  - Invalid value format for option: --{badFormat.NameInfo.NameText}");
                            break;
                        // Any other error kind prints its ErrorType name, for example "  -
                        // RepeatedOptionError".
                        default:
                            Console.WriteLine($"  - {err.Tag}");
                            break;
                    }
                }
                Console.ResetColor();
                Console.WriteLine();
            }

            // Help is printed even when errs is empty, and in the default color because ResetColor
            // ran above.
            Console.WriteLine(helpText);
            return 1;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so at most one message is printed.
        /// The endpoint check comes first because it also fills UserName and Endpoint on sshInput,
        /// so those fields are filled only when this call gets past it.
        /// </summary>
        public bool ValidateSSHInput(SSHInputModel? sshInput)
        {
            // Red is set once before the checks and reset at the end on every path, so each
            // message below prints red.
            Console.ForegroundColor = ConsoleColor.Red;
            var isGood = true;

            if (sshInput == null)
            {
                Console.WriteLine("Error processing the ssh information, please make sure you are using the proper syntax.");
                isGood = false;
            }
            else if (!ValidateEndpoint(sshInput))
            {
                isGood = false;
            }
            else if (!string.IsNullOrWhiteSpace(sshInput.PolicyType) 
                && sshInput.PolicyType != "HybridPolicy" 
                && sshInput.PolicyType != "AzurePolicy")
            {
                Console.WriteLine("Error processing the policy type, please leave empty or enter HybridPolicy or AzurePolicy");
                isGood = false;
            }
            else if (!string.IsNullOrWhiteSpace(sshInput.PolicyID) 
                && !Guid.TryParse(sshInput.PolicyID, out _))
            {
                Console.WriteLine("Error processing the policy ID, please enter a valid GUID or leave empty");
                isGood = false;
            }
            Console.ResetColor();
            return isGood;
        }

        /// <summary>
        /// Example: "status" becomes "git status", while "git status" and an empty command stay as
        /// they are. The method returns true in every case.
        /// </summary>
        public bool ValidateGitCommand()
        {
            if (!string.IsNullOrWhiteSpace(_sendCommand) && !_sendCommand.StartsWith("git "))
            {
                _sendCommand = "git " + _sendCommand;
            }
            return true;
        }

        /// <summary>
        /// The pattern wants a user part starting with a lowercase letter or underscore, an @, then
        /// host characters; IsMatch looks for such a run anywhere in the text.
        /// </summary>
        private bool ValidateEndpoint(SSHInputModel sshInput)
        {
            if (string.IsNullOrWhiteSpace(sshInput.EndpointFull) 
                || !System.Text.RegularExpressions.Regex.IsMatch(sshInput.EndpointFull, "[a-z_][a-z0-9_-]*[$]?@[a-zA-Z._0-9-]+"))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Error processing the ssh endpoint, please make sure you are using the correct format: user@endpoint");
                Console.ResetColor();
                return false;
            }

            var splitEndpoint = sshInput.EndpointFull.Split('@');
            sshInput.UserName = splitEndpoint[0];
            sshInput.Endpoint = splitEndpoint[1].Split(':')[0];
            return true;
        }

        public bool ValidateBatchInputs()
        {
            // The suffix check is case-sensitive, so "hosts.CSV" fails; whether the file exists is
            // not checked.
            if (string.IsNullOrWhiteSpace(_endpointFile) || !_endpointFile.EndsWith(".csv"))
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Error: please enter the path to a valid .csv file");
                Console.ResetColor();
                return false;
            }
            return true;
        }
    }
}
