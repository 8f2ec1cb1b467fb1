using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using ezssh.Services;
using ezsshShared.Models;
using ezsshShared.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;

namespace ezssh.Managers;

/// <summary>
/// Runs the jobs: signs in, asks the certificate service for a short-lived SSH certificate and
/// hands it to OpenSSH.
/// </summary>
public class MagicManager
{
    private static readonly string ApiUrl = Environment.GetEnvironmentVariable("EZSSH_API_URL") ?? "https://api.vendor.example/api";
    private static readonly string[] Scopes = { "api://<client-id>/user_impersonation" };
    private static readonly HttpClient HttpClient = new();

    private readonly string _userName;
    private readonly ILogger _logger;
    private readonly ConsoleService _consoleService;
    private readonly string _loginFile = FileService.CreateFilePath("login.json", "ezssh");
    private readonly string _keyFile = FileService.CreateFilePath("id_ed25519", "ezssh");

    /// <param name="userName">Cached account to use, empty to pick or sign in</param>
    public MagicManager(string userName, ILogger logger, ConsoleService consoleService)
    {
        _userName = userName;
        _logger = logger;
        _consoleService = consoleService;
    }

    /// <summary>
    /// Tells the user when the service offers a newer version. A failure here never stops the
    /// command.
    /// </summary>
    public async Task CheckForUpdates()
    {
        try
        {
            var latest = await HttpClient.GetFromJsonAsync<JsonElement>($"{ApiUrl}/version");
            var version = Version.Parse(latest.GetProperty("version").GetString()!);
            if (version > Assembly.GetExecutingAssembly().GetName().Version)
                _consoleService.WriteWarning($"A newer version of ezssh ({version}) is available.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed");
        }
    }

    /// <summary>
    /// Signs in the way the options ask and remembers it, less the password, for the other jobs.
    /// </summary>
    /// <returns>0 when signed in, 1 otherwise</returns>
    public async Task<int> LoginAsync(LoginOptions options)
    {
        var hasPassword = !string.IsNullOrWhiteSpace(options.Password);
        if (options.ServicePrincipal && (string.IsNullOrWhiteSpace(options.Username) || string.IsNullOrWhiteSpace(options.Tenant)
                || hasPassword == !string.IsNullOrWhiteSpace(options.Certificate)))
        {
            _consoleService.WriteError("Service principal login needs --username, --tenant and either --password or --certificate.");
            return 1;
        }

        try
        {
            AuthenticationResult result;
            if (options.Identity)
            {
                result = await AuthenticationService.GetTokenWithMsiAsync(Scopes);
            }
            else if (options.ServicePrincipal && hasPassword)
            {
                result = await AuthenticationService.GetTokenWithServicePrincipalSecretAsync(options.Username, options.Password, options.Tenant, Scopes);
                CredentialStoreService.StoreClientSecret(options.Password);
            }
            else if (options.ServicePrincipal)
            {
                result = await AuthenticationService.GetTokenWithServicePrincipalCertAsync(options.Username, options.Certificate, options.Tenant, Scopes);
            }
            else
            {
                result = await AuthenticationService.GetTokenAsync(_userName, Scopes);
            }

            if (ReadLogin() is { ServicePrincipal: true, Certificate: "" } && !(options.ServicePrincipal && hasPassword))
                CredentialStoreService.DeleteClientSecret();
            options.Password = "";
            await File.WriteAllTextAsync(_loginFile, JsonSerializer.Serialize(options));

            var who = result.Account?.Username ?? (options.Identity ? "managed identity" : options.Username);
            _consoleService.WriteSuccess($"Logged in as {who}");
            return 0;
        }
        catch (Exception ex) when (ex is MsalException or InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException)
        {
            _consoleService.WriteError($"Login failed: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Requests JIT access if asked, gets a certificate and opens ssh on the user's console.
    /// </summary>
    /// <param name="setExitCode">Whether ssh's exit code becomes the tool's</param>
    public async Task SSHUserAsync(SSHInputModel sshInfo, bool setExitCode)
    {
        var exitCode = 1;
        var token = await GetAccessTokenAsync();
        if (token != null && await GetAccessAsync(sshInfo, token) && (!sshInfo.Agent || AddToAgent()))
        {
            exitCode = RunProcess("ssh", SshArguments(sshInfo, sshInfo.Agent ? "-A" : null));
        }
        if (setExitCode) Environment.ExitCode = exitCode;
    }

    /// <summary>
    /// Gets a certificate, adds it to ssh-agent and prints where it is.
    /// </summary>
    public async Task CreateSSHCertAsync(SSHInputModel sshInfo)
    {
        var token = await GetAccessTokenAsync();
        if (token == null || !await GetCertificateAsync(sshInfo, token)) return;
        AddToAgent();
        _consoleService.WriteSuccess($"Certificate: {_keyFile}-cert.pub");
    }

    /// <summary>
    /// Runs the command on every host in the CSV file, one after the other. A host that fails is
    /// reported and the next one goes on.
    /// </summary>
    public async Task BatchSSHUserAsync(string file, string command, bool setExitCode)
    {
        if (!File.Exists(file))
        {
            _consoleService.WriteError($"File not found: {file}");
            if (setExitCode) Environment.ExitCode = 1;
            return;
        }

        var lines = (await File.ReadAllLinesAsync(file)).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        var columns = lines.FirstOrDefault()?.Split(',').Select(c => c.Trim().ToLowerInvariant()).ToList() ?? new List<string>();
        if (!columns.Contains("username") || !columns.Contains("endpoint"))
        {
            _consoleService.WriteError("The CSV file needs a first line that names the username and endpoint columns.");
            if (setExitCode) Environment.ExitCode = 1;
            return;
        }

        var token = await GetAccessTokenAsync();
        if (token == null)
        {
            if (setExitCode) Environment.ExitCode = 1;
            return;
        }

        var failed = false;
        foreach (var line in lines.Skip(1))
        {
            var cells = line.Split(',').Select(c => c.Trim()).ToList();
            string Cell(string name) => columns.IndexOf(name) is var i && i >= 0 && i < cells.Count ? cells[i] : "";
            var sshInfo = new SSHInputModel($"{Cell("username")}@{Cell("endpoint")}", Cell("policytype"),
                int.TryParse(Cell("certificatelength"), out var hours) ? hours : 1, Cell("policyid"),
                jit: bool.TryParse(Cell("jit"), out var jit) && jit)
            {
                UserName = Cell("username"),
                Endpoint = Cell("endpoint")
            };

            _consoleService.WriteLine($"--- {sshInfo.EndpointFull}");
            var args = SshArguments(sshInfo);
            if (!string.IsNullOrWhiteSpace(command)) args.Add(command);
            if (!await GetAccessAsync(sshInfo, token) || RunProcess("ssh", args) != 0)
            {
                _consoleService.WriteError($"Failed on {sshInfo.EndpointFull}");
                failed = true;
            }
        }
        if (setExitCode && failed) Environment.ExitCode = 1;
    }

    /// <summary>
    /// Gets a GitHub certificate into ssh-agent, then runs the git command, if there is one.
    /// </summary>
    public async Task ConnecttoGit(string command)
    {
        var sshInfo = new SSHInputModel("git@github.com", "", 1, "") { UserName = "git", Endpoint = "github.com" };
        var token = await GetAccessTokenAsync();
        if (token == null || !await GetCertificateAsync(sshInfo, token) || !AddToAgent()) return;

        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            _consoleService.WriteSuccess("GitHub certificate added to ssh-agent.");
            return;
        }
        Environment.ExitCode = RunProcess(words[0], words.Skip(1));
    }

    /// <summary>
    /// Lists the assets granted to the signed-in identity and connects to the one the user picks,
    /// until x or the end of input.
    /// </summary>
    public async Task StartInteractiveCommands()
    {
        var token = await GetAccessTokenAsync();
        if (token == null) return;
        List<SSHInputModel> assets;
        try
        {
            assets = await SendAsync<List<SSHInputModel>>(HttpMethod.Get, "assets", token);
        }
        catch (HttpRequestException ex)
        {
            _consoleService.WriteError(ex.Message);
            return;
        }

        foreach (var asset in assets)
        {
            asset.EndpointFull = $"{asset.UserName}@{asset.Endpoint}";
            asset.CertLength = 1;
        }

        while (true)
        {
            for (var i = 0; i < assets.Count; i++)
            {
                Console.WriteLine($"Press {i} to connect to {assets[i].EndpointFull}");
            }
            Console.WriteLine("Press x to exit");

            while (true)
            {
                var answer = Console.ReadLine()?.Trim();
                if (answer == null || answer.Equals("x", StringComparison.InvariantCultureIgnoreCase)) return;
                if (int.TryParse(answer, out var assetNum) && assetNum >= 0 && assetNum < assets.Count)
                {
                    await SSHUserAsync(assets[assetNum], false);
                    break;
                }
                Console.WriteLine($"Unable to parse '{answer}' please make sure it is a number between 0-{assets.Count - 1} or 'x'");
            }
        }
    }

    private LoginOptions ReadLogin()
    {
        return File.Exists(_loginFile) ? JsonSerializer.Deserialize<LoginOptions>(File.ReadAllText(_loginFile)) : null;
    }

    /// <summary>
    /// Gets a token the way the last login did; a browser login signs in on demand.
    /// </summary>
    /// <returns>The access token, or null when none could be had (the reason is printed)</returns>
    private async Task<string> GetAccessTokenAsync()
    {
        var login = ReadLogin() ?? new LoginOptions();
        try
        {
            if (login.Identity) return (await AuthenticationService.GetTokenWithMsiAsync(Scopes)).AccessToken;
            if (login.ServicePrincipal && !string.IsNullOrWhiteSpace(login.Certificate))
                return (await AuthenticationService.GetTokenWithServicePrincipalCertAsync(login.Username, login.Certificate, login.Tenant, Scopes)).AccessToken;
            if (!login.ServicePrincipal) return (await AuthenticationService.GetTokenAsync(_userName, Scopes)).AccessToken;

            var secret = CredentialStoreService.LoadClientSecret(_consoleService);
            return secret == null ? null
                : (await AuthenticationService.GetTokenWithServicePrincipalSecretAsync(login.Username, secret, login.Tenant, Scopes)).AccessToken;
        }
        catch (MsalException ex)
        {
            _consoleService.WriteError($"Authentication failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Makes the key once, has the service sign it for the request and writes the certificate
    /// beside the key, where ssh and ssh-add look for it.
    /// </summary>
    private async Task<bool> GetCertificateAsync(SSHInputModel sshInfo, string token)
    {
        if (!File.Exists(_keyFile) && RunProcess("ssh-keygen", new[] { "-q", "-t", "ed25519", "-N", "", "-f", _keyFile }) != 0)
        {
            _consoleService.WriteError("Could not create an SSH key with ssh-keygen.");
            return false;
        }

        try
        {
            var response = await SendAsync<JsonElement>(HttpMethod.Post, "certificate", token, new
            {
                publicKey = (await File.ReadAllTextAsync($"{_keyFile}.pub")).Trim(),
                userName = sshInfo.UserName,
                endpoint = sshInfo.Endpoint,
                port = sshInfo.Port,
                policyType = sshInfo.PolicyType,
                policyID = sshInfo.PolicyID,
                certLength = sshInfo.CertLength
            });
            await File.WriteAllTextAsync($"{_keyFile}-cert.pub", response.GetProperty("certificate").GetString() + "\n");
            return true;
        }
        catch (HttpRequestException ex)
        {
            _consoleService.WriteError($"Certificate request for {sshInfo.UserName}@{sshInfo.Endpoint} refused: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Requests JIT access when the request asks for it, then gets the certificate.
    /// </summary>
    private async Task<bool> GetAccessAsync(SSHInputModel sshInfo, string token)
    {
        return (!sshInfo.Jit || await RequestJitAsync(sshInfo, token)) && await GetCertificateAsync(sshInfo, token);
    }

    /// <summary>
    /// ssh's arguments for the key and its certificate, the port, any extra option and the target.
    /// </summary>
    private List<string> SshArguments(SSHInputModel sshInfo, string option = null)
    {
        var args = new List<string> { "-i", _keyFile, "-p", sshInfo.Port.ToString() };
        if (option != null) args.Add(option);
        args.Add($"{sshInfo.UserName}@{sshInfo.Endpoint}");
        return args;
    }

    private async Task<bool> RequestJitAsync(SSHInputModel sshInfo, string token)
    {
        try
        {
            var response = await SendAsync<JsonElement>(HttpMethod.Post, "jit", token, new { endpoint = sshInfo.Endpoint, port = sshInfo.Port });
            _consoleService.WriteLine($"JIT access requested for {response.GetProperty("ip").GetString()}");
            return true;
        }
        catch (HttpRequestException ex)
        {
            _consoleService.WriteError($"JIT request for {sshInfo.Endpoint} refused: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Calls the certificate service with the token. A refusal throws with the service's error.
    /// </summary>
    private static async Task<T> SendAsync<T>(HttpMethod method, string path, string token, object body = null)
    {
        using var request = new HttpRequestMessage(method, $"{ApiUrl}/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await HttpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync();
            try
            {
                text = JsonDocument.Parse(text).RootElement.GetProperty("error").GetString();
            }
            catch (Exception)
            {
                // Not the service's JSON error, so the body is shown as it came.
            }
            throw new HttpRequestException($"{(int)response.StatusCode} {text}");
        }
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    private bool AddToAgent()
    {
        if (RunProcess("ssh-add", new[] { _keyFile }) == 0) return true;
        _consoleService.WriteError("Could not add the certificate to ssh-agent. Is ssh-agent running?");
        return false;
    }

    /// <summary>
    /// Runs a program on the user's console and waits for it.
    /// </summary>
    private int RunProcess(string fileName, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(fileName);
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(psi)!;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _consoleService.WriteError($"Could not start {fileName}: {ex.Message}");
            return 1;
        }
    }
}
