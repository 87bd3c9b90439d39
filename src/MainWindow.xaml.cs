/*
 * Hosts a web portal in a WebView2 control and turns its game download links into a launcher for
 * local executables. On load it injects a page script that marks matching links or buttons as PLAY
 * when their file is already in the games folder, and sends their clicks back to the host as JSON
 * messages. A runGame message from the portal's origin downloads the executable into the games
 * folder if it is missing, starts it, and hides the window until the process exits. The list of
 * installed files is pushed to the page again after each navigation, each completed browser
 * download and each game run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace ArcadeOS
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The portal address comes from the environment variable when it is set, otherwise from
        /// the fixed default; its scheme, host and port are the origin that incoming messages and
        /// download URLs must match.
        /// </summary>
        private static readonly string PortalUrl = Environment.GetEnvironmentVariable("ARCADEOS_PORTAL_URL") ?? "http://203.0.113.10:8080/";
        /// <summary>
        /// One static client is reused by every download, and the ten-minute timeout bounds each
        /// request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// This folder is scanned for installed games and receives every download, both from the
        /// browser and from the bridge.
        /// </summary>
        private readonly string _gamesDir = @"C:\ArcadeOS\Games";
        /// <summary>
        /// Set while a download-and-run is in progress, so that further runGame requests are
        /// dropped instead of queued.
        /// </summary>
        private bool _isLaunchingGame;

        public MainWindow()
        {
            InitializeComponent();
            // Creates the folder so the first scan and the first download have a target; if the
            // folder already exists, nothing changes.
            Directory.CreateDirectory(_gamesDir);
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Returns bare names of the .exe files at the top level of the games folder, for example
        /// "Pong.exe" for C:\ArcadeOS\Games\Pong.exe, or an empty array if the folder is missing.
        /// </summary>
        private string[] GetInstalledGames()
        {
            if (!Directory.Exists(_gamesDir))
                return Array.Empty<string>();

            return Directory.GetFiles(_gamesDir, "*.exe")
                .Select(Path.GetFileName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToArray();
        }

        private async Task PushInstalledGamesToWebAsync()
        {
            // Before the WebView2 core exists there is no page to update, so the call does
            // nothing.
            if (BrowserView.CoreWebView2 == null)
                return;

            // The serialized array is spliced into the script as a JavaScript literal, for example
            // ["Pong.exe"].
            string json = JsonSerializer.Serialize(GetInstalledGames());
            await BrowserView.CoreWebView2.ExecuteScriptAsync($@"
                window.arcadeBridge = window.arcadeBridge || {{}};
                window.arcadeBridge.installedFiles = {json};
                if (typeof window.__applyArcadePlayButtons === 'function') {{
                    window.__applyArcadePlayButtons();
                }}
            ");
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The core must exist before settings, events or injected scripts can be attached to
            // it.
            await BrowserView.EnsureCoreWebView2Async();
            BrowserView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            BrowserView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            // Catches downloads started by the browser itself and sends them into the games
            // folder.
            BrowserView.CoreWebView2.DownloadStarting += async (bv, args) =>
            {
                string name = Path.GetFileName(args.ResultFilePath);
                if (string.IsNullOrWhiteSpace(name))
                    name = "game.exe";

                // A file named ArcadeOS.exe returns before Handled is set, so it keeps WebView2's
                // default download handling.
                if (name.Equals("ArcadeOS.exe", StringComparison.OrdinalIgnoreCase))
                    return;

                args.ResultFilePath = Path.Combine(_gamesDir, name);
                // Handled suppresses WebView2's default download UI for the redirected file.
                args.Handled = true;

                // The list is refreshed only on the Completed state, because the file is not
                // complete in the folder before then.
                args.DownloadOperation.StateChanged += async (opSender, _) =>
                {
                    if (((CoreWebView2DownloadOperation)opSender).State == CoreWebView2DownloadState.Completed)
                    {
                        await Dispatcher.InvokeAsync(async () => await PushInstalledGamesToWebAsync());
                    }
                };
            };

            // This snapshot is baked into the injected script for every later document, so
            // NavigationCompleted replaces it with a fresh scan.
            string initialJson = JsonSerializer.Serialize(GetInstalledGames());
            // The script runs in each new document before the page's own scripts. It takes an .exe
            // name from /api/local/ hrefs, so "/api/local/My%20Game.exe?v=2" gives "My Game.exe".
            // It binds one capturing click handler per element, tracked by data-arcade-bound, and
            // shows PLAY for installed names, restoring the saved HTML otherwise. It reruns every
            // 1200 ms to catch elements added later.
            await BrowserView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync($@"
                window.arcadeBridge = {{
                    installedFiles: {initialJson},
                    runGame: function(fileName, downloadUrl) {{
                        if (window.chrome && window.chrome.webview) {{
                            window.chrome.webview.postMessage(JSON.stringify({{
                                action: 'runGame',
                                fileName: fileName,
                                downloadUrl: downloadUrl
                            }}));
                        }}
                    }}
                }};

                function extractGameExeFromHref(href) {{
                    if (!href) return '';
                    try {{
                        const clean = href.split('?')[0];
                        const idx = clean.indexOf('/api/local/');
                        if (idx !== -1) {{
                            const name = decodeURIComponent(clean.slice(idx + '/api/local/'.length));
                            if (/\.exe$/i.test(name) && name.toLowerCase() !== 'arcadeos.exe') return name;
                        }}
                    }} catch (_) {{}}
                    return '';
                }}

                window.__applyArcadePlayButtons = function() {{
                    const installedSet = new Set((window.arcadeBridge.installedFiles || []).map(x => x.toLowerCase()));
                    // Selectam STRICT linkurile / butoanele de descarcare joc (/api/local/*.exe)
                    const elements = document.querySelectorAll('a[href*=""/api/local/""], button[data-arcade-file]');
                    elements.forEach(el => {{
                        const href = el.getAttribute('href') || '';
                        const fileName = el.dataset.arcadeFile || extractGameExeFromHref(href);
                        if (!fileName) return;

                        el.dataset.arcadeFile = fileName;
                        const dlUrl = href && href.includes('/api/local/')
                            ? href
                            : '/api/local/' + encodeURIComponent(fileName);

                        if (el.dataset.arcadeBound !== '1') {{
                            el.dataset.arcadeBound = '1';
                            el.addEventListener('click', function(ev) {{
                                ev.preventDefault();
                                ev.stopPropagation();
                                window.arcadeBridge.runGame(fileName, dlUrl);
                            }}, true);
                        }}

                        const isInstalled = installedSet.has(fileName.toLowerCase());
                        if (isInstalled) {{
                            if (el.dataset.origHtml === undefined) el.dataset.origHtml = el.innerHTML;
                            if (el.dataset.arcadeState !== 'play') {{
                                el.innerHTML = '▶ PLAY';
                                el.dataset.arcadeState = 'play';
                            }}
                        }} else if (el.dataset.arcadeState === 'play' && el.dataset.origHtml !== undefined) {{
                            el.innerHTML = el.dataset.origHtml;
                            el.dataset.arcadeState = 'download';
                        }}
                    }});
                }};

                document.addEventListener('DOMContentLoaded', () => {{
                    window.__applyArcadePlayButtons();
                    setInterval(() => window.__applyArcadePlayButtons(), 1200);
                }});
            ");

            // After each finished navigation the page gets a current list instead of the
            // setup-time snapshot.
            BrowserView.CoreWebView2.NavigationCompleted += async (_, _) =>
            {
                await PushInstalledGamesToWebAsync();
            };

            // The handler is attached before navigation starts, so messages from the first page
            // are received.
            BrowserView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            BrowserView.Source = new Uri(PortalUrl);
        }

        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // GetLeftPart(Authority) keeps only the scheme, host and port, so pages under any path
            // of the portal pass the origin check.
            try
            {
                // Primim mesaje doar de la paginile portalului
                if (new Uri(e.Source).GetLeftPart(UriPartial.Authority) != new Uri(PortalUrl).GetLeftPart(UriPartial.Authority))
                    return;

                // The injected runGame sends the output of JSON.stringify, so its message arrives
                // as a JSON string that wraps the object and takes the string branch below.
                string raw = e.WebMessageAsJson;
                using JsonDocument doc = JsonDocument.Parse(raw);
                JsonElement root = doc.RootElement;

                // WebView2 poate trimite fie pseudo-string JSON, fie obiect direct.
                if (root.ValueKind == JsonValueKind.String)
                {
                    string inner = root.GetString();
                    // An empty inner string is ignored instead of being parsed.
                    if (string.IsNullOrWhiteSpace(inner))
                        return;
                    using JsonDocument innerDoc = JsonDocument.Parse(inner);
                    await HandleBridgeObjectAsync(innerDoc.RootElement);
                    return;
                }

                await HandleBridgeObjectAsync(root);
            }
            catch (Exception ex)
            {
                // Malformed JSON, HTTP failures and launch errors from the whole chain all end up
                // in this warning box.
                MessageBox.Show($"Eroare Bridge: {ex.Message}", "ARCADE OS", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task HandleBridgeObjectAsync(JsonElement root)
        {
            // Payloads that are not objects, have no action, or name an action other than runGame
            // are dropped without notice.
            if (root.ValueKind != JsonValueKind.Object)
                return;

            if (!root.TryGetProperty("action", out JsonElement action))
                return;

            if (action.GetString() == "runGame")
            {
                string rawFileName = root.TryGetProperty("fileName", out var fnEl) ? fnEl.GetString() ?? "" : "";
                // GetFileName drops any directory part, so "sub/Game.exe" becomes "Game.exe"
                // before it is joined to the games folder.
                string fileName = Path.GetFileName(rawFileName);
                string downloadUrl = root.TryGetProperty("downloadUrl", out var urlEl) ? urlEl.GetString() ?? "" : "";

                if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(downloadUrl))
                    return;

                await DownloadAndLaunchAsync(fileName, downloadUrl);
            }
        }

        private async Task DownloadAndLaunchAsync(string fileName, string downloadUrl)
        {
            // The check and the set happen before the first await, so a second click during a
            // download or game returns here.
            if (_isLaunchingGame)
                return;

            _isLaunchingGame = true;
            try
            {
                // A file that already exists is launched as it is; it is downloaded only when
                // missing.
                string localPath = Path.Combine(_gamesDir, fileName);

                if (!File.Exists(localPath))
                {
                    // A relative URL is resolved against the portal, so "/api/local/Pong.exe"
                    // becomes the portal's scheme, host and port followed by that path.
                    string absoluteUrl =
                        downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                            ? downloadUrl
                            : new Uri(new Uri(PortalUrl), downloadUrl).ToString();

                    // Descarcam jocuri doar de pe portal
                    if (new Uri(absoluteUrl).GetLeftPart(UriPartial.Authority) != new Uri(PortalUrl).GetLeftPart(UriPartial.Authority))
                        return;

                    // Reading only the headers first lets the body stream to disk instead of being
                    // buffered in memory.
                    using var resp = await Http.GetAsync(absoluteUrl, HttpCompletionOption.ResponseHeadersRead);
                    resp.EnsureSuccessStatusCode();

                    await using var netStream = await resp.Content.ReadAsStreamAsync();
                    // The file is written under a .part name and renamed afterwards, so the .exe
                    // name appears in the folder and in the installed list only after the whole
                    // body is copied.
                    string partPath = localPath + ".part";
                    // The block closes the file stream, which must happen before File.Move renames
                    // the file.
                    await using (var fileStream = File.Create(partPath))
                    {
                        await netStream.CopyToAsync(fileStream);
                    }
                    File.Move(partPath, localPath);

                    // The page switches the button to PLAY before the game starts.
                    await PushInstalledGamesToWebAsync();
                }

                // With shell execute the file is started through the shell, with the games folder
                // as its working directory.
                var startInfo = new ProcessStartInfo
                {
                    FileName = localPath,
                    WorkingDirectory = Path.GetDirectoryName(localPath)!,
                    UseShellExecute = true
                };

                // Process.Start can return null with shell execute; in that case the window is
                // hidden and then restored at once without waiting.
                using var proc = Process.Start(startInfo);
                // The launcher stays hidden for as long as the game process runs.
                Hide();
                if (proc != null)
                    await proc.WaitForExitAsync();

                // Revenire in aplicatie
                await PushInstalledGamesToWebAsync();
                // Brings the launcher back maximized and focused after the game exits.
                Show();
                WindowState = WindowState.Maximized;
                Activate();
            }
            finally
            {
                // Clearing the flag in finally keeps an early return or an exception from blocking
                // later requests.
                _isLaunchingGame = false;
            }
        }

        /// <summary>
        /// Escape asks for confirmation: Yes shuts the application down, and No marks the key as
        /// handled so nothing else processes it.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                var result = MessageBox.Show(
                    "Vrei să ieși din ARCADE OS?",
                    "ARCADE OS",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                    Application.Current.Shutdown();
                else
                    e.Handled = true;
            }
        }

        /// <summary>
        /// Unlike Escape, the close button shuts down without asking.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
