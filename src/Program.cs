/*
 * Runs a launcher that compares a published release manifest with the installed version.json and
 * then either starts the bundled game or downloads, verifies and stages an update package. Main
 * sends the --apply-update argument to UpdateWorker.Apply; otherwise a named mutex allows only one
 * launcher window. LauncherWindow drives the flow from its Shown and retry events.
 * DownloadManifestAsync fetches the manifest, ManifestValidator.Validate checks it and returns the
 * published version, and InstalledRelease.ReadVersion returns the installed one. When the
 * published version is newer, the package is resumed into a partial file, hashed, renamed and
 * extracted, and a copy of the launcher is started with --source, --target and --pid before the
 * window closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Welretec.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// DownloadAndBeginUpdateAsync passes this as the first argument to the copied executable.
        /// Main matches it anywhere in the argument list and ignores case.
        /// </summary>
        internal const string ApplyUpdateArgument = "--apply-update";

        /// <summary>
        /// Windows Forms and MessageBox need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] arguments)
        {
            // This is checked before the mutex is taken, so the copied process is not turned away
            // by the singleton check while the launcher that started it is still exiting.
            if (arguments.Contains(ApplyUpdateArgument, StringComparer.OrdinalIgnoreCase))
            {
                return UpdateWorker.Apply(arguments);
            }

            // Sets TLS 1.2 for every HTTP connection in the process; it must be set before any
            // request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool createdNew;
            // Only the first process to create this mutex name gets createdNew set to true. A
            // second launcher shows a message and exits with code 0.
            using (var singleton = new Mutex(true, "WelretecAILauncherSingleton", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Welretec AI 已经在启动或运行。", "Welretec AI", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                Application.Run(new LauncherWindow());
                // Keeps a reference to the mutex until Application.Run returns, so it is not
                // collected while the window is open.
                GC.KeepAlive(singleton);
                return 0;
            }
        }
    }

    /// <summary>
    /// Fixed-size dialog that runs the check, then either updates or launches. Each await in the
    /// flow resumes on the UI thread, by default or through ConfigureAwait(true), so the controls
    /// can be updated directly after it.
    /// </summary>
    internal sealed class LauncherWindow : Form
    {
        private const string ManifestUrl = "https://www.updates.example/downloads/release.json";
        internal const string WebsiteHost = "www.updates.example";
        /// <summary>
        /// ManifestTimeout limits the whole manifest request. The next two limits apply to the
        /// response headers of each download attempt and to each single read, so a slow transfer
        /// that keeps moving never times out as a whole.
        /// </summary>
        private static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan ResponseHeaderTimeout = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DownloadReadTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// This is the number of attempts per run of the flow. Pressing Retry starts a fresh set,
        /// which resumes from the partial file left on disk.
        /// </summary>
        private const int MaximumDownloadAttempts = 8;
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;
        private readonly Button retryButton;
        /// <summary>
        /// Stops the Shown handler and the retry button from starting overlapping flows. It is
        /// cleared in the finally block.
        /// </summary>
        private bool running;

        public LauncherWindow()
        {
            Text = "Welretec AI";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(520, 190);
            BackColor = Color.White;

            var titleLabel = new Label
            {
                AutoSize = false,
                Text = "Welretec AI",
                Font = new Font("Segoe UI", 22F, FontStyle.Bold),
                ForeColor = Color.FromArgb(64, 126, 255),
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(20, 20, 480, 45)
            };
            statusLabel = new Label
            {
                AutoSize = false,
                Text = "正在准备启动…",
                Font = new Font("Microsoft YaHei UI", 10F),
                ForeColor = Color.FromArgb(70, 70, 70),
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(30, 72, 460, 28)
            };
            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25,
                Bounds = new Rectangle(50, 108, 420, 18)
            };
            retryButton = new Button
            {
                Text = "重试",
                Visible = false,
                Bounds = new Rectangle(210, 140, 100, 32)
            };
            // Retry reruns the whole flow, manifest fetch included, not just the download.
            retryButton.Click += async (sender, e) => await RunLaunchFlowAsync();

            Controls.AddRange(new Control[] { titleLabel, statusLabel, progressBar, retryButton });
            // The flow starts on Shown rather than in the constructor, so the window is already
            // visible before the first await.
            Shown += async (sender, e) => await RunLaunchFlowAsync();
        }

        /// <summary>
        /// Any exception from any step lands in the single catch: manifest fetch, validation,
        /// download, hashing, extraction or game start. The catch stops the marquee and shows
        /// Retry. Both success paths close the window, which ends Application.Run in Main.
        /// </summary>
        private async Task RunLaunchFlowAsync()
        {
            if (running)
            {
                return;
            }

            running = true;
            retryButton.Visible = false;
            // Restores the marquee, because an earlier failed run may have left the bar in Blocks
            // or Continuous style.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 25;

            try
            {
                SetStatus("正在检查版本更新…");
                ReleaseManifest manifest = await DownloadManifestAsync();
                // A missing or unreadable version.json reads as 0.0.0, so any valid published
                // version counts as newer and starts an update.
                Version installedVersion = InstalledRelease.ReadVersion(AppContext.BaseDirectory);
                // Validate throws on a non-mandatory or malformed manifest, and this aborts the
                // launch even when no update is needed.
                Version publishedVersion = ManifestValidator.Validate(manifest);

                // Version treats unset parts as -1, so 1.2.0 compares greater than 1.2 and causes
                // an update. Equal versions fall through to starting the game.
                if (publishedVersion > installedVersion)
                {
                    await DownloadAndBeginUpdateAsync(manifest, publishedVersion);
                    // The update path closes the window itself; returning here skips StartGame.
                    return;
                }

                SetStatus("当前已是最新版本，正在进入游戏…");
                StartGame();
                Close();
            }
            catch (Exception error)
            {
                SetStatus("启动前检查失败：" + error.Message);
                progressBar.Style = ProgressBarStyle.Blocks;
                progressBar.Value = 0;
                retryButton.Visible = true;
            }
            finally
            {
                running = false;
            }
        }

        /// <summary>
        /// HTTP errors, non-success status codes (GetStringAsync throws on these), timeouts and
        /// JSON errors all propagate to the caller's catch. Only a literal null result is turned
        /// into an exception here.
        /// </summary>
        private static async Task<ReleaseManifest> DownloadManifestAsync()
        {
            using (var client = new HttpClient { Timeout = ManifestTimeout })
            {
                client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("WelretecLauncher", "1.0"));
                string json = await client.GetStringAsync(ManifestUrl);
                var serializer = new JavaScriptSerializer();
                ReleaseManifest manifest = serializer.Deserialize<ReleaseManifest>(json);
                if (manifest == null)
                {
                    throw new InvalidOperationException("服务器返回了空的版本清单。 ");
                }

                return manifest;
            }
        }

        /// <summary>
        /// Reuses a package.zip that was already downloaded for this version if its hash still
        /// matches. Otherwise it downloads to a partial file, verifies it and renames it. In this
        /// method, package.zip is only created by renaming a partial file whose hash matched.
        /// </summary>
        private async Task DownloadAndBeginUpdateAsync(ReleaseManifest manifest, Version publishedVersion)
        {
            string localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Uses one folder per version under local application data, for example Updates\1.4.0.
            // Version.ToString writes only the parts that were given.
            string updateRoot = Path.Combine(localApplicationData, "WelretecAI", "Updates", publishedVersion.ToString());
            Directory.CreateDirectory(updateRoot);
            string zipPath = Path.Combine(updateRoot, "package.zip");
            // The expected hash is part of the partial file's name. A manifest with a different
            // hash for the same version therefore starts a new partial file instead of appending
            // to bytes from the other package.
            string partialPath = Path.Combine(updateRoot, "package." + manifest.Sha256.ToLowerInvariant() + ".zip.downloading");
            string stagingPath = Path.Combine(updateRoot, "staging");
            // Staging is cleared on every run because ExtractToDirectory throws when a file it
            // extracts already exists.
            TryDeleteDirectory(stagingPath);

            bool packageIsValid = false;
            if (File.Exists(zipPath))
            {
                SetStatus("正在检查已下载的更新文件…");
                // The comparison ignores case because CalculateSha256Async returns lower-case hex
                // while the manifest may use upper case.
                packageIsValid = string.Equals(await CalculateSha256Async(zipPath).ConfigureAwait(true), manifest.Sha256, StringComparison.OrdinalIgnoreCase);
                if (!packageIsValid)
                {
                    TryDeleteFile(zipPath);
                }
            }

            if (!packageIsValid)
            {
                SetStatus("发现新版本 " + publishedVersion + "，正在下载…");
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
                // ConfigureAwait(true) resumes on the UI thread, which the progress bar and status
                // label updates inside the download need.
                await DownloadPackageWithResumeAsync(new Uri(manifest.PackageUrl), partialPath).ConfigureAwait(true);
                SetStatus("正在校验更新文件…");
                string actual = await CalculateSha256Async(partialPath).ConfigureAwait(true);
                if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A complete download with the wrong hash cannot be repaired by resuming, so
                    // the partial file is removed before the error reaches the Retry button.
                    TryDeleteFile(partialPath);
                    throw new InvalidOperationException("更新文件校验失败，已清除损坏的断点文件，请重试。 ");
                }

                // zipPath does not exist at this point: it was either missing or deleted above
                // after a hash mismatch. File.Move needs this because it does not overwrite.
                File.Move(partialPath, zipPath);
            }

            SetStatus("正在准备安装更新…");
            ZipFile.ExtractToDirectory(zipPath, stagingPath);
            // Accepts an archive with the payload at its root or inside exactly one top-level
            // folder.
            string payloadDirectory = ManifestValidator.ResolvePayloadDirectory(stagingPath);
            string currentExecutable = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (currentExecutable == null)
            {
                throw new InvalidOperationException("无法确定当前启动器路径。 ");
            }

            // The running launcher is copied into the update folder and started from there. The
            // process that receives --apply-update then runs from outside the --target directory.
            string workerPath = Path.Combine(updateRoot, "WelretecUpdateWorker.exe");
            // Overwrite is true so a copy left by an earlier attempt for the same version is
            // replaced.
            File.Copy(currentExecutable, workerPath, true);
            // The target is trimmed of its trailing separator, and the process id is written in
            // invariant culture so it is plain digits.
            var startInfo = new ProcessStartInfo(workerPath)
            {
                UseShellExecute = true,
                WorkingDirectory = updateRoot,
                Arguments = CommandLine.JoinArguments(new[]
                {
                    Program.ApplyUpdateArgument,
                    "--source",
                    payloadDirectory,
                    "--target",
                    AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                    "--pid",
                    Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                })
            };
            Process.Start(startInfo);
            // Closing ends Application.Run, so this launcher process exits right after starting
            // the copy.
            Close();
        }

        /// <summary>
        /// Retries only the errors that IsRecoverableDownloadError accepts. Others, such as the
        /// InvalidOperationException raised for a 4xx status, pass straight out. Each attempt
        /// resumes from whatever the partial file already holds.
        /// </summary>
        private async Task DownloadPackageWithResumeAsync(Uri packageUri, string partialPath)
        {
            Exception lastError = null;
            for (int attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
            {
                try
                {
                    await DownloadPackageAttemptAsync(packageUri, partialPath).ConfigureAwait(true);
                    return;
                }
                catch (Exception error) when (IsRecoverableDownloadError(error))
                {
                    lastError = error;
                    if (attempt >= MaximumDownloadAttempts)
                    {
                        break;
                    }

                    // Attempt 1 waits 2 s, attempt 2 waits 4 s, attempt 3 waits 8 s, and attempts
                    // 4 to 7 wait 16 s each. The 20 s cap is never reached. Attempt 8 breaks
                    // without waiting, so the total wait is 78 s.
                    int delaySeconds = Math.Min(20, 1 << Math.Min(attempt, 4));
                    long retainedBytes = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
                    SetStatus(string.Format("连接中断，{0} 秒后续传（已保留 {1}）…", delaySeconds, FormatByteSize(retainedBytes)));
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ConfigureAwait(true);
                }
            }

            // Reached only after every attempt failed with a recoverable error. The last error is
            // kept as the inner exception.
            throw new InvalidOperationException("更新下载多次重连仍未完成，点击重试将从已下载位置继续。 " + lastError?.Message, lastError);
        }

        /// <summary>
        /// Sends one GET request. It appends to the partial file when the server honours the Range
        /// header and rewrites the file from zero when the server replies 200.
        /// </summary>
        private async Task DownloadPackageAttemptAsync(Uri packageUri, string partialPath)
        {
            long existingLength = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
            using (var request = new HttpRequestMessage(HttpMethod.Get, packageUri))
            {
                request.Headers.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("WelretecLauncher", "1.0"));
                if (existingLength > 0)
                {
                    // Asks for everything from the current length onwards. For example, 1048576
                    // bytes already on disk gives bytes=1048576-.
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingLength, null);
                }

                // The client has no overall timeout. Time limits come from the header token below
                // and from ReadWithTimeoutAsync for each read, so a long download is not cut off
                // by a total limit.
                using (var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
                {
                    HttpResponseMessage sentResponse;
                    using (var responseTimeout = new CancellationTokenSource(ResponseHeaderTimeout))
                    {
                        try
                        {
                            // ResponseHeadersRead returns as soon as the headers arrive, so the
                            // body is streamed and not buffered in memory.
                            sentResponse = await client.SendAsync(
                                request,
                                HttpCompletionOption.ResponseHeadersRead,
                                responseTimeout.Token).ConfigureAwait(true);
                        }
                        catch (OperationCanceledException error)
                        {
                            // Cancellation by the header token is turned into a TimeoutException,
                            // which the retry filter accepts.
                            throw new TimeoutException("等待更新服务器响应超时。", error);
                        }
                    }

                    using (HttpResponseMessage response = sentResponse)
                    {
                        System.Net.Http.Headers.ContentRangeHeaderValue contentRange = response.Content.Headers.ContentRange;
                        // A 416 whose total equals the bytes on disk means the file is already
                        // complete, so the attempt succeeds without a body. Otherwise the partial
                        // file is deleted, and the IOException makes the next attempt start from
                        // zero.
                        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            long? total = contentRange?.Length;
                            if (total.HasValue && existingLength == total.Value)
                            {
                                UpdateDownloadProgress(existingLength, total.Value);
                                return;
                            }

                            TryDeleteFile(partialPath);
                            throw new IOException("服务器拒绝了已有断点，已清除无效断点并准备重新下载。 ");
                        }
                        // A 5xx status becomes an IOException and is retried. Other failures, such
                        // as 404, become an InvalidOperationException, which ends the retry loop
                        // at once.
                        if (!response.IsSuccessStatusCode)
                        {
                            int statusCode = (int)response.StatusCode;
                            if (statusCode >= 500)
                            {
                                throw new IOException("更新服务器暂时不可用：HTTP " + statusCode + "。 ");
                            }

                            throw new InvalidOperationException("更新服务器拒绝下载：HTTP " + statusCode + "。 ");
                        }

                        bool resumed = existingLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                        // A 206 reply must start exactly at the requested offset; otherwise the
                        // appended bytes would land in the wrong place.
                        if (resumed && (contentRange == null || contentRange.From != existingLength))
                        {
                            TryDeleteFile(partialPath);
                            throw new IOException("服务器返回的断点位置不一致，已清除无效断点。 ");
                        }
                        // A 200 reply to a Range request carries the whole file, so counting
                        // restarts and the file is created again.
                        if (!resumed)
                        {
                            existingLength = 0;
                        }

                        long? expectedTransferLength = response.Content.Headers.ContentLength;
                        // The total comes from Content-Range when present, otherwise from the
                        // existing bytes plus Content-Length. For example, bytes 1000-4999/5000
                        // gives 5000, and a 200 reply with Content-Length 5000 also gives 5000.
                        long? totalLength = contentRange?.Length ?? (expectedTransferLength.HasValue
                            ? existingLength + expectedTransferLength.Value
                            : (long?)null);

                        long received = existingLength;
                        long transferred = 0;
                        // FileShare.Read lets other readers open the file while it is being
                        // written. The true argument opens the stream for asynchronous writes.
                        FileMode fileMode = resumed ? FileMode.Append : FileMode.Create;
                        using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(true))
                        using (var destination = new FileStream(partialPath, fileMode, FileAccess.Write, FileShare.Read, 128 * 1024, true))
                        {
                            byte[] buffer = new byte[128 * 1024];
                            while (true)
                            {
                                int read = await ReadWithTimeoutAsync(source, buffer).ConfigureAwait(true);
                                if (read <= 0)
                                {
                                    break;
                                }

                                await destination.WriteAsync(buffer, 0, read).ConfigureAwait(true);
                                received += read;
                                transferred += read;
                                UpdateDownloadProgress(received, totalLength);
                            }

                            await destination.FlushAsync().ConfigureAwait(true);
                            // A transfer that ends short throws an IOException, so the retry loop
                            // resumes from the bytes already flushed to disk.
                            if (expectedTransferLength.HasValue && transferred != expectedTransferLength.Value)
                            {
                                throw new IOException("更新连接提前结束，将从当前进度继续。 ");
                            }
                            if (totalLength.HasValue && received != totalLength.Value)
                            {
                                throw new IOException("更新文件尚未下载完整，将从当前进度继续。 ");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new 30-second token for each read, so only a stall within a single read times
        /// out.
        /// </summary>
        private static async Task<int> ReadWithTimeoutAsync(Stream source, byte[] buffer)
        {
            using (var transferTimeout = new CancellationTokenSource(DownloadReadTimeout))
            {
                try
                {
                    return await source.ReadAsync(buffer, 0, buffer.Length, transferTimeout.Token).ConfigureAwait(true);
                }
                catch (OperationCanceledException error)
                {
                    throw new TimeoutException("更新数据传输超时。", error);
                }
            }
        }

        /// <summary>
        /// The percentage uses integer maths: 2500000 of 10000000 bytes gives 25. When the total is
        /// unknown or zero, only the byte count is shown.
        /// </summary>
        private void UpdateDownloadProgress(long received, long? totalLength)
        {
            if (totalLength.HasValue && totalLength.Value > 0)
            {
                int percentage = ClampPercentage(received * 100 / totalLength.Value);
                progressBar.Value = percentage;
                SetStatus(string.Format("正在下载新版本… {0}%", percentage));
                return;
            }

            SetStatus("正在下载新版本… " + FormatByteSize(received));
        }

        /// <summary>
        /// Network, file and timeout errors count as transient. InvalidOperationException is not in
        /// this list, so server rejections end the retry loop.
        /// </summary>
        private static bool IsRecoverableDownloadError(Exception error)
        {
            return error is HttpRequestException
                || error is IOException
                || error is TimeoutException
                || error is TaskCanceledException;
        }

        /// <summary>
        /// Examples: 512 gives "512 B", 1536 gives "1.5 KB", anything above the GB range stays in
        /// GB, and negative values show as "0 B".
        /// </summary>
        private static string FormatByteSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double value = Math.Max(0, bytes);
            int unit = 0;
            while (value >= 1024.0 && unit < units.Length - 1)
            {
                value /= 1024.0;
                unit++;
            }

            return value.ToString(unit == 0 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
        }

        /// <summary>
        /// Keeps the value within the progress bar's default 0–100 range. received can exceed the
        /// total if the server sends more bytes than it announced.
        /// </summary>
        private static int ClampPercentage(long value)
        {
            if (value < 0)
            {
                return 0;
            }
            if (value > 100)
            {
                return 100;
            }
            return (int)value;
        }

        /// <summary>
        /// Throws FileNotFoundException when the game is missing, and RunLaunchFlowAsync shows that
        /// error with the Retry button. The game starts with its own folder as the working
        /// directory.
        /// </summary>
        private static void StartGame()
        {
            string gamePath = Path.Combine(AppContext.BaseDirectory, "Game", "WelretecGame.exe");
            if (!File.Exists(gamePath))
            {
                throw new FileNotFoundException("游戏文件缺失，请重新安装 Welretec AI。", gamePath);
            }

            Process.Start(new ProcessStartInfo(gamePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(gamePath)
            });
        }

        /// <summary>
        /// Task.Run keeps the hashing of a large package off the UI thread. The result is 64
        /// lower-case hex characters, the same format that Validate requires.
        /// </summary>
        private static async Task<string> CalculateSha256Async(string path)
        {
            return await Task.Run(() =>
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                }
            });
        }

        private void SetStatus(string message)
        {
            statusLabel.Text = message;
        }

        /// <summary>
        /// Only skips a file that does not exist; File.Delete still throws on a locked file.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Deletes recursively. Errors other than a missing directory still throw.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }

    /// <summary>
    /// Describes both the server manifest and the local version.json, and JavaScriptSerializer maps
    /// JSON keys onto these property names. Because of the empty-string defaults, a missing key
    /// fails Validate's checks rather than leaving a null.
    /// </summary>
    internal sealed class ReleaseManifest
    {
        public string Version { get; set; } = string.Empty;
        public bool Mandatory { get; set; }
        public string PackageUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }

    internal static class InstalledRelease
    {
        /// <summary>
        /// Any read or parse failure returns 0.0.0, including a missing file, invalid JSON or a bad
        /// version string.
        /// </summary>
        public static Version ReadVersion(string installDirectory)
        {
            try
            {
                string versionPath = Path.Combine(installDirectory, "version.json");
                var serializer = new JavaScriptSerializer();
                ReleaseManifest manifest = serializer.Deserialize<ReleaseManifest>(File.ReadAllText(versionPath));
                Version parsed;
                return manifest != null && Version.TryParse(manifest.Version, out parsed) ? parsed : new Version(0, 0, 0);
            }
            catch
            {
                return new Version(0, 0, 0);
            }
        }
    }

    internal static class ManifestValidator
    {
        /// <summary>
        /// Checks in this order and throws on the first failure: the Mandatory flag, a parseable
        /// version, a 64-digit hex hash, and an absolute https URL on WebsiteHost whose path starts
        /// with /downloads/ and ends in .zip.
        /// </summary>
        public static Version Validate(ReleaseManifest manifest)
        {
            if (!manifest.Mandatory)
            {
                throw new InvalidOperationException("服务器未将当前版本标记为强制发布。 ");
            }

            Version parsedVersion;
            if (!Version.TryParse(manifest.Version, out parsedVersion))
            {
                throw new InvalidOperationException("版本号格式无效。 ");
            }
            // Uri.IsHexDigit accepts both upper-case and lower-case letters.
            if (manifest.Sha256.Length != 64 || manifest.Sha256.Any(character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidOperationException("更新摘要格式无效。 ");
            }

            Uri packageUri;
            if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out packageUri)
                || packageUri.Scheme != Uri.UriSchemeHttps
                || !string.Equals(packageUri.Host, LauncherWindow.WebsiteHost, StringComparison.OrdinalIgnoreCase)
                || !packageUri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal)
                || !packageUri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("更新文件来源不受信任。 ");
            }

            return parsedVersion;
        }

        /// <summary>
        /// Returns the staging folder itself when it holds the payload. Otherwise it returns its
        /// only child folder if that child holds the payload.
        /// </summary>
        public static string ResolvePayloadDirectory(string stagingDirectory)
        {
            if (IsValidPayload(stagingDirectory))
            {
                return stagingDirectory;
            }

            string[] childDirectories = Directory.GetDirectories(stagingDirectory);
            // Exactly one child folder is required; with zero or several child folders, the
            // archive is rejected.
            if (childDirectories.Length == 1 && IsValidPayload(childDirectories[0]))
            {
                return childDirectories[0];
            }

            throw new InvalidOperationException("更新包结构无效，请联系维护人员。 ");
        }

        /// <summary>
        /// A folder counts as a payload only when all three of these files exist.
        /// </summary>
        private static bool IsValidPayload(string directory)
        {
            return File.Exists(Path.Combine(directory, "Welretec.exe"))
                && File.Exists(Path.Combine(directory, "version.json"))
                && File.Exists(Path.Combine(directory, "Game", "WelretecGame.exe"));
        }
    }
}
