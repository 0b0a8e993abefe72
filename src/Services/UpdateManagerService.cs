/*
 * Downloads a replacement executable next to the running app and later swaps it in through a batch
 * script that waits for this process to exit. CheckAndDownloadUpdateAsync streams the file to a
 * .tmp path, rejects it if it is too small, and renames it to TorlaVan.new.exe.
 * ApplyUpdateAndRestart then copies that file over TorlaVan.exe, and it shuts the app down even
 * when there is nothing to apply. Version checks compare against the executing assembly version
 * cut to three parts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using TorlaVan.Models;

namespace TorlaVan.Services
{
    public class UpdateManagerService
    {
        /// <summary>
        /// One client per service instance. The handler bypasses any system proxy, and requests
        /// carry a fixed User-Agent.
        /// </summary>
        private readonly HttpClient _httpClient;

        public UpdateManagerService()
        {
            var handler = new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null
            };
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(3)
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "TorlaVan-DesktopClient/1.0");
        }

        public static Version CurrentVersion
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v == null)
                {
                    return new Version(1, 0, 0);
                }
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        /// <summary>
        /// "v1.2.0" is trimmed to "1.2.0" and compared directly. A parsed "2.3" keeps Build -1 and
        /// is therefore lower than a current 2.3.0, so it is not newer.
        /// </summary>
        public static bool IsNewerVersion(string serverVersionStr)
        {
            if (string.IsNullOrWhiteSpace(serverVersionStr))
            {
                return false;
            }

            string cleanVersion = serverVersionStr.Trim().TrimStart('v', 'V');
            if (Version.TryParse(cleanVersion, out var serverV))
            {
                return serverV > CurrentVersion;
            }

            // پشتیبانی از فرمت v1 یا v2
            var parts = cleanVersion.Split('.');
            // Version.TryParse needs at least two parts, so a bare "2" fails above and is compared
            // here as 2.0.0.
            if (parts.Length == 1 && int.TryParse(parts[0], out int majorOnlyInt))
            {
                return new Version(majorOnlyInt, 0, 0) > CurrentVersion;
            }

            return false;
        }

        public async Task<bool> CheckAndDownloadUpdateAsync(AppConfigResponse config)
        {
            if (config == null || !config.UpdateAvailable || string.IsNullOrWhiteSpace(config.UpdateUrl))
            {
                return false;
            }

            if (!IsNewerVersion(config.LatestVersion) && !config.UpdateAvailable)
            {
                return false;
            }

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string newExePath = Path.Combine(baseDir, "TorlaVan.new.exe");
                string tempFilePath = Path.Combine(baseDir, "TorlaVan.new.tmp");

                // Removes leftovers of an interrupted download. If the delete fails, File.Create
                // below truncates the file anyway.
                if (File.Exists(tempFilePath))
                {
                    try
                    {
                        File.Delete(tempFilePath);
                    }
                    catch { }
                }

                // ResponseHeadersRead lets the body be copied straight into the file without first
                // buffering the whole download in memory.
                using (var response = await _httpClient.GetAsync(config.UpdateUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return false;
                    }

                    using (var remoteStream = await response.Content.ReadAsStreamAsync())
                    using (var localFileStream = File.Create(tempFilePath))
                    {
                        await remoteStream.CopyToAsync(localFileStream);
                    }

                    // بررسی سلامت فایل: فایل اجرایی ویندوز PE (.NET) باید حداقل چند صد کیلوبایت حجم داشته باشد.
                    // اگر فایل کمتر از ۵۰ کیلوبایت باشد، یقیناً فایل خراب یا صفحه خطای HTML است.
                    var fileInfo = new FileInfo(tempFilePath);
                    if (fileInfo.Length < 51200) // 50 KB
                    {
                        try { File.Delete(tempFilePath); } catch { }
                        return false;
                    }

                    // The rename happens only after the size check, so TorlaVan.new.exe never
                    // holds a partial or rejected download. File.Move does not overwrite, so an
                    // old copy is removed first. If that delete fails, Move throws and the method
                    // returns false.
                    if (File.Exists(newExePath))
                    {
                        try { File.Delete(newExePath); } catch { }
                    }
                    File.Move(tempFilePath, newExePath);

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing but shut down when no downloaded executable is present.
        /// </summary>
        public void ApplyUpdateAndRestart()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string newExePath = Path.Combine(baseDir, "TorlaVan.new.exe");

                if (!File.Exists(newExePath))
                {
                    return;
                }

                string mainExePath = Path.Combine(baseDir, "TorlaVan.exe");
                string batchPath = Path.Combine(Path.GetTempPath(), "TorlaVan_Updater.bat");
                // The script polls tasklist every second until this PID is gone, copies the new
                // executable over TorlaVan.exe, deletes the new file, starts the app and then
                // deletes itself.
                int currentPid = Environment.ProcessId;

                string batchContent = $@"@echo off
chcp 65001 >nul
setlocal
:wait_process
tasklist /fi ""PID eq {currentPid}"" 2>nul | find ""{currentPid}"" >nul
if %ERRORLEVEL% equ 0 (
    timeout /t 1 /nobreak >nul
    goto wait_process
)
if exist ""{newExePath}"" (
    copy /y ""{newExePath}"" ""{mainExePath}"" >nul
    del /f /q ""{newExePath}"" >nul
)
start """" ""{mainExePath}""
del ""%~f0"" >nul 2>&1
";

                // The file is written as UTF-8 without a byte-order mark, so "@echo off" is the
                // first thing cmd reads, and chcp 65001 lets non-ASCII paths in the script be read
                // correctly.
                File.WriteAllText(batchPath, batchContent, new System.Text.UTF8Encoding(false));

                // The "runas" verb asks for elevation and needs UseShellExecute. If the user
                // declines, Process.Start throws, the catch ignores it, and the app still exits
                // without updating.
                var psi = new ProcessStartInfo
                {
                    FileName = batchPath,
                    WorkingDirectory = baseDir,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process.Start(psi);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally block always runs, including on the early return, so the app exits
                // whether or not the script started. Shutdown is marshalled to the UI thread
                // through the dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    System.Windows.Application.Current.Shutdown();
                });
            }
        }
    }
}
