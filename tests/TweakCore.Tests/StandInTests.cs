using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dalvidex.Core;
using Dalvidex.ViewModels;
using Xunit;

namespace TweakCore.Tests;

/// <summary>Gegen die Stand-ins aus stubs/ (stubs/license-server/start muss laufen).</summary>
public class StandInTests
{
    [AvaloniaFact]
    public async Task Version_check_shows_no_banner_when_current_and_offers_a_newer_one()
    {
        var vm = new AppViewModel();
        await vm.CheckForUpdateAsync();
        Assert.False(vm.UpdateVisible);

        using (TestSetup.StandInSettings("{ \"version\": \"9.9.9\" }"))
        {
            var info = await Update.CheckAsync();
            Assert.NotNull(info);
            Assert.True(info!.IsNewer && info.IsMismatch && !info.IsMandatory && !info.BlocksSignIn);
            await vm.CheckForUpdateAsync();
        }
        Assert.True(vm.UpdateVisible);
        Assert.Equal(Loc.F("updateNeed", "9.9.9"), vm.UpdateText);
        Assert.Equal(Loc.T("updNoUrl"), vm.UpdateStatus);      // ohne Download-Adresse nichts ersetzt
        vm.DismissUpdateCommand.Execute(null);
        Assert.False(vm.UpdateVisible);
    }

    private static readonly string Download = Path.Combine(TestSetup.RepoRoot, "stubs", "license-server", "test-update.exe");

    private static Task<Update.Outcome> Install(byte[] file, string? sha = null, long? size = null)
    {
        File.WriteAllBytes(Download, file);
        return Update.InstallAsync(new Update.Info("9.9.9", "", "https://license-server.example/download/test-update.exe",
            sha ?? Convert.ToHexString(SHA256.HashData(file)), size ?? file.Length, ""), null);
    }

    [Fact]
    public async Task Install_rejects_wrong_hash_size_and_non_programs()
    {
        var exe = new byte[600_000];
        exe[0] = (byte)'M'; exe[1] = (byte)'Z';
        using var served = TestSetup.StandInSettings("{ \"download\": \"test-update.exe\" }");
        try
        {
            Assert.Equal(Loc.F("updRejected", Loc.T("updHash")), (await Install(exe, sha: new string('0', 64))).Message);
            Assert.Equal(Loc.F("updRejected", Loc.T("updSize")), (await Install(exe, size: 123)).Message);
            Assert.Equal(Loc.F("updRejected", Loc.T("updNotExe")), (await Install(new byte[600_000])).Message);
            Assert.Equal(Loc.F("updRejected", Loc.T("updTooSmall")), (await Install(new byte[] { (byte)'M', (byte)'Z', 0 })).Message);
            Assert.Equal(Loc.T("winOnly"), (await Install(exe)).Message);   // geprüft und passend, aber hier kein Tausch
            var plain = await Update.InstallAsync(new Update.Info("9.9.9", "", "http://license-server.example/x.exe", "00", 1, ""), null);
            Assert.Equal((false, Loc.T("updNoHttps")), (plain.Updated, plain.Message));
        }
        finally { File.Delete(Download); }
    }

    [AvaloniaFact]
    public async Task Sign_in_through_Discord_stand_in_ends_locked_with_the_refusal()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(TestSetup.RepoRoot, "stubs", "discord") + ":" + path);
        try
        {
            var vm = new AppViewModel();
            await vm.LoginAsync();
            Dispatcher.UIThread.RunJobs();
            Assert.True(vm.IsLocked);
            Assert.Equal(Loc.T("licWhite"), vm.LoginError);
            Assert.True(vm.CanRetry);
            Assert.False(License.HasStoredActivation);
            Assert.False(License.IsActivated);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
