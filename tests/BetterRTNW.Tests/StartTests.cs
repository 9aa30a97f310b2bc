using System.Diagnostics;

namespace BetterRTNW.Tests;

public class StartTests
{
    [Fact]
    public void ASecondCopyIsRefusedWithExitCode3()
    {
        using var running = new Mutex(false, @"Local\BetterRTNW");
        Assert.True(running.WaitOne(0));
        try
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            start.ArgumentList.Add("--skip-update");
            using var copy = Process.Start(start)!;
            copy.StandardInput.Close();
            var output = copy.StandardOutput.ReadToEnd();
            copy.WaitForExit();

            Assert.Equal(3, copy.ExitCode);
            Assert.Contains("BetterRTNW is already running.", output);
        }
        finally
        {
            running.ReleaseMutex();
        }
    }

    [Fact]
    public void SelfTestPassesWithTheFolderDialog() => Assert.Equal(0, SelfTest.Run());
}
