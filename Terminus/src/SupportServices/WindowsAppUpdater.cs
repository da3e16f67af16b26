/*
 * Updates the Windows install in place: the zip is downloaded into a fixed temp folder and
 * extracted, and a batch script written beside it is launched with the install folder, extracted
 * folder, executable name and this process id before the app quits. The script polls until that
 * process id is gone, copies the extracted files over the install folder and starts the executable
 * again. The APK method does nothing on this platform.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Maui.Controls;

namespace Terminus.SupportServices;

public sealed class WindowsAppUpdater : IAppUpdater
{
    public Task DownloadAndInstallApk(string url, IProgress<double> progress) => Task.CompletedTask;

    public async Task DownloadAndInstallWindowsZipAsync(string zipUrl, IProgress<double> progress)
    {
        var tempRoot = Path.Combine(Path.GetTempPath(), "TerminusUpdate");
        Directory.CreateDirectory(tempRoot);
        var zipPath = Path.Combine(tempRoot, "package.zip");
        var extractPath = Path.Combine(tempRoot, "extracted");

        // Cleared first because ZipFile.ExtractToDirectory without an overwrite flag throws when a
        // file already exists, as it would after an earlier update.
        if (Directory.Exists(extractPath)) Directory.Delete(extractPath, recursive: true);

        await DownloadWithProgressAsync(zipUrl, zipPath, progress);
        ZipFile.ExtractToDirectory(zipPath, extractPath);

        var currentExePath = Process.GetCurrentProcess().MainModule!.FileName;
        var appDir         = Path.GetDirectoryName(currentExePath)!;
        var exeName        = Path.GetFileName(currentExePath)!;
        var appPid         = Environment.ProcessId;

        var cmdPath = Path.Combine(tempRoot, "update.cmd");
        File.WriteAllText(cmdPath, BuildUpdateCmd());
        
        // A probe write decides elevation: if the install folder rejects it, the runas verb
        // requests administrator rights, which needs UseShellExecute.
        var needsAdmin = !CanWriteToDirectory(appDir);

        Process.Start(new ProcessStartInfo
        {
            FileName = cmdPath,
            Arguments = $"\"{appDir}\" \"{extractPath}\" \"{exeName}\" {appPid}",
            UseShellExecute = true,
            WorkingDirectory = tempRoot,
            Verb = needsAdmin ? "runas" : null 
        });

        await Task.Delay(300);
        Application.Current?.Quit();
    }

    private static async Task DownloadWithProgressAsync(string url, string dest, IProgress<double>? progress)
    {
        using var http = new HttpClient();
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();

        // Progress is a fraction from 0 to 1: with 1,000,000 bytes announced, the first full
        // buffer reports 0.08192; without a length only a final 1.0 is reported.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        using var stream = await resp.Content.ReadAsStreamAsync();
        using var file = File.Create(dest);

        var buffer = new byte[81920];
        long readTotal = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            readTotal += read;
            if (total > 0) progress?.Report((double)readTotal / total);
        }
        if (total <= 0) progress?.Report(1.0);
    }

    private static string BuildUpdateCmd() => @"
@echo off
setlocal enabledelayedexpansion
set TARGET=%~1
set SOURCE=%~2
set EXE=%~3
set PID=%~4

:wait
tasklist /FI ""PID eq %PID%"" | find /I ""%PID%"" >nul
if %ERRORLEVEL%==0 ( timeout /t 1 >nul & goto wait )

xcopy ""%SOURCE%\*"" ""%TARGET%\"" /E /Y /I /Q >nul

start """" ""%TARGET%\%EXE%""
exit /b 0
";

    private static bool CanWriteToDirectory(string dir)
    {
        try
        {
            var p = Path.Combine(dir, $"__wtest_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(p, "x");
            File.Delete(p);
            return true;
        }
        catch { return false; }
    }
}
