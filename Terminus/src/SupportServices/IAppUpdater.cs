// The app updater's contract: download a new build and install it (WindowsAppUpdater implements it).
namespace Terminus.SupportServices;

public interface IAppUpdater
{
    Task DownloadAndInstallApk(string url, IProgress<double> progress);
    Task DownloadAndInstallWindowsZipAsync(string zipUrl, IProgress<double> progress);
}
