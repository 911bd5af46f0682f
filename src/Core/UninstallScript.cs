/*
 * Builds a PowerShell script that waits for the launcher to exit, deletes its exe and removes the
 * now-empty root folder, with helpers for quoting and encoding.
 */
namespace BrileVel.Core
{
    /// <summary>
    /// Self-delete script: wait for the launcher, remove the exe, then remove the root folder if it is empty.
    /// </summary>
    public static class UninstallScript
    {
        public const int WaitSeconds = 60;

        public static string Build(int launcherPid, string exePath, string rootDir)
        {
            // Deletion is retried up to 20 times, 500 ms apart. Directory.Delete without recursion
            // removes the folder only when it is empty.
            return "$ErrorActionPreference='SilentlyContinue'\n" +
                   $"Wait-Process -Id {launcherPid} -Timeout {WaitSeconds}\n" +
                   $"for ($i = 0; $i -lt 20; $i++) {{ " +
                   $"Remove-Item -LiteralPath {Quote(exePath)} -Force; " +
                   $"if (-not (Test-Path -LiteralPath {Quote(exePath)})) {{ break }}; " +
                   $"Start-Sleep -Milliseconds 500 }}\n" +
                   $"try {{ [System.IO.Directory]::Delete({Quote(rootDir)}) }} catch {{ }}\n";
        }

        public static string Encode(string script)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        }

        public static string Quote(string s)
        {
            // Single quotes are doubled, which is how a single-quoted PowerShell string escapes
            // them.
            return "'" + (s ?? string.Empty).Replace("'", "''") + "'";
        }
    }
}
