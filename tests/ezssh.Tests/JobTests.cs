/*
 * Launches the built ezssh.dll through dotnet as a child process, feeding standard input and extra
 * environment variables and returning the exit code with stdout followed by stderr; the other test
 * classes reuse these helpers. The tests drive login flows, secret storage, ssh, certificate and
 * logout verbs, the update check and the certificate service's token check, then inspect the
 * certificate through ssh-keygen, the keyring through secret-tool and the sshd and jit logs in the
 * state folder. Parallel runs are disabled because all tests share one token cache, certificate
 * file, ssh-agent and set of log files.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Base64Url = System.Buffers.Text.Base64Url;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ezssh.Tests;

/// <summary>
/// Runs the built program as a user does, against the stand-ins and the loopback sshd that
/// stubs/start starts and points it at (see README).
/// </summary>
public class JobTests
{
    private const string User = "alice@contoso.example";
    /// <summary>
    /// Service principal signed in with a password.
    /// </summary>
    private const string SecretApp = "3f1d2c4b-7a8e-4e21-9c55-1b2a3c4d5e6f";
    /// <summary>
    /// Service principal signed in with the PEM certificate from the state folder.
    /// </summary>
    private const string CertApp = "6a7b8c9d-0e1f-4a2b-8c3d-4e5f6a7b8c9d";
    /// <summary>
    /// The state folder is the directory of the SSL_CERT_FILE variable; sshd.log, jit.log and
    /// sp-cert.pem are read from it.
    /// </summary>
    private static readonly string State = Path.GetDirectoryName(Environment.GetEnvironmentVariable("SSL_CERT_FILE"))!;
    /// <summary>
    /// The program's signed certificate path; login.json is read from the same folder.
    /// </summary>
    private static readonly string CertFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ezssh", "id_ed25519-cert.pub");

    /// <summary>
    /// Input is written and the pipe closed before reading, so the child sees end of input; both
    /// output streams are drained concurrently so neither full pipe blocks the child. After 90
    /// seconds the whole process tree is killed, and the returned text is stdout followed by
    /// stderr, not interleaved.
    /// </summary>
    internal static (int Code, string Output) Run(string fileName, IEnumerable<string> args, string input = "", Dictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(fileName) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        foreach (var (name, value) in env ?? new()) psi.Environment[name] = value;
        using var process = Process.Start(psi)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(90_000)) process.Kill(true);
        return (process.ExitCode, output.Result + error.Result);
    }

    internal static (int Code, string Output) Ezssh(string input, params string[] args) => EzsshWith(null, input, args);

    internal static (int Code, string Output) EzsshWith(Dictionary<string, string>? env, string input, params string[] args) =>
        Run("dotnet", args.Prepend(Path.Combine(AppContext.BaseDirectory, "ezssh.dll")), input, env);

    /// <summary>
    /// A browser login starts from an empty token cache, so the sign-in really runs.
    /// </summary>
    internal static void Login(params string[] args)
    {
        // Logins given options skip the logout, so an earlier sign-in stays cached.
        if (args.Length == 0) Ezssh("", "logout");
        Assert.Equal(0, Ezssh("", args.Prepend("login").ToArray()).Code);
    }

    /// <summary>
    /// Counting accepted root public-key lines lets tests compare before and after a run to tell
    /// whether ssh really connected.
    /// </summary>
    internal static int SshdLogins() =>
        File.ReadAllLines(Path.Combine(State, "sshd.log")).Count(l => l.Contains("Accepted publickey for root"));

    internal static string CertificateText() => Run("ssh-keygen", new[] { "-L", "-f", CertFile }).Output;

    /// <summary>
    /// Takes the end time from ssh-keygen's "Valid: from A to B" line and subtracts now; a fresh
    /// two-hour certificate gives about 2.0.
    /// </summary>
    internal static double CertificateHoursLeft() =>
        (DateTime.Parse(CertificateText().Split("Valid: from ")[1].Split(" to ")[1].Split('\n')[0]) - DateTime.Now).TotalHours;

    /// <summary>
    /// Tests compare the trimmed output with an empty string to confirm that no secret is stored.
    /// </summary>
    private static string StoredSecret() => Run("secret-tool", new[] { "lookup", "service", "ezssh", "account", "service-principal-secret" }).Output;

    [Fact]
    public void UpdateCheck_ReportsNewerVersion_AndAnUnreachableServiceDoesNotStopTheVerb()
    {
        using var listener = new HttpListener();
        // The listener answers only the first request, returning version 9.9.9 for the update
        // check to report.
        var port = Random.Shared.Next(20000, 40000);
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        listener.GetContextAsync().ContinueWith(t =>
        {
            using var response = t.Result.Response;
            response.OutputStream.Write("""{"version":"9.9.9"}"""u8);
        });

        // Logging out an account that is not cached still exits 0, and the update notice naming
        // 9.9.9 appears in the output.
        var newer = EzsshWith(new() { ["EZSSH_API_URL"] = $"http://localhost:{port}/api" }, "", "logout", "-u", "nobody@example");
        Assert.Equal(0, newer.Code);
        Assert.Contains("9.9.9", newer.Output);

        Login();
        // Port 1 on localhost cannot be reached, and the logout must still complete and report
        // success.
        var offline = EzsshWith(new() { ["EZSSH_API_URL"] = "http://localhost:1/api" }, "", "logout", "-u", User);
        Assert.Equal(0, offline.Code);
        Assert.Contains($"Successfully logged out user: {User}", offline.Output);
    }

    [Theory]
    [InlineData(User)]
    [InlineData("managed identity", "--identity")]
    [InlineData(SecretApp, "--service-principal", "--username", SecretApp, "--password", "standin-sp-secret", "--tenant", "t1")]
    [InlineData(CertApp, "--service-principal", "--username", CertApp, "--certificate", "{state}/sp-cert.pem", "--tenant", "t1")]
    public void Login_EachFlowSignsInAndTheNextJobUsesIt(string who, params string[] options)
    {
        Ezssh("", "logout");
        // The "{state}" placeholder is replaced at run time because attribute arguments must be
        // constants.
        var login = Ezssh("", options.Select(o => o.Replace("{state}", State)).Prepend("login").ToArray());
        Assert.Equal(0, login.Code);
        Assert.Contains($"Logged in as {who}", login.Output);
        // The password must not be written into the login file in plain text.
        Assert.DoesNotContain("standin-sp-secret", File.ReadAllText(Path.Combine(Path.GetDirectoryName(CertFile)!, "login.json")));

        // A certificate issued right after login proves the next job reuses the cached sign-in.
        Assert.Equal(0, Ezssh("", "cert", "-e", "root@localhost").Code);
        Assert.Contains($"Key ID: \"{(who == "managed identity" ? "ezssh-vm-identity" : who)}\"", CertificateText());
    }

    [Fact]
    public void Login_SecretIsStoredAndDeletedByTheNextOtherLogin()
    {
        // The secret is kept in the keyring; a later login of another kind clears it, so the
        // lookup comes back empty.
        Login("--service-principal", "--username", SecretApp, "--password", "standin-sp-secret", "--tenant", "t1");
        Assert.Equal("standin-sp-secret", StoredSecret().Trim());
        Login("--identity");
        Assert.Equal("", StoredSecret().Trim());
    }

    /// <summary>
    /// Missing tenant, missing credential, or both password and certificate give the usage message;
    /// a wrong password fails at the token endpoint. Every case exits 1.
    /// </summary>
    [Theory]
    [InlineData("needs --username, --tenant", "--service-principal", "--username", SecretApp, "--password", "x")]
    [InlineData("needs --username, --tenant", "--service-principal", "--username", SecretApp, "--tenant", "t1")]
    [InlineData("needs --username, --tenant", "--service-principal", "--username", SecretApp, "--password", "x", "--certificate", "c.pem", "--tenant", "t1")]
    [InlineData("Invalid client secret or assertion provided", "--service-principal", "--username", SecretApp, "--password", "wrong", "--tenant", "t1")]
    public void Login_ServicePrincipalErrorsReturnOne(string message, params string[] options)
    {
        var login = Ezssh("", options.Prepend("login").ToArray());
        Assert.Equal(1, login.Code);
        Assert.Contains(message, login.Output);
    }

    [Fact]
    public void Ssh_OpensASessionWithTheSignedCertificate()
    {
        Login();
        // The input becomes the remote shell's commands; $(whoami) expands on the remote side and
        // so prints root.
        var ssh = Ezssh("echo connected-as-$(whoami)", "ssh", "-e", "root@localhost");
        Assert.Equal(0, ssh.Code);
        Assert.Contains("connected-as-root", ssh.Output);
    }

    [Fact]
    public void Ssh_JitAgentAndLengthOptions()
    {
        Login("--service-principal", "--username", SecretApp, "--password", "standin-sp-secret", "--tenant", "t1");
        var jitLog = Path.Combine(State, "jit.log");
        var jitBefore = File.Exists(jitLog) ? File.ReadAllLines(jitLog).Length : 0;

        // The remote "ssh-add -L" lists the certificate through the forwarded agent (-a). -j adds
        // one jit.log line of app ID, host, port and address, and -l 2 gives about two hours.
        var ssh = Ezssh("ssh-add -L", "ssh", "-e", "root@localhost", "-j", "-a", "-l", "2");
        Assert.Equal(0, ssh.Code);
        Assert.Contains("ssh-ed25519-cert-v01@openssh.com", ssh.Output);
        Assert.Equal($"{SecretApp} localhost 22 127.0.0.1", File.ReadAllLines(jitLog).Skip(jitBefore).Single());
        Assert.InRange(CertificateHoursLeft(), 1.9, 2.1);
    }

    [Fact]
    public void Ssh_StopsBeforeSshWhenTheHostIsNotGrantedOrTheSecretIsGone()
    {
        Login();
        // The 403 comes from the certificate request, and no "otherhost: " text appears, so ssh is
        // not started for the refused host.
        var refused = Ezssh("", "ssh", "-e", "root@otherhost");
        Assert.Equal(1, refused.Code);
        Assert.Contains($"403 {User} is not granted root@otherhost", refused.Output);
        Assert.DoesNotContain("otherhost: ", refused.Output);

        Login("--service-principal", "--username", SecretApp, "--password", "standin-sp-secret", "--tenant", "t1");
        // With the keyring entry cleared, ssh must fail before connecting, so the sshd login count
        // stays the same.
        Run("secret-tool", new[] { "clear", "service", "ezssh", "account", "service-principal-secret" });
        var logins = SshdLogins();
        var noSecret = Ezssh("", "ssh", "-e", "root@localhost");
        Assert.Contains("Service principal secret not found", noSecret.Output);
        Assert.Equal(logins, SshdLogins());
    }

    [Fact]
    public void Certificate_IsWrittenAddedToTheAgentAndNamesThePrincipal()
    {
        Login();
        var cert = Ezssh("", "certificate", "-e", "root@localhost");
        Assert.Equal(0, cert.Code);
        Assert.Contains(CertFile, cert.Output);
        Assert.Contains("Principals: \n                root\n", CertificateText());
        // The second space-separated field of the .pub line is the base64 key blob, which must be
        // listed by the local ssh-agent.
        var certificateKey = File.ReadAllText(CertFile).Split(' ')[1];
        Assert.Contains(certificateKey, Run("ssh-add", new[] { "-L" }).Output);
    }

    [Fact]
    public void Logout_RemovesTheNamedAccountOrAll_AndClosedInputPicksNoCachedAccount()
    {
        Login();
        // Running interactive under STANDIN_USER with input "x" caches a second account, bob, and
        // exits at the menu.
        Assert.Equal(0, EzsshWith(new() { ["STANDIN_USER"] = "bob@contoso.example" }, "x\n", "interactive", "-u", "bob@contoso.example").Code);
        Assert.Equal(0, Ezssh("", "certificate", "-e", "root@localhost").Code);

        // The account name is matched without regard to case, and only that account is removed.
        var one = Ezssh("", "logout", "-u", "BOB@contoso.example");
        Assert.Contains("Successfully logged out user: BOB@contoso.example", one.Output);
        Assert.DoesNotContain(User, one.Output);

        var all = Ezssh("", "logout");
        Assert.Contains($"Successfully logged out user: {User}", all.Output);
        Assert.DoesNotContain("bob", all.Output);
        // Once every cached account is removed, another logout reports nothing.
        Assert.DoesNotContain("Successfully", Ezssh("", "logout").Output);
    }

    [Fact]
    public async Task CertificateService_RefusesAWrongAudienceOrAForgedToken()
    {
        var api = Environment.GetEnvironmentVariable("EZSSH_API_URL");
        var authority = Environment.GetEnvironmentVariable("EZSSH_AUTHORITY_HOST");
        using var http = new HttpClient();
        // Gets a real token whose audience is another app, so it is rejected for a wrong audience.
        var tokenResponse = await http.PostAsync($"{authority}/t1/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = SecretApp, ["client_secret"] = "standin-sp-secret", ["scope"] = "api://other-app/.default"
        }));
        var token = System.Text.Json.JsonDocument.Parse(await tokenResponse.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString()!;
        var parts = token.Split('.');
        // Decodes the JWT payload, swaps the audience and re-encodes it, keeping the original
        // header and signature, so the signature no longer matches the claims.
        var claims = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).Replace("api://other-app", "api://<client-id>");
        var forged = $"{parts[0]}.{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims))}.{parts[2]}";

        foreach (var bearer in new[] { token, forged })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{api}/assets");
            request.Headers.Authorization = new("Bearer", bearer);
            // Both tokens must get 401 from the assets endpoint.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);
        }
    }
}
