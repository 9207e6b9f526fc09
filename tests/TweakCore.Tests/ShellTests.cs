using Dalvidex.Core;
using Xunit;

namespace TweakCore.Tests;

public class ShellTests
{
    [Fact]
    public void Run_returns_exit_code_and_standard_output_only()
    {
        var (code, output) = Shell.Run("sh", "-c \"echo hallo; echo fehler >&2; exit 3\"", 10000);
        Assert.Equal(3, code);
        Assert.Equal("hallo", output);
    }

    [Fact]
    public void Run_kills_on_timeout_and_reports_failure()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var (code, _) = Shell.Run("sleep", "20", 300);
        Assert.Equal(-1, code);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Missing_program_gives_nonzero_code_not_exception()
    {
        var (code, _) = Shell.PowerShell("Get-AppxPackage", 2000);   // kein powershell.exe unter Linux
        Assert.NotEqual(0, code);
    }

    [Fact]
    public void ConsoleRun_marks_timeout_and_collects_lines()
    {
        var slow = ConsoleRun.Run("sh", "-c \"echo eins; sleep 20\"", 500);
        Assert.True(slow.TimedOut);
        var done = ConsoleRun.Run("sh", "-c \"printf 'a\\n\\nb\\n'\"", 10000);
        Assert.False(done.TimedOut);
        Assert.Equal(0, done.Code);
        Assert.Equal(new[] { "a", "b" }, done.Lines);
    }

    [Fact]
    public void PsQuote_doubles_single_quotes()
        => Assert.Equal("'O''Neil*'", Shell.PsQuote("O'Neil*"));
}
