/*
 * Uninstalls AudioSwitch from the folder this executable runs in. It first checks that
 * AudioSwitch.exe is present, then asks for confirmation unless "--yes" is passed. It ends running
 * copies started from that exact path and removes the per-user Run entry only if that entry points
 * at the same exe. The uninstaller sits in that folder itself, so a hidden PowerShell process does
 * the file deletion after a two-second wait, which lets this process exit first. Each cleanup step
 * catches its own errors so that later steps still run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AudioSwitchUninstall
{
    internal static class Program
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "GameAudioSwitch";

        [STAThread]
        private static int Main(string[] args)
        {
            // The flag matches only as a whole argument with exact case.
            bool skipPrompt = Array.IndexOf(args, "--yes") >= 0;
            string installDir = AppDomain.CurrentDomain.BaseDirectory;
            string exePath = Path.Combine(installDir, "AudioSwitch.exe");

            if (!File.Exists(exePath))
            {
                MessageBox.Show(
                    "没有找到 AudioSwitch.exe。\n请把卸载程序放在软件目录中再运行。",
                    "卸载",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                // Exit code 1 is returned only when the exe is missing; declining the prompt
                // returns 0.
                return 1;
            }

            if (!skipPrompt)
            {
                DialogResult answer = MessageBox.Show(
                    "确定要完全删除这个软件吗？\n\n将删除：\n" + installDir + "\n目录中的软件文件，并移除开机启动项。",
                    "卸载确认",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (answer != DialogResult.Yes)
                {
                    return 0;
                }
            }

            try
            {
                foreach (Process process in Process.GetProcessesByName("AudioSwitch"))
                {
                    try
                    {
                        // Reading MainModule can throw for processes this one cannot inspect, and
                        // the inner catch skips only that process.
                        if (process.MainModule.FileName.Equals(exePath, StringComparison.OrdinalIgnoreCase))
                        {
                            process.Kill();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    if (key != null)
                    {
                        string current = key.GetValue(ValueName) as string;
                        // A substring test lets a quoted path followed by arguments still match,
                        // while an entry that points at another copy is left alone.
                        if (current != null &&
                            current.IndexOf(exePath, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            key.DeleteValue(ValueName, false);
                        }
                    }
                }
            }
            catch
            {
            }

            string escapedDir = installDir.Replace("'", "''");
            // The folder removal has no -Recurse, so it succeeds only if the listed files were all
            // that the folder held.
            string command =
                "Start-Sleep -Seconds 2; " +
                "$d='" + escapedDir + "'; " +
                "$files=@('AudioSwitch.exe','config.xml','使用说明.md','游戏音频切换助手-v1.0.zip','Uninstall.exe'); " +
                "foreach($f in $files){ Remove-Item -LiteralPath (Join-Path $d $f) -Force -ErrorAction SilentlyContinue }; " +
                "Remove-Item -LiteralPath $d -Force -ErrorAction SilentlyContinue";
            // -EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // quotes and non-ASCII file names need no shell escaping.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(
                    "powershell.exe",
                    "-NoProfile -WindowStyle Hidden -EncodedCommand " + encoded);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Started from the install folder, PowerShell would inherit it as its working
                // directory, which holds the folder in use so it could not be removed.
                psi.WorkingDirectory = Path.GetTempPath();
                Process.Start(psi);
            }
            catch
            {
            }

            // The method returns 0 whether or not PowerShell started.
            return 0;
        }
    }
}
