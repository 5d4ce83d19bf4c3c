/*
 * Each test copies the built Uninstall.exe into a fresh temp folder, often starts a copy of
 * /bin/sleep named AudioSwitch.exe there and sets the per-user Run value GameAudioSwitch, then
 * runs the uninstaller under Mono. It checks the exit code, whether the sleeping process lives,
 * the Run value and which files remain. Dialog answers come from xdotool key presses, or none when
 * --yes is passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class UninstallTests
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string Folder(string name)
    {
        // Format "N" appends 32 hex digits, so repeated or odd prefixes still give distinct
        // folders.
        string dir = Path.GetTempPath() + name + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(dir);
        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "/Uninstall.exe", dir + "/Uninstall.exe");
        return dir;
    }

    // Mono names a process after its file, so a native program copied as AudioSwitch.exe stands in for the app.
    private static Process StartApp(string dir)
    {
        File.Copy("/bin/sleep", dir + "/AudioSwitch.exe");
        return Process.Start(dir + "/AudioSwitch.exe", "60");
    }

    // Presses keys into the dialog until the uninstaller exits.
    private static int Run(string dir, string args, string keys)
    {
        Process p = Process.Start(new ProcessStartInfo("mono", "\"" + dir + "/Uninstall.exe\" " + args)
        {
            UseShellExecute = false,
            RedirectStandardInput = true
        });
        // Closing standard input at once means any read by the uninstaller gets end of input
        // instead of blocking.
        p.StandardInput.Close();
        // Keys are resent each second for up to 60 seconds, so a dialog that opens late still gets
        // them.
        for (int i = 0; i < 60 && !p.WaitForExit(1000); i++)
        {
            Process.Start("xdotool", "key " + keys).WaitForExit();
        }
        return p.ExitCode;
    }

    // Mono writes a key out on Flush and caches it for the life of an AppDomain, so a fresh domain reads it.
    private static void SetRunValue(string value)
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
        {
            key.SetValue("GameAudioSwitch", value);
            key.Flush();
        }
    }

    private static object RunValue()
    {
        AppDomain domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.BaseDirectory, null, false);
        // GetValue returns null when the name is absent, which the tests read as the startup entry
        // being removed.
        domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("value", Registry.CurrentUser.OpenSubKey(RunKeyPath).GetValue("GameAudioSwitch")));
        object value = domain.GetData("value");
        AppDomain.Unload(domain);
        return value;
    }

    private static void WaitGone(string path)
    {
        // Polls up to 60 times at 500 ms, about 30 seconds, and returns either way, so the caller
        // still asserts.
        for (int i = 0; i < 60 && (File.Exists(path) || Directory.Exists(path)); i++)
        {
            Thread.Sleep(500);
        }
    }

    [Fact]
    public void OutsideTheInstallFolderRemovesNothing()
    {
        string dir = Folder("none");
        // With no app in the folder, the expected exit code is 1 and Uninstall.exe must stay.
        Assert.Equal(1, Run(dir, "", "Return"));
        Assert.True(File.Exists(dir + "/Uninstall.exe"));
    }

    [Fact]
    public void AnsweringNoRemovesNothing()
    {
        string dir = Folder("no");
        Process app = StartApp(dir);
        SetRunValue(dir + "/AudioSwitch.exe");
        // Tab before Return picks the dialog's second button; exit code 0 then must leave the app,
        // both files and the Run value alone.
        Assert.Equal(0, Run(dir, "", "Tab Return"));
        Thread.Sleep(5000);
        Assert.False(app.HasExited);
        Assert.Equal(2, Directory.GetFiles(dir).Length);
        Assert.NotNull(RunValue());
    }

    [Fact]
    public void YesRemovesTheAppItsStartupAndFolder()
    {
        // The prefix puts an apostrophe and a trailing space in the path, with a non-ASCII file
        // name and a quoted Run value below.
        string dir = Folder("it's ");
        Process app = StartApp(dir);
        File.WriteAllText(dir + "/使用说明.md", "");
        File.WriteAllText(dir + "/config.xml", "");
        SetRunValue("\"" + dir + "/AudioSwitch.exe\"");
        Assert.Equal(0, Run(dir, "--yes", ""));
        Assert.True(app.WaitForExit(5000));
        Assert.Null(RunValue());
        WaitGone(dir);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void YesLeavesAnotherCopyAndTheUsersFiles()
    {
        string dir = Folder("keep");
        string other = Folder("other");
        StartApp(dir);
        Process otherApp = StartApp(other);
        SetRunValue(other + "/AudioSwitch.exe");
        File.WriteAllText(dir + "/notes.txt", "");
        Assert.Equal(0, Run(dir, "--yes", ""));
        // Only Uninstall.exe is awaited, then two more seconds pass before the other copy, its Run
        // value and the leftover notes.txt are checked.
        WaitGone(dir + "/Uninstall.exe");
        Thread.Sleep(2000);
        Assert.False(otherApp.HasExited);
        Assert.Equal(other + "/AudioSwitch.exe", RunValue());
        Assert.Equal(new[] { dir + "/notes.txt" }, Directory.GetFiles(dir));
    }
}
