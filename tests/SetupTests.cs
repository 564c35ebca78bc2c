using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>Setup.exe /verify, started as its users start it: mono Setup.exe /verify FILE.</summary>
public class SetupTests
{
    // The test dll sits in tests/bin/Debug/net48; CodeBase keeps that place when the runner shadow-copies.
    static readonly string Top = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(SetupTests).Assembly.CodeBase).LocalPath), "..", "..", "..", ".."));
    static readonly string SetupExe = Path.Combine(Top, "Setup", "bin", "Debug", "net48", "Setup.exe");

    static Process Start(string file, string arguments) =>
        Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true });

    static Process Verify(string file) => Start("mono", "\"" + SetupExe + "\" /verify \"" + file + "\"");

    static int Exit(Process process)
    {
        using (process)
        {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    [Fact]
    public void VerifyAcceptsTheEmbeddedAppAndRejectsAnyOtherFile()
    {
        byte[] app = File.ReadAllBytes(Path.Combine(Top, "GarneViaStudio", "bin", "Debug", "net48", "GarneViaDesktop.exe"));
        using (var box = new Sandbox())
        {
            Assert.Equal(0, Exit(Verify(box.WriteBytes("same.exe", app))));
            app[app.Length / 2] ^= 1;
            Assert.Equal(2, Exit(Verify(box.WriteBytes("changed.exe", app))));
            Assert.Equal(2, Exit(Verify(box.WriteBytes("short.exe", new byte[app.Length - 1]))));
        }
    }

    [Fact]
    public void VerifyOfMissingFileShowsErrorBoxAndExitsOne()
    {
        // The error MessageBox carries no _NET_WM_PID under Mono, so it is found by its exact title
        // and closed with Return sent to that window (there is no window manager to give it focus).
        bool closed = false;
        using (Process setup = Verify(Path.Combine(Path.GetTempPath(), "garnevia-missing-" + Guid.NewGuid().ToString("N") + ".exe")))
        {
            for (int tries = 0; tries < 60 && !setup.WaitForExit(1000); tries++)
            {
                Process xdotool = Start("xdotool", "search --name \"^GarneVia Code$\" key --window %1 Return");
                xdotool.StandardError.ReadToEnd();
                closed |= Exit(xdotool) == 0;
            }
            Assert.True(setup.HasExited);
            Assert.True(closed);
            Assert.Equal(1, setup.ExitCode);
        }
    }
}
