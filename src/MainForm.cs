/*
 * Runs a Windows Forms window that keeps a server address and a bearer token, fetches a JSON
 * tunnel config from that server, writes it to config.json and runs sing-box on it as a child
 * process. It then watches the process log and the network interfaces to decide when the tunnel is
 * up. The Connect and Disconnect buttons go through ConnectAsync and DisconnectAsync, which are
 * guarded by the interlocked flags _connecting and _disconnecting. Cancellation flows through
 * _connectCts, and _shuttingDown, set in FormClosing, stops further UI work. A custom URI scheme
 * registered for the current user lets a link fill in the server and token and start connecting
 * once the window is shown.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PulseVPN;

public sealed class MainForm : Form
{
    private const string DefaultServerUrl = "https://vpn-service.example";
    private readonly TextBox _serverBox;
    private readonly TextBox _tokenBox;
    private readonly Label _statusLabel;
    private readonly Button _connectBtn;
    private readonly Button _disconnectBtn;
    private readonly Label _hintLabel;
    /// <summary>
    /// Child process started by StartSingBoxAsync; cleared by ForceKillSingBoxSync and by the
    /// Exited handler when the process ends on its own.
    /// </summary>
    private Process? _singBox;
    /// <summary>
    /// Holds 0 or 1 and is set with CompareExchange, so a second connect while one runs only
    /// updates the status; the Exited handler also reads it to ignore exits during connect retries.
    /// </summary>
    private int _connecting;
    /// <summary>
    /// Same 0/1 guard for DisconnectAsync; while it is set, the Exited handler leaves the UI to
    /// DisconnectAsync.
    /// </summary>
    private int _disconnecting;
    /// <summary>
    /// Replaced on each connect; a new connect, a disconnect and closing the form all cancel it.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// Volatile because the Exited event thread reads it as well as the UI thread.
    /// </summary>
    private volatile bool _shuttingDown;
    private readonly string _singBoxLogPath;
    /// <summary>
    /// Serializes appends from the stdout and stderr event threads with ReadLogTail reads of the
    /// same file.
    /// </summary>
    private readonly object _singBoxLogLock = new();

    /// <summary>
    /// Case-insensitive substrings in the log tail; they count as readiness only together with a
    /// live tun interface.
    /// </summary>
    private static readonly string[] SingBoxReadyMarkers =
    [
        "started at tun",
        "inbound/tun",
        "tun-in]: started",
        "tun-in] started",
        "interface start",
        "started tun",
    ];

    /// <summary>
    /// Any of these in the log tail, compared case-insensitively, aborts the readiness wait and
    /// reports the log tail.
    /// </summary>
    private static readonly string[] SingBoxFatalMarkers =
    [
        "FATAL",
        "failed to start",
        "access is denied",
        "already in use",
        "cannot create interface",
    ];

    private readonly string _root;
    private readonly string _binDir;
    private readonly string _cfgPath;
    private readonly string _tokenPath;
    private readonly string _devicePath;
    /// <summary>
    /// Command-line argument, such as a URI passed by the registered scheme handler; only
    /// ApplyLaunchUri reads it.
    /// </summary>
    private readonly string? _launchUri;

    public MainForm(string? launchUri = null)
    {
        _launchUri = launchUri;
        // All client files live beside the executable; the trailing backslash is trimmed before
        // the Path.Combine calls below.
        _root = AppContext.BaseDirectory.TrimEnd('\\');
        _binDir = Path.Combine(_root, "bin");
        _cfgPath = Path.Combine(_root, "config.json");
        _tokenPath = Path.Combine(_root, "pulsevpn.token");
        _devicePath = Path.Combine(_root, "device.id");
        _singBoxLogPath = Path.Combine(_root, "sing-box.log");

        Text = "Solteza";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 456);
        BackColor = Color.FromArgb(10, 14, 20);
        ForeColor = Color.FromArgb(238, 242, 247);
        Font = new Font("Segoe UI", 10);

        var title = new Label
        {
            Text = "⚡ Solteza",
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(24, 20),
        };

        _statusLabel = new Label
        {
            Text = "● Отключено",
            ForeColor = Color.FromArgb(239, 68, 68),
            AutoSize = true,
            Location = new Point(24, 58),
        };

        var serverLabel = MakeLabel("Адрес сервера", 90);
        // Boxes are filled from the saved files here, before ApplyLaunchUri may overwrite them.
        _serverBox = MakeTextBox(LoadServerUrl(), 112);

        var tokenLabel = MakeLabel("Токен (pv1...)", 158);
        _tokenBox = MakeTextBox(LoadToken(), 180);
        _tokenBox.UseSystemPasswordChar = false;

        _connectBtn = MakeButton("Подключить", 240, Color.FromArgb(34, 197, 94), Color.Black);
        // ConnectAsync handles its own errors; awaiting it keeps the handler from returning before
        // the guard is released.
        _connectBtn.Click += async (_, _) => await ConnectAsync();

        _disconnectBtn = MakeButton("Отключить", 296, Color.FromArgb(55, 65, 81), Color.White);
        _disconnectBtn.Click += async (_, _) => await DisconnectAsync();
        _disconnectBtn.Enabled = false;

        var saveBtn = MakeButton("Сохранить настройки", 352, Color.FromArgb(30, 40, 54), Color.White);
        saveBtn.Click += (_, _) => SaveSettings();

        _hintLabel = new Label
        {
            Text = "Токен: vpn-service.example → «Подключить VPN» или «Скопировать токен» (pv1...).\r\nЗапуск от администратора обязателен. Ошибки: sing-box.log в папке клиента.",
            ForeColor = Color.FromArgb(139, 149, 165),
            Location = new Point(24, 404),
            Size = new Size(392, 40),
        };

        Controls.AddRange([title, _statusLabel, serverLabel, _serverBox, tokenLabel, _tokenBox,
            _connectBtn, _disconnectBtn, saveBtn, _hintLabel]);

        // Marks shutdown first so awaits and event handlers stop touching the UI, then cancels any
        // connect, resets both guards and kills sing-box synchronously, because the closing
        // handler cannot await.
        FormClosing += (_, _) =>
        {
            _shuttingDown = true;
            _connectCts?.Cancel();
            Interlocked.Exchange(ref _connecting, 0);
            Interlocked.Exchange(ref _disconnecting, 0);
            ForceKillSingBoxSync(4000);
        };

        // Registration runs on every start, before ApplyLaunchUri may schedule an automatic
        // connect.
        RegisterWindowsProtocol();
        ApplyLaunchUri();
    }

    private static Label MakeLabel(string text, int y) => new()
    {
        Text = text,
        ForeColor = Color.FromArgb(139, 149, 165),
        AutoSize = true,
        Location = new Point(24, y),
    };

    private TextBox MakeTextBox(string text, int y) => new()
    {
        Text = text,
        Location = new Point(24, y),
        Size = new Size(392, 28),
        BackColor = Color.FromArgb(18, 24, 32),
        ForeColor = Color.White,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private Button MakeButton(string text, int y, Color bg, Color fg) => new()
    {
        Text = text,
        Location = new Point(24, y),
        Size = new Size(392, 44),
        FlatStyle = FlatStyle.Flat,
        BackColor = bg,
        ForeColor = fg,
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0 },
    };

    /// <summary>
    /// Plain substring test, so a URL containing either text anywhere, even in its path, counts as
    /// local.
    /// </summary>
    private static bool IsLocalServerUrl(string url) =>
        url.Contains("127.0.0.1", StringComparison.Ordinal) ||
        url.Contains("localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-blank server.url wins; a local address read from it is replaced by the default instead
    /// of being used.
    /// </summary>
    private string LoadServerUrl()
    {
        var serverFile = Path.Combine(_root, "server.url");
        if (File.Exists(serverFile))
        {
            var fromFile = File.ReadAllText(serverFile).Trim();
            if (!string.IsNullOrWhiteSpace(fromFile))
                return IsLocalServerUrl(fromFile) ? DefaultServerUrl : fromFile;
        }
        return DefaultServerUrl;
    }

    /// <summary>
    /// Returns empty when the file is missing or its text lacks the required prefix, so an invalid
    /// saved token never reaches the box.
    /// </summary>
    private string LoadToken()
    {
        if (!File.Exists(_tokenPath))
            return "";
        var token = File.ReadAllText(_tokenPath).Trim();
        return IsValidToken(token) ? token : "";
    }

    /// <summary>
    /// Only the prefix is checked. For example, "pv1.abc" passes and "pv1abc" fails.
    /// </summary>
    private static bool IsValidToken(string? token) =>
        !string.IsNullOrWhiteSpace(token) &&
        token.StartsWith("pv1.", StringComparison.Ordinal);

    /// <summary>
    /// Writes a class key under HKCU so the shell starts this executable with the clicked URI as
    /// its first argument (%1). Any registry failure is swallowed, and the window works without the
    /// handler.
    /// </summary>
    private void RegisterWindowsProtocol()
    {
        try
        {
            var exe = Application.ExecutablePath;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\pulsevpn");
            if (key == null) return;
            key.SetValue("", "URL:PulseVPN Protocol");
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon?.SetValue("", $"\"{exe}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            cmd?.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch { }
    }

    /// <summary>
    /// Only absolute URIs with the matching scheme are used. A server parameter that differs from
    /// the box, compared ignoring case and trailing slashes, needs a Yes answer; otherwise the
    /// whole link is dropped, token included. The token is applied only if it passes IsValidToken.
    /// </summary>
    private void ApplyLaunchUri()
    {
        if (string.IsNullOrWhiteSpace(_launchUri))
            return;

        if (!Uri.TryCreate(_launchUri, UriKind.Absolute, out var uri))
            return;
        if (!string.Equals(uri.Scheme, "pulsevpn", StringComparison.OrdinalIgnoreCase))
            return;

        var query = ParseQuery(uri.Query);
        string? linkServer = null;
        if (query.TryGetValue("server", out var server) && !string.IsNullOrWhiteSpace(server))
        {
            linkServer = server.Trim().TrimEnd('/');
            var current = _serverBox.Text.Trim().TrimEnd('/');
            if (!string.Equals(linkServer, current, StringComparison.OrdinalIgnoreCase))
            {
                var answer = MessageBox.Show(
                    "Ссылка указывает другой адрес сервера:\n" + linkServer + "\n\n" +
                    "Текущий адрес:\n" + current + "\n\n" +
                    "Подключиться к серверу из ссылки?",
                    "Solteza",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (answer != DialogResult.Yes)
                    return;
            }
        }
        if (query.TryGetValue("token", out var token) && IsValidToken(token))
            _tokenBox.Text = token;
        if (linkServer != null)
            _serverBox.Text = linkServer;

        // The connect is deferred to Shown so that status updates and dialogs run on a visible
        // window; any exception is swallowed.
        Shown += async (_, _) =>
        {
            try { await ConnectAsync(); }
            catch { }
        };
    }

    private static Dictionary<string, string> ParseQuery(string? query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
            return result;
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            var key = Uri.UnescapeDataString(kv[0]);
            var val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            result[key] = val;
        }
        return result;
    }

    /// <summary>
    /// Normalizes the server box before saving: trims it, strips trailing slashes and replaces a
    /// local address with the default. The token is written trimmed but not validated.
    /// ConnectCoreAsync calls this before every fetch.
    /// </summary>
    private void SaveSettings()
    {
        var server = _serverBox.Text.Trim().TrimEnd('/');
        if (IsLocalServerUrl(server))
            server = DefaultServerUrl;
        _serverBox.Text = server;
        File.WriteAllText(Path.Combine(_root, "server.url"), server);
        File.WriteAllText(_tokenPath, _tokenBox.Text.Trim());
        SetStatus("Настройки сохранены", Color.FromArgb(34, 197, 94));
    }

    /// <summary>
    /// A per-install id created on first use and sent as the X-Device-Id header.
    /// </summary>
    private string GetDeviceId()
    {
        if (File.Exists(_devicePath))
            return File.ReadAllText(_devicePath).Trim();
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(_devicePath, id);
        return id;
    }

    /// <summary>
    /// Drops the "experimental" section from the server config before it is written to disk.
    /// </summary>
    private static void PatchConfigForWindows(JsonObject config)
    {
        config.Remove("experimental");
    }

    /// <summary>
    /// While connected, both input boxes are locked so the shown values match the running config.
    /// </summary>
    private void SetConnectedUi(bool connected)
    {
        if (connected)
        {
            SetStatus("● Подключено", Color.FromArgb(34, 197, 94));
            _connectBtn.Enabled = false;
            _connectBtn.Text = "Подключено";
            _disconnectBtn.Enabled = true;
            _serverBox.Enabled = false;
            _tokenBox.Enabled = false;
        }
        else
        {
            SetStatus("● Отключено", Color.FromArgb(239, 68, 68));
            _connectBtn.Enabled = true;
            _connectBtn.Text = "Подключить";
            _disconnectBtn.Enabled = false;
            _serverBox.Enabled = true;
            _tokenBox.Enabled = true;
        }
    }

    /// <summary>
    /// Shutdown counts as cancellation even when the token was never signalled.
    /// </summary>
    private void ThrowIfCancelled(CancellationToken token)
    {
        if (_shuttingDown || token.IsCancellationRequested)
            throw new OperationCanceledException();
    }

    /// <summary>
    /// Disconnect is disabled as well, so during a connect only closing the window can cancel it.
    /// </summary>
    private void SetConnectingUi()
    {
        SetStatus("Подключение…", Color.FromArgb(250, 204, 21));
        _connectBtn.Enabled = false;
        _connectBtn.Text = "Подключение…";
        _disconnectBtn.Enabled = false;
        _serverBox.Enabled = false;
        _tokenBox.Enabled = false;
    }

    /// <summary>
    /// Entry point for the button and for launch links. Any previous token source is cancelled and
    /// replaced. OperationCanceledException is treated as a stop: unless shutdown is under way,
    /// sing-box is stopped and the UI reset. Other exceptions show a dialog only when not shutting
    /// down; during shutdown the filter fails and they propagate. The guard is released in finally
    /// in every case.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_shuttingDown)
            return;
        if (Interlocked.CompareExchange(ref _connecting, 1, 0) != 0)
        {
            SetStatus("Подключение уже выполняется…", Color.FromArgb(250, 204, 21));
            return;
        }

        _connectCts?.Cancel();
        _connectCts?.Dispose();
        _connectCts = new CancellationTokenSource();
        var ct = _connectCts.Token;
        SetConnectingUi();

        try
        {
            var cancelled = false;
            try
            {
                await ConnectCoreAsync(ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (Exception ex) when (!_shuttingDown)
            {
                MessageBox.Show(ex.Message, "Ошибка подключения", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetConnectedUi(false);
            }

            if (cancelled && !_shuttingDown)
            {
                await StopSingBoxAsync(updateUi: true).ConfigureAwait(true);
                SetStatus("Отключено", Color.FromArgb(239, 68, 68));
                SetConnectedUi(false);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _connecting, 0);
        }
    }

    private async Task ConnectCoreAsync(CancellationToken ct)
    {
        // If any sing-box is already running, whether started here or elsewhere, it is stopped
        // first so the new config starts without a running instance.
        if (_singBox is { HasExited: false } || IsSingBoxProcessRunning())
        {
            SetStatus("Переподключение…", Color.FromArgb(250, 204, 21));
            await StopSingBoxAsync(updateUi: false, ct).ConfigureAwait(true);
            ThrowIfCancelled(ct);
        }

        var server = _serverBox.Text.Trim().TrimEnd('/');
        var token = _tokenBox.Text.Trim();
        // Validation failures return normally after resetting the UI, so ConnectAsync shows
        // nothing more.
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show("Укажите адрес сервера и токен.", "Solteza", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetConnectedUi(false);
            return;
        }

        if (!IsValidToken(token))
        {
            MessageBox.Show(
                "Неверный токен.\n\n" +
                "Нужна строка с сайта, начинается с pv1.\n\n" +
                "1. Откройте https://vpn-service.example\n" +
                "2. Войдите и активируйте подписку\n" +
                "3. На сайте «Подключить VPN» или «Скопировать токен»\n\n" +
                "Не вставляйте текст кнопок оплаты («10 ₽» и т.п.).",
                "Solteza",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            SetConnectedUi(false);
            return;
        }

        if (IsLocalServerUrl(server))
        {
            var answer = MessageBox.Show(
                "Указан локальный адрес (127.0.0.1).\n\n" +
                "Для подключения к серверу Solteza в интернете нужен адрес:\nhttps://vpn-service.example\n\nПодставить этот адрес?",
                "Solteza",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
            {
                server = DefaultServerUrl;
                _serverBox.Text = server;
            }
            else
            {
                SetStatus("● Укажите адрес сервера", Color.FromArgb(239, 68, 68));
                SetConnectedUi(false);
                return;
            }
        }

        var singBox = Path.Combine(_binDir, "sing-box.exe");
        if (!File.Exists(singBox))
        {
            MessageBox.Show("Не найден bin\\sing-box.exe\r\nПереустановите клиент Solteza.", "Solteza",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetConnectedUi(false);
            return;
        }

        SaveSettings();
        SetStatus("Получение конфига…", Color.FromArgb(250, 204, 21));

        // The token goes out as a Bearer header, along with the device id and platform; each
        // request times out after 30 s.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        http.DefaultRequestHeaders.Add("X-Device-Id", GetDeviceId());
        http.DefaultRequestHeaders.Add("X-Platform", "windows");

        var body = await FetchConfigWithRetryAsync(http, server, ct).ConfigureAwait(true);
        ThrowIfCancelled(ct);

        // The response must be a JSON object; "meta" and "experimental" are removed and the result
        // is written indented to the file sing-box reads through -c.
        var config = JsonNode.Parse(body) as JsonObject
            ?? throw new InvalidOperationException("Пустой конфиг");
        config.Remove("meta");
        PatchConfigForWindows(config);
        await File.WriteAllTextAsync(_cfgPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct)
            .ConfigureAwait(true);
        ThrowIfCancelled(ct);

        // Any instance is stopped again right before launch, and the old log is deleted so markers
        // from an earlier run are not matched.
        await StopSingBoxAsync(updateUi: false, ct).ConfigureAwait(true);
        ThrowIfCancelled(ct);
        try
        {
            if (File.Exists(_singBoxLogPath))
                File.Delete(_singBoxLogPath);
        }
        catch { }

        Exception? lastError = null;
        // Up to three launches. Before attempts 2 and 3 the process is killed, the log is cleared,
        // and the loop waits 1200 ms and then 2400 ms. Cancellation is rethrown at once; other
        // errors are kept, and the last one is shown.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            ThrowIfCancelled(ct);
            if (attempt > 0)
            {
                SetStatus($"Повторный запуск VPN ({attempt + 1}/3)…", Color.FromArgb(250, 204, 21));
                await StopSingBoxAsync(updateUi: false, ct).ConfigureAwait(true);
                ThrowIfCancelled(ct);
                try
                {
                    if (File.Exists(_singBoxLogPath))
                        File.Delete(_singBoxLogPath);
                }
                catch { }
                await Task.Delay(1200 * attempt, ct).ConfigureAwait(true);
            }

            SetStatus(attempt == 0 ? "Запуск VPN…" : $"Повторный запуск VPN ({attempt + 1}/3)…", Color.FromArgb(250, 204, 21));
            try
            {
                await StartSingBoxAsync(singBox, ct).ConfigureAwait(true);
                ThrowIfCancelled(ct);
                SetConnectedUi(true);
                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        var msg = lastError?.Message ?? "Не удалось запустить sing-box";
        // A local server address replaces the process error with setup instructions.
        if (IsLocalServerUrl(server))
            msg = "В поле «Адрес сервера» указан локальный адрес (127.0.0.1).\n\n" +
                  "Укажите:\nhttps://vpn-service.example\n\n" +
                  "Или создайте файл server.url в папке с PulseVPN.exe с этой строкой.";
        MessageBox.Show(msg, "Ошибка подключения", MessageBoxButtons.OK, MessageBoxIcon.Error);
        await StopSingBoxAsync(updateUi: true, ct).ConfigureAwait(true);
        SetConnectedUi(false);
    }

    /// <summary>
    /// Makes three attempts, waiting 1000 ms before the second and 2000 ms before the third. A
    /// non-success status becomes an exception carrying the JSON "detail" or "HTTP &lt;code&gt;".
    /// The filter only catches attempts 0 and 1, so the third attempt's exception escapes
    /// unchanged. A cancellation caught on an early attempt is rethrown by the check at the top of
    /// the next pass.
    /// </summary>
    private static async Task<string> FetchConfigWithRetryAsync(HttpClient http, string server, CancellationToken ct)
    {
        Exception? lastError = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (attempt > 0)
                await Task.Delay(1000 * attempt, ct);
            try
            {
                var resp = await http.GetAsync($"{server}/api/v1/client/config", ct);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException(ParseError(body) ?? $"HTTP {(int)resp.StatusCode}");
                return body;
            }
            catch (Exception ex) when (attempt < 2)
            {
                lastError = ex;
            }
        }

        throw lastError ?? new InvalidOperationException("Не удалось получить конфиг");
    }

    /// <summary>
    /// Any process named sing-box counts, not only the one started here. Each handle is disposed
    /// after it is checked, and an enumeration failure reads as not running.
    /// </summary>
    private static bool IsSingBoxProcessRunning()
    {
        try
        {
            return Process.GetProcessesByName("sing-box")
                .Any(p =>
                {
                    try
                    {
                        return !p.HasExited;
                    }
                    finally
                    {
                        p.Dispose();
                    }
                });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the process with both output streams redirected into the log file. It then waits 800
    /// ms, waits for readiness, and waits another 400 ms. If the process has exited by then, it
    /// throws with the last 12 log lines, or with a hint when the log is empty.
    /// </summary>
    private async Task StartSingBoxAsync(string singBoxExe, CancellationToken ct)
    {
        _singBox = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = singBoxExe,
                Arguments = $"run -c \"{_cfgPath}\"",
                WorkingDirectory = _root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        // Raised on a non-UI thread, so the work is marshalled to the form. Exits during a connect
        // or a disconnect are left to those flows. Otherwise an unexpected exit clears the
        // reference and shows the disconnected state. Any BeginInvoke failure, such as a missing
        // window handle, is swallowed.
        _singBox.Exited += (_, _) =>
        {
            if (_shuttingDown || IsDisposed)
                return;
            try
            {
                BeginInvoke(() =>
                {
                    if (_shuttingDown || IsDisposed || Volatile.Read(ref _disconnecting) != 0)
                        return;
                    if (Volatile.Read(ref _connecting) != 0)
                        return;
                    _singBox = null;
                    SetConnectedUi(false);
                });
            }
            catch
            {
            }
        };
        // Both streams share one file, so stdout and stderr lines interleave in arrival order.
        _singBox.OutputDataReceived += (_, e) => AppendSingBoxLogLine(e.Data);
        _singBox.ErrorDataReceived += (_, e) => AppendSingBoxLogLine(e.Data);

        if (!_singBox.Start())
            throw new InvalidOperationException("Не удалось запустить sing-box");

        _singBox.BeginOutputReadLine();
        _singBox.BeginErrorReadLine();

        await Task.Delay(800, ct);
        ThrowIfCancelled(ct);

        SetStatus("Ожидание туннеля…", Color.FromArgb(250, 204, 21));
        await WaitForSingBoxReadyAsync(_singBox, ct);
        ThrowIfCancelled(ct);
        await Task.Delay(400, ct);
        if (_singBox.HasExited)
        {
            var tail = ReadLogTail(12);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(tail)
                    ? "sing-box завершился сразу после запуска. Запустите PulseVPN.exe от администратора."
                    : "sing-box не запустился:\n\n" + tail);
        }
    }

    /// <summary>
    /// A null line marks the end of a stream and is skipped; write errors are swallowed.
    /// </summary>
    private void AppendSingBoxLogLine(string? line)
    {
        if (string.IsNullOrEmpty(line))
            return;
        try
        {
            lock (_singBoxLogLock)
                File.AppendAllText(_singBoxLogPath, line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Polls every 300 ms for up to 25 s. It returns as soon as a matching interface is up, with or
    /// without a ready marker. It also returns quietly if the process has exited, leaving
    /// StartSingBoxAsync to report the exit. A fatal marker throws. Past the deadline, a live
    /// process without the interface throws.
    /// </summary>
    private async Task WaitForSingBoxReadyAsync(Process process, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddSeconds(25);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (process.HasExited)
                return;

            var log = ReadLogTail(40);
            if (!string.IsNullOrWhiteSpace(log))
            {
                if (SingBoxFatalMarkers.Any(m => log.Contains(m, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("sing-box не запустился:\n\n" + ReadLogTail(10));
                if (SingBoxReadyMarkers.Any(m => log.Contains(m, StringComparison.OrdinalIgnoreCase)) && IsTunInterfaceUp())
                    return;
            }

            if (IsTunInterfaceUp())
                return;

            await Task.Delay(300, ct);
        }

        if (!process.HasExited && IsTunInterfaceUp())
            return;

        if (!process.HasExited)
            throw new InvalidOperationException(
                "Туннель не поднялся за 25 с. Запустите Solteza от администратора и проверьте sing-box.log.");
    }

    /// <summary>
    /// An interface counts if it is Up and either carries one of the two names or has "wintun" or
    /// "sing" in its description; which process owns it is not checked.
    /// </summary>
    private static bool IsTunInterfaceUp()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Any(ni =>
                    ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    (ni.Name.Equals("Solteza", StringComparison.OrdinalIgnoreCase)
                     || ni.Name.Equals("tun0", StringComparison.OrdinalIgnoreCase)
                     || ni.Description.Contains("wintun", StringComparison.OrdinalIgnoreCase)
                     || ni.Description.Contains("sing", StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Kills every sing-box process tree, waiting up to 5 s for each and ignoring failures. It then
    /// pauses 600 ms and waits for the tunnel interface to go down.
    /// </summary>
    private static async Task EnsureNoSingBoxRunningAsync(CancellationToken ct = default)
    {
        foreach (var proc in Process.GetProcessesByName("sing-box"))
        {
            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill(entireProcessTree: true);
                    using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    waitCts.CancelAfter(TimeSpan.FromSeconds(5));
                    try
                    {
                        await proc.WaitForExitAsync(waitCts.Token);
                    }
                    catch (OperationCanceledException) { }
                }
            }
            catch { }
            finally
            {
                proc.Dispose();
            }
        }

        await Task.Delay(600, ct);
        await WaitForTunInterfaceDownAsync(ct);
    }

    /// <summary>
    /// Checks every 250 ms for up to 8 s and returns without error if the interface is still up at
    /// the deadline.
    /// </summary>
    private static async Task WaitForTunInterfaceDownAsync(CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsTunInterfaceUp())
                return;
            await Task.Delay(250, ct);
        }
    }

    private string ReadLogTail(int maxLines)
    {
        if (!File.Exists(_singBoxLogPath))
            return "";
        try
        {
            string[] lines;
            lock (_singBoxLogLock)
                lines = File.ReadAllLines(_singBoxLogPath);
            if (lines.Length <= maxLines)
                return string.Join(Environment.NewLine, lines);
            return string.Join(Environment.NewLine, lines[^maxLines..]);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the "detail" field of a JSON error body, or null if the body is not JSON or has no
    /// such field.
    /// </summary>
    private static string? ParseError(string body)
    {
        try
        {
            return JsonNode.Parse(body)?["detail"]?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Synchronous so that FormClosing can use it. The field is read and nulled before the kill.
    /// The waits are capped at 3000 ms for the tracked process and 2000 ms for each other process,
    /// whatever waitMs is. A sweep by name then kills any remaining sing-box process.
    /// </summary>
    private void ForceKillSingBoxSync(int waitMs = 4000)
    {
        var proc = _singBox;
        _singBox = null;
        if (proc is { HasExited: false })
        {
            try
            {
                proc.Kill(entireProcessTree: true);
                proc.WaitForExit(Math.Min(waitMs, 3000));
            }
            catch { }
            finally
            {
                proc.Dispose();
            }
        }
        else
            proc?.Dispose();

        foreach (var p in Process.GetProcessesByName("sing-box"))
        {
            try
            {
                if (!p.HasExited)
                {
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(Math.Min(waitMs, 2000));
                }
            }
            catch { }
            finally
            {
                p.Dispose();
            }
        }
    }

    /// <summary>
    /// Cancels any in-flight connect, whose own cancel path then stops sing-box as well. The guard
    /// makes the Exited handler skip while this runs.
    /// </summary>
    private async Task DisconnectAsync()
    {
        if (_shuttingDown)
            return;
        if (Interlocked.CompareExchange(ref _disconnecting, 1, 0) != 0)
            return;

        try
        {
            _connectCts?.Cancel();
            SetStatus("Отключение…", Color.FromArgb(250, 204, 21));
            _disconnectBtn.Enabled = false;
            _connectBtn.Enabled = false;
            await StopSingBoxAsync(updateUi: true).ConfigureAwait(true);
            if (!_shuttingDown)
                SetConnectedUi(false);
        }
        finally
        {
            Interlocked.Exchange(ref _disconnecting, 0);
        }
    }

    /// <summary>
    /// Only the asynchronous sweep honours ct, so a cancelled connect can abort it with
    /// OperationCanceledException after the synchronous kill has already run.
    /// </summary>
    private async Task StopSingBoxAsync(bool updateUi, CancellationToken ct = default)
    {
        ForceKillSingBoxSync(5000);
        await EnsureNoSingBoxRunningAsync(ct);

        if (updateUi && !_shuttingDown)
            SetStatus("● Отключено", Color.FromArgb(239, 68, 68));
    }

    /// <summary>
    /// Touches controls directly, so it must run on the UI thread.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        _statusLabel.Text = text;
        _statusLabel.ForeColor = color;
    }
}
