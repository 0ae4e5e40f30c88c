using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Syvivel.Models;

namespace Syvivel.Plugin.CertificateManagers.Migration
{
    internal static class MigrationScripts

    {
        /// <summary>
        /// In a PowerShell single-quoted string only ' needs escaping, by doubling. For example,
        /// it's becomes 'it''s', and null becomes ''.
        /// </summary>
        private static string PowerShellQuote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";
        /// <summary>
        /// Keeps the header on one line so it cannot run past the script's comment line.
        /// </summary>
        private static string SingleLine(string text) => string.Join(" ", (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));

        /// <summary>
        /// Writes a PowerShell task that runs a command through the system shell, passes its output on and fails when
        /// the command exits with a non-zero code.
        /// </summary>
        public static string WriteCommandTask(string path, string header, string command, System.Collections.Generic.IEnumerable<(string name, string value)> environment)
        {
            // The value goes inside [string]( ) unquoted, so it is evaluated as a PowerShell
            // expression. A literal must arrive already quoted.
            string setEnvironment = string.Join("\n", environment.Select(e => $"$psi.EnvironmentVariables[{PowerShellQuote(e.name)}] = [string]({e.value})"));
            // Standard output and error are both read asynchronously before WaitForExit, so a full
            // pipe cannot stall the child.
            string content = $@"# {SingleLine(header)}
param($result)

$item = $result.ManagedItem
$command = {PowerShellQuote(command)}

$psi = New-Object System.Diagnostics.ProcessStartInfo
if ($IsLinux -or $IsMacOS) {{
    $psi.FileName = '/bin/sh'
    # as separate arguments: joined into one string, backslashes in the command would need the escaping of a Windows
    # command line, which is not what the shell reads
    $psi.ArgumentList.Add('-c')
    $psi.ArgumentList.Add($command)
}} else {{
    $psi.FileName = 'cmd.exe'
    $psi.Arguments = '/c ' + $command
}}
$psi.UseShellExecute = $false
$psi.RedirectStandardOutput = $true
$psi.RedirectStandardError = $true
{setEnvironment}

$process = [System.Diagnostics.Process]::Start($psi)
$output = $process.StandardOutput.ReadToEndAsync()
$errors = $process.StandardError.ReadToEndAsync()
$process.WaitForExit()

if ($output.Result) {{ Write-Output $output.Result }}
if ($process.ExitCode -ne 0) {{ throw ""$command exited with code $($process.ExitCode). $($errors.Result)"" }}
";
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Unlike PlannedPath, this also creates the directory.
        /// </summary>
        public static string WrapperPath(string tool, string itemName, string name, string extension)
        {
            string path = PlannedPath(tool, itemName, name, extension);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>
        /// The place a migrated command's file will be written, without creating its directory.
        /// </summary>
        public static string PlannedPath(string tool, string itemName, string name, string extension)
        {
            string directory = Path.Combine(EnvironmentUtil.EnsuredAppDataPath(null, true), "scripts", "migrated");
            // Every character other than a letter, digit, '-', '.' or '_' becomes '_'. For
            // example, "a-my site-b" becomes "a-my_site-b", so different names can map to the same
            // file.
            string safe = string.Concat($"{tool}-{itemName}-{name}".Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_'));
            return Path.Combine(directory, safe + extension);
        }

        /// <summary>
        /// Writes a DNS hook that runs a source's own command line with the given environment.
        /// </summary>
        public static string WriteDnsHook(string pathWithoutExtension, string header, string command, System.Collections.Generic.IEnumerable<(string name, string value)> environment)
        {
            string path;
            var content = new System.Text.StringBuilder();
            if (OperatingSystem.IsWindows())
            {
                path = pathWithoutExtension + ".cmd";
                // %~1 drops surrounding quotes, and a leading "*." is cut from a wildcard
                // identifier.
                content.Append($"@echo off\r\nrem {SingleLine(header)}\r\nsetlocal\r\nset \"IDENTIFIER=%~1\"\r\nif \"%IDENTIFIER:~0,2%\"==\"*.\" set \"IDENTIFIER=%IDENTIFIER:~2%\"\r\nset \"RECORD=%~2\"\r\nset \"VALUE=%~3\"\r\n");
                foreach ((string name, string value) in environment)
                {
                    // $IDENTIFIER, $RECORD and $VALUE in a value become the batch variables set
                    // above.
                    content.Append($"set \"{name}={value.Replace("$IDENTIFIER", "%IDENTIFIER%").Replace("$RECORD", "%RECORD%").Replace("$VALUE", "%VALUE%")}\"\r\n");
                }
                // the command's own exit code is passed up to the caller
                content.Append($"{command}\r\nexit /b %ERRORLEVEL%\r\n");
            }
            else
            {
                path = pathWithoutExtension + ".sh";
                // `exec` is what gives the shell's own exit code to the caller instead of reporting success;
                // the variables are exported and the arguments passed on, as the Windows hook's command gets them
                content.Append($"#!/bin/sh\n# {SingleLine(header)}\nIDENTIFIER=\"${{1#\\*.}}\"\nRECORD=\"$2\"\nVALUE=\"$3\"\nexport IDENTIFIER RECORD VALUE\n");
                foreach ((string name, string value) in environment)
                {
                    // Double quotes let $IDENTIFIER, $RECORD and $VALUE in a value expand from the
                    // variables set above.
                    content.Append($"{name}=\"{value}\"\nexport {name}\n");
                }
                // Each ' becomes '\'' to close the quote, add a literal quote and reopen. For
                // example, echo 'a' becomes 'echo '\''a'\'''.
                content.Append($"exec /bin/sh -c '{command.Replace("'", "'\\''")}' sh \"$@\"\n");
            }
            File.WriteAllText(path, content.ToString());
            if (!OperatingSystem.IsWindows())
            {
                // Mode 0750: the owner reads, writes and runs the hook, the group reads and runs
                // it, and others get nothing.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute);
            }
            return path;
        }
    }
}
