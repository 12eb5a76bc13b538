using System.IO;
using System.Net.Http;
using FreeJackLauncher.Helpers;
using FreeJackLauncher.Models;
using FreeJackLauncher.Services;

namespace FreeJackLauncher.ViewModels
{
    /// <summary>
    /// The main window: loads the settings, registers the install, patches the game folder the exe
    /// runs from and writes the game's two config files after every patch run.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        private readonly string _gameRoot = AppContext.BaseDirectory;

        public LauncherSettings Settings { get; }
        public ControllerConfigViewModel Controls { get; }
        public AsyncRelayCommand UpdateCommand { get; }

        private string _status = "";
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>Percent of the current download, 0..100.</summary>
        private double _progress;
        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public MainViewModel()
        {
            Settings = SettingsService.Load(_gameRoot);
            RegistrationService.WriteAllKeys(_gameRoot);
            Controls = new ControllerConfigViewModel(Settings.Controller);
            UpdateCommand = new AsyncRelayCommand(UpdateAsync);
        }

        private async Task UpdateAsync()
        {
            try
            {
                using var patcher = new PatcherService(_gameRoot, Settings.PatchUrl);
                Status = "Checking for updates...";
                Progress = 0;
                var manifest = await patcher.FetchManifestAsync();
                if (manifest == null)
                {
                    Status = "The patch server could not be reached.";
                    return;
                }

                if (manifest.Launcher != null && await SelfUpdateService.CheckAsync(manifest.Launcher))
                {
                    // ApplyAsync ends the process once the new exe is verified.
                    await SelfUpdateService.ApplyAsync(Settings.PatchUrl, manifest.Launcher,
                        new Progress<SelfUpdateService.DownloadProgress>(p =>
                        {
                            Status = $"Updating the launcher: {p.BytesDownloaded / 1024} KB";
                            Progress = p.TotalBytes > 0 ? p.BytesDownloaded * 100.0 / p.TotalBytes.Value : 0;
                        }));
                }

                var outdated = await patcher.GetOutdatedFilesAsync(manifest);
                await patcher.DownloadFilesAsync(outdated, new Progress<PatchProgress>(p =>
                {
                    Status = $"Downloading {p.FileName} ({p.Current}/{p.Total})";
                    Progress = p.BytesTotal > 0 ? p.BytesDownloaded * 100.0 / p.BytesTotal : 0;
                }));
                Status = outdated.Count == 0 ? "The game is up to date." : $"Updated {outdated.Count} files.";
                Progress = 100;
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidDataException)
            {
                Status = "Update failed: " + ex.Message;
            }
            finally
            {
                // Every boot: a patch may have replaced ServerConfig.xml. Each file is written only
                // where the game has it: a missing ServerConfig.xml or Bin folder is left alone.
                ServerConfigWriter.Write(_gameRoot, Settings.ServerIp, Settings.ServerPort);
                if (Directory.Exists(Path.Combine(_gameRoot, "Bin")))
                    ProxySettingsWriter.Write(_gameRoot, Settings);
            }
        }

        public void SaveSettings() => SettingsService.Save(_gameRoot, Settings);
    }
}
