/*
 * Unit tests for InputManager, called in-process rather than through a child process. The Parse
 * helper asserts the return code of ParseInput (0 when accepted, 1 when rejected) and returns the
 * instance, so each test can read its underscore fields or call the Validate methods on the parsed
 * state. Together they pin down verb aliases, option-to-field mapping, defaults and the validation
 * rules.
 */
using ezssh.Managers;
using ezsshShared.Models;
using Xunit;

namespace ezssh.Tests;

public class InputManagerTests
{
    /// <summary>
    /// Returning the manager after the assertion lets callers both check the code and inspect what
    /// parsing left behind.
    /// </summary>
    private static InputManager Parse(int expected, params string[] args)
    {
        var inputManager = new InputManager();
        Assert.Equal(expected, inputManager.ParseInput(args));
        return inputManager;
    }

    [Fact]
    public void ParseInput_EachVerbFillsItsFields()
    {
        var login = Parse(0, "login", "--service-principal", "--username", "app", "--password", "pw", "--tenant", "t");
        Assert.Equal("login", login._command);
        Assert.True(login._loginOptions.ServicePrincipal);
        Assert.Equal(("app", "pw", "t"), (login._loginOptions.Username, login._loginOptions.Password, login._loginOptions.Tenant));

        // The short options map to the asserted fields in order: -e endpoint, -u user name, -l
        // certificate length, -p port, -j and -a flags, -t policy type.
        var ssh = Parse(0, "ssh", "-e", "root@host", "-u", "bob", "-l", "3", "-p", "2222", "-j", "-a", "-t", "AzurePolicy");
        Assert.Equal(("ssh", "bob"), (ssh._command, ssh._userName));
        Assert.Equal(("root@host", 3, 2222, true, true, "AzurePolicy"),
            (ssh._sshInfo!.EndpointFull, ssh._sshInfo.CertLength, ssh._sshInfo.Port, ssh._sshInfo.Jit, ssh._sshInfo.Agent, ssh._sshInfo.PolicyType));

        var cert = Parse(0, "certificate", "-e", "root@host");
        // The "certificate" verb is stored as "cert", and unset options default to length 1, port
        // 22 and both flags false.
        Assert.Equal(("cert", 1, 22, false, false), (cert._command, cert._sshInfo!.CertLength, cert._sshInfo.Port, cert._sshInfo.Jit, cert._sshInfo.Agent));

        var batch = Parse(0, "batchSSH", "-f", "hosts.csv", "-c", "uptime", "-u", "bob");
        // The mixed-case verb is stored lower-cased as "batchssh".
        Assert.Equal(("batchssh", "hosts.csv", "uptime", "bob"), (batch._command, batch._endpointFile, batch._sendCommand, batch._userName));

        var git = Parse(0, "git", "-c", "pull");
        Assert.Equal(("git", "pull"), (git._command, git._sendCommand));

        var logout = Parse(0, "logout", "-u", "bob");
        Assert.Equal(("logout", "bob"), (logout._command, logout._userName));
        // Logout takes no endpoint, so no SSH info object is created.
        Assert.Null(logout._sshInfo);
    }

    [Theory]
    [InlineData("interactive", "interactive")]
    [InlineData("i", "interactive")]
    [InlineData("explore", "interactive")]
    [InlineData("e", "interactive")]
    [InlineData("cert", "cert")]
    [InlineData("batchssh", "batchssh")]
    public void ParseInput_AliasesSelectTheirVerb(string verb, string command)
    {
        // cert and batchssh are rejected without their -e or -f option, so those cases carry one;
        // the other verbs only need -u.
        var args = command switch
        {
            "cert" => new[] { verb, "-e", "a@b", "-u", "bob" },
            "batchssh" => new[] { verb, "-f", "x.csv", "-u", "bob" },
            _ => new[] { verb, "-u", "bob" }
        };
        var inputManager = Parse(0, args);
        Assert.Equal((command, "bob"), (inputManager._command, inputManager._userName));
    }

    /// <summary>
    /// Each case is rejected: no arguments, an unknown verb, ssh without -e, batchSSH without -f,
    /// and a port that is not a number; a rejection leaves _command empty.
    /// </summary>
    [Theory]
    [InlineData()]
    [InlineData("connect")]
    [InlineData("ssh")]
    [InlineData("batchSSH", "-c", "uptime")]
    [InlineData("ssh", "-e", "a@b", "-p", "notaport")]
    public void ParseInput_BadArgumentsReturnOne(params string[] args)
    {
        Assert.Equal("", Parse(1, args)._command);
    }

    [Fact]
    public void ValidateSSHInput_ReportsTheFirstBadField()
    {
        var inputManager = new InputManager();
        // Rejections in order: null input, an endpoint with no '@', an unknown policy type, and
        // HybridPolicy with a fourth value that is not a GUID.
        Assert.False(inputManager.ValidateSSHInput(null));
        Assert.False(inputManager.ValidateSSHInput(new SSHInputModel("no-at-sign", "", 1, "")));
        Assert.False(inputManager.ValidateSSHInput(new SSHInputModel("root@host", "OtherPolicy", 1, "")));
        Assert.False(inputManager.ValidateSSHInput(new SSHInputModel("root@host", "HybridPolicy", 1, "not-a-guid")));

        // A valid endpoint is split at '@' into UserName and Endpoint, and the ":2222" suffix is
        // dropped from Endpoint.
        var good = new SSHInputModel("root@host.example:2222", "AzurePolicy", 1, Guid.NewGuid().ToString());
        Assert.True(inputManager.ValidateSSHInput(good));
        Assert.Equal(("root", "host.example"), (good.UserName, good.Endpoint));
    }

    [Fact]
    public void ValidateBatchInputs_NeedsALowerCaseCsvName()
    {
        // The extension check is case-sensitive: ".CSV" fails just like ".txt", and only ".csv"
        // passes.
        Assert.False(Parse(0, "batchssh", "-f", "hosts.CSV").ValidateBatchInputs());
        Assert.False(Parse(0, "batchssh", "-f", "hosts.txt").ValidateBatchInputs());
        Assert.True(Parse(0, "batchssh", "-f", "hosts.csv").ValidateBatchInputs());
    }

    [Theory]
    [InlineData("pull", "git pull")]
    [InlineData("git status", "git status")]
    [InlineData("", "")]
    public void ValidateGitCommand_PrefixesGit(string command, string expected)
    {
        // "git " is prepended only when missing, so "git status" is not doubled; an empty command
        // stays empty and is still valid.
        var inputManager = Parse(0, "git", "-c", command);
        Assert.True(inputManager.ValidateGitCommand());
        Assert.Equal(expected, inputManager._sendCommand);
    }
}
