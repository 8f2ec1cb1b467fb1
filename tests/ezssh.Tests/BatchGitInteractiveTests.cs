/*
 * End-to-end checks of the batch, git and interactive verbs, run through the process helpers
 * imported from JobTests with using static. Each test signs in first so the verb has a token, then
 * asserts on the exit code, the combined output text, the certificate left on disk and the sshd
 * log.
 */
using Xunit;
using static ezssh.Tests.JobTests;

namespace ezssh.Tests;

public class BatchGitInteractiveTests
{
    [Fact]
    public void BatchSSH_RunsTheCommandOnEachHostAndGoesOnPastARefusedOne()
    {
        Login("--identity");
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "hosts.csv");
        // Three rows: the otherhost row is refused and the two localhost rows run; the last row
        // asks for length 2, which is what the hours check at the end expects of the certificate
        // left on disk.
        File.WriteAllText(file, "UserName,ENDPOINT,CertificateLength\nroot,localhost,1\nroot,otherhost,1\nroot,localhost,2\n");

        var batch = Ezssh("", "batchSSH", "-f", file, "-c", "echo ran-on-$(whoami)");
        // Exit code 1 reflects the refused host, yet both localhost commands still ran, so one
        // failure does not stop the batch.
        Assert.Equal(1, batch.Code);
        // Splitting on the marker and subtracting one counts its occurrences: two pieces per
        // match, so two matches give three pieces.
        Assert.Equal(2, batch.Output.Split("ran-on-root").Length - 1);
        Assert.Contains("ezssh-vm-identity is not granted root@otherhost", batch.Output);
        Assert.InRange(CertificateHoursLeft(), 1.9, 2.1);

        // The verb is given in lower case here and is still accepted.
        var missing = Ezssh("", "batchssh", "-f", file + ".missing.csv");
        Assert.Equal(1, missing.Code);
        Assert.Contains("File not found", missing.Output);
    }

    [Fact]
    public void Git_AddsTheGitHubCertificateThenRunsTheCommand()
    {
        Login();
        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, Run("git", new[] { "init", "-q", "--bare", $"{folder}/repo.git" }).Code);

        // The ssh URL puts the temp folder path after the host, so the clone runs over the
        // loopback sshd into the same temp folder.
        var clone = Ezssh("", "git", "-c", $"clone ssh://root@localhost{folder}/repo.git {folder}/clone");
        Assert.Equal(0, clone.Code);
        Assert.True(Directory.Exists($"{folder}/clone/.git"), clone.Output);
        // The certificate written for git names the git principal rather than root.
        Assert.Contains("Principals: \n                git\n", CertificateText());

        // With no -c command only the certificate step runs, so no clone output appears.
        var noCommand = Ezssh("", "git");
        Assert.Contains("GitHub certificate added to ssh-agent", noCommand.Output);
        Assert.DoesNotContain("Cloning", noCommand.Output);
    }

    [Fact]
    public void Interactive_ListsAssetsConnectsToTheChosenOneAndEndsAtEndOfInput()
    {
        Login();
        var logins = SshdLogins();

        // Input "abc" is rejected with the parse message and the menu is shown again, so it
        // appears twice; "0" then connects to root@localhost and end of input finishes the run
        // with code 0.
        var interactive = Ezssh("abc\n0\n", "explore");
        Assert.Equal(0, interactive.Code);
        Assert.Contains("Unable to parse 'abc' please make sure it is a number between 0-1 or 'x'", interactive.Output);
        Assert.Equal(2, interactive.Output.Split("Press 0 to connect to root@localhost\nPress 1 to connect to git@github.com\nPress x to exit").Length - 1);
        // Exactly one new accepted public-key login shows the chosen asset was connected to once.
        Assert.Equal(logins + 1, SshdLogins());
    }
}
