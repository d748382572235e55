/*
 * Downloads a launcher executable into a local folder from a borderless WinForms window. Once the
 * window is shown, Check runs on a background thread to resolve the exe address. It takes a --url
 * argument or sidecar value, or else reads a release manifest found through the GitHub API or a
 * fixed fallback, and it reports the installed version. The primary button then starts Download on
 * another background thread. Download streams to a .part file, checks an optional sha256, replaces
 * the destination and can add a desktop shortcut. Worker threads reach controls only through UI,
 * and the _busy, _cancel and _ready fields decide what the primary button does next.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DigitalLoader
{
    /// <summary>
    /// Holds both the window and the download logic. Fields set by worker threads (_exeUrl, _sha,
    /// _total, _ready) are read back on the UI thread when the button is pressed.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Each base address can be overridden by a github or api key in the arguments or the
        /// sidecar file. Pick runs during static initialisation, so these lookups happen once per
        /// process.
        /// </summary>
        private static readonly string DefaultManifest =
            Pick("github", "https://github.com/") + OwnerRepo + "/releases/latest/download/latest.json";
        private static readonly string ReleaseBase =
            Pick("github", "https://github.com/") + OwnerRepo + "/releases/download/";
        private static readonly string ApiBase = Pick("api", "https://api.github.com");
        private const string OwnerRepo = "taldemex/digital-launcher";
        /// <summary>
        /// Col is the usable column width: 480 - 24 * 2 = 432 pixels. CapH is the height of the
        /// header strip that drags the window.
        /// </summary>
        private const int W = 480, H = 350, CapH = 42, Pad = 24, Radius = 20, Col = W - Pad * 2;

        private readonly Label _status, _detail, _pct;
        private readonly Bar _bar;
        private readonly Toggle _shortcut;
        private readonly AnimButton _primary, _secondary, _min, _close;
        private static readonly Font CapFont = new Font("Segoe UI", 9f);
        private Bitmap _logo;
        private string _dest, _exeUrl, _sha;
        private long _total;
        /// <summary>
        /// One thread writes these and another reads them, hence volatile. FormClosing also raises
        /// _cancel, so a running download stops when the window closes.
        /// </summary>
        private volatile bool _cancel, _busy;
        /// <summary>
        /// Stays empty until a download has been moved into place. It then holds the installed
        /// path, and the primary button launches that file instead of downloading.
        /// </summary>
        private string _ready = "";

        public MainForm()
        {
            // Resolved once at construction: a dest override wins, otherwise Target picks an
            // existing install or the desktop.
            _dest = Pick("dest", Target());

            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            KeyPreview = true;
            Text = "Digital Loader";
            BackColor = Color.Black;
            TransparencyKey = Color.Black;        // углы формы прозрачные
            ForeColor = Palette.Text;
            Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(W, H);
            StartPosition = FormStartPosition.CenterScreen;

            // The icon comes from the running executable; if that fails, _logo stays null and
            // OnPaint draws only the caption text.
            try
            {
                Icon ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                Icon = ic;
                _logo = ic.ToBitmap();
            }
            catch { /* иконки нет — просто текст */ }

            _status = new Label();
            _detail = new Label();
            _pct = new Label();
            _bar = new Bar();
            _shortcut = new Toggle("Ярлык на рабочий стол");
            _primary = AnimButton.Primary("Скачать");
            _secondary = AnimButton.Ghost("Выход");
            _min = AnimButton.Caption("—", Palette.Line);
            _close = AnimButton.Caption("✕", Palette.Danger);

            // шапка: логотип рисуется в OnPaint, справа две кнопочки окна
            Place(_min, W - 102, 8, 36, 26);
            Place(_close, W - 60, 8, 36, 26);
            _min.Click += (s, e) => WindowState = FormWindowState.Minimized;
            _close.Click += (s, e) => Close();

            var title = new Label
            {
                Text = "Digital Launcher",
                Font = new Font("Segoe UI", 15.5f, FontStyle.Bold),
                ForeColor = Color.White, BackColor = Palette.Bg,
                AutoSize = true, Location = new Point(Pad, CapH + 16),
            };
            var accent = new Panel { Location = new Point(Pad + 2, CapH + 52), Size = new Size(42, 3), BackColor = Palette.Accent };

            _status.ForeColor = Palette.Text; _status.BackColor = Palette.Bg;
            _status.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            _status.Location = new Point(Pad, CapH + 70); _status.Size = new Size(Col, 20);
            _status.Text = "Проверяю канал обновления…";
            _detail.ForeColor = Palette.Muted; _detail.BackColor = Palette.Bg;
            _detail.Location = new Point(Pad, CapH + 94); _detail.Size = new Size(Col, 44);
            _detail.AutoEllipsis = true;

            // The bar spans x 24 to 400 and the percentage label spans 408 to 456, which equals W
            // - Pad, so both line up with the right margin.
            _bar.Location = new Point(Pad, 194); _bar.Size = new Size(376, 18);
            _pct.Location = new Point(408, 193); _pct.Size = new Size(48, 18);
            _pct.TextAlign = ContentAlignment.MiddleRight;
            _pct.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _pct.ForeColor = Palette.Accent; _pct.BackColor = Palette.Bg; _pct.Text = "";

            _shortcut.Location = new Point(Pad, 232);
            _shortcut.Size = new Size(Col, 24);

            // Stays disabled until Check finishes, either with an address or in the retry state.
            Place(_primary, 254, 282, 202, 44);
            _primary.Enabled = false;
            _primary.Click += OnPrimary;
            Place(_secondary, Pad, 282, 202, 44);
            _secondary.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { title, accent, _status, _detail, _bar, _pct, _shortcut, _primary, _secondary, _min, _close });
            // The channel check starts only after the window is visible, so the worker's
            // BeginInvoke calls have a window handle to post to.
            Shown += (s, e) => Check();
            FormClosing += (s, e) => _cancel = true;
        }

        /// <summary>Кнопка рисуется на размер выше (запас под рост), на место садим её сам.</summary>
        private static void Place(AnimButton b, int x, int y, int w, int h)
        {
            // Grow is extra room for the hover enlargement. If Grow were 3, Place(b, 254, 282,
            // 202, 44) would give bounds 251,279 sized 208x50, so the resting button face still
            // covers the requested rectangle.
            b.SetBounds(x - b.Grow, y - b.Grow, w + b.Grow * 2, h + b.Grow * 2);
        }

        // ---------- внешний вид ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // сама панель — скруглённый прямоугольник, а шапка скругляется тем же контуром
            var bounds = new RectangleF(0.5f, 0.5f, W - 1, H - 1);
            // The half-pixel offset keeps the 1px outline on pixel centres, so antialiasing does
            // not smear it across two pixels.
            using (System.Drawing.Drawing2D.GraphicsPath card = Bar.Round(bounds, Radius))
            {
                using (var body = new SolidBrush(Palette.Bg)) g.FillPath(body, card);
                // Clipping to the card path gives the header rectangle the same rounded top
                // corners as the body.
                g.SetClip(card);
                using (var head = new SolidBrush(Palette.Header)) g.FillRectangle(head, 0, 0, W, CapH);
                g.ResetClip();
                using (var stroke = new Pen(Palette.Line, 1f)) g.DrawPath(stroke, card);
            }

            if (_logo != null)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(_logo, Pad, 12, 18, 18);
            }
            TextRenderer.DrawText(g, "Digital Loader", CapFont, new Point(50, 13), Palette.Muted);
        }

        // окно без рамки: за шапку тащится Windows
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left clicks within the top CapH pixels start a drag. Clicks on child controls
            // go to those controls, not to this handler.
            if (e.Button != MouseButtons.Left || e.Y >= CapH) return;
            // Releasing capture and posting a non-client button-down on the caption makes Windows
            // run its own move loop, as if a real title bar were grabbed.
            ReleaseCapture();
            SendMessage(Handle, WmNclButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter acts like a click on the primary button, but only while it is enabled.
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.Enter && _primary.Enabled) _primary.Press();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Win32 codes for a non-client left-button-down message and the caption hit-test result.
        /// </summary>
        private const int WmNclButtonDown = 0xA1, HtCaption = 2;

        // ---------- статус ----------

        /// <summary>Поток-качальщик → UI только через Invoke, иначе WinForms упадёт.</summary>
        private void UI(Action a)
        {
            if (IsDisposed) return;
            // BeginInvoke queues the action without blocking the worker. If the handle is already
            // gone it throws and the update is dropped.
            try { BeginInvoke(a); }
            catch { /* форму успели закрыть */ }
        }

        private void Say(string head, string detail)
        {
            UI(() => { _status.Text = head; _detail.Text = detail; });
        }

        // ---------- что качаем ----------

        private static string Arg(string name)
        {
            // Matches --name=value case-insensitively; the first match wins, and the value is
            // everything after the equals sign. For example, --dest=D:\x.exe gives D:\x.exe.
            string p = "--" + name + "=";
            foreach (string a in Environment.GetCommandLineArgs())
                if (a.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return a.Substring(p.Length);
            return null;
        }

        private static string Sidecar(string key)
        {
            try
            {
                // Reads DigitalLoader.json from the executable's folder on each call; any read
                // error counts as an absent key.
                string p = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath),
                    "DigitalLoader.json");
                return System.IO.File.Exists(p) ? Json.Str(System.IO.File.ReadAllText(p), key) : null;
            }
            catch { return null; }
        }

        private static string Pick(string key, string fallback)
        {
            // An argument beats the sidecar, which beats the fallback. An empty argument such as
            // --url= returns "" rather than null, so it still wins here; callers that test
            // IsNullOrEmpty then treat it as absent.
            return Arg(key) ?? Sidecar(key) ?? fallback;
        }

        // ---------- канал обновления ----------

        private void Check()
        {
            // Marked as a background thread so network waits don't freeze the window and don't
            // keep the process alive after it closes.
            new Thread(() =>
            {
                string latest = "";
                try
                {
                    string direct = Pick("url", null);        // адрес exe прямо, без манифеста
                    if (!string.IsNullOrEmpty(direct))
                    {
                        // With a direct address there is no manifest, so no version is shown and
                        // no hash or size is set here.
                        _exeUrl = direct;
                    }
                    else
                    {
                        // An explicit manifest key comes first; otherwise the URL is derived from
                        // the latest release tag.
                        string manifest = Pick("manifest", null);
                        if (string.IsNullOrEmpty(manifest)) manifest = NewestManifest();
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(manifest);
                        req.UserAgent = "DigitalLoader";
                        req.Timeout = 12000;
                        string json;
                        using (var resp = req.GetResponse())
                        using (var net = resp.GetResponseStream())
                            json = new System.IO.StreamReader(net, Encoding.UTF8).ReadToEnd();
                        // Missing fields come back as null or 0. An empty version is shown as "—",
                        // and an exeSize of 0 lets Download fall back to Content-Length.
                        latest = Json.Str(json, "version") ?? "";
                        _exeUrl = Json.Str(json, "exe");
                        _sha = Json.Str(json, "exeSha256");
                        _total = Json.Num(json, "exeSize");
                        // When the manifest gives no exe, or one not ending in ".exe" (a
                        // case-sensitive test), the name is built from the version. Version 1.4.0
                        // gives .../download/v1.4.0/DigitalLauncher-1.4.0-portable.exe.
                        if (string.IsNullOrEmpty(_exeUrl) || !_exeUrl.EndsWith(".exe"))
                            _exeUrl = ReleaseBase + "v" + latest + "/DigitalLauncher-" + latest + "-portable.exe";
                        // Resolving against the manifest URL lets a relative name such as app.exe
                        // point next to latest.json, while an absolute address passes through
                        // unchanged.
                        _exeUrl = new Uri(new Uri(manifest), _exeUrl).ToString();
                    }

                    // Reads the product version of the file at _dest, or returns null if nothing
                    // is there yet.
                    string installed = InstalledVersion();
                    Say("Последняя версия " + (latest == "" ? "—" : latest),
                        "Файл " + Mb(_total) + " → " + Shorten(_dest) + "\n" +
                        (installed == null
                            ? "Лаунчер скачивается впервые, ничего трогать не будем."
                            : "На диске уже стоит " + installed + " — заменим файл целиком, настройки и моды останутся."));
                }
                catch (Exception e)
                {
                    // Any failure above, including a malformed manifest URI, ends here with the
                    // button in retry mode. If _exeUrl is still empty, OnPrimary reruns Check
                    // instead of downloading.
                    Say("Канал недоступен", Friendly(e));
                    UI(() => { _primary.Text = "Повторить"; _primary.Enabled = true; });
                    return;
                }
                UI(() => { _primary.Text = "Скачать"; _primary.Enabled = true; });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Адрес манифеста последнего релиза по данным GitHub API.
        /// Если GitHub не ответил или не отдал тег — адрес по умолчанию.
        /// </summary>
        private static string NewestManifest()
        {
            try
            {
                // GitHub's API rejects requests without a User-Agent, which is why every request
                // here sets one.
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(ApiBase + "/repos/" + OwnerRepo + "/releases/latest");
                req.UserAgent = "DigitalLoader";
                req.Timeout = 8000;
                string json;
                using (var resp = req.GetResponse())
                using (var net = resp.GetResponseStream())
                    json = new System.IO.StreamReader(net, Encoding.UTF8).ReadToEnd();
                string tag = Json.Str(json, "tag_name");
                // The tag is placed into the path as-is, so tag v2.0 gives
                // .../releases/download/v2.0/latest.json.
                if (!string.IsNullOrEmpty(tag)) return ReleaseBase + tag + "/latest.json";
            }
            catch { /* GitHub недоступен — возьмём запасной адрес */ }
            return DefaultManifest;
        }

        // ---------- куда писать ----------

        private static string DesktopDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>
        /// Куда качать: если на рабочем столе уже лежит наш лаунчер — в него.
        /// Иначе — в локальную папку пользователя, если он уже там; по умолчанию — на рабочий стол.
        /// </summary>
        private static string Target()
        {
            // Lookup order: an existing desktop copy, then an existing copy under
            // LocalApplicationData\DigitalLauncher, otherwise the desktop path even though no file
            // exists there yet.
            string onDesk = System.IO.Path.Combine(DesktopDir(), "DigitalLauncher.exe");
            if (System.IO.File.Exists(onDesk)) return onDesk;
            string local = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DigitalLauncher", "DigitalLauncher.exe");
            return System.IO.File.Exists(local) ? local : onDesk;
        }

        private static string Shorten(string path)
        {
            // Paths of 46 characters or fewer are shown whole. Longer ones keep their first 22
            // characters, an ellipsis and the file name. For example,
            // C:\Users\someone\AppData\Local\DigitalLauncher\DigitalLauncher.exe becomes
            // C:\Users\someone\AppDa…DigitalLauncher.exe.
            if (string.IsNullOrEmpty(path) || path.Length <= 46) return path;
            return path.Substring(0, 22) + "…" + System.IO.Path.GetFileName(path);
        }

        private string InstalledVersion()
        {
            try
            {
                // The file may be missing, and an empty ProductVersion also counts as no install.
                string file = _dest ?? Target();
                if (!System.IO.File.Exists(file)) return null;
                string v = System.Diagnostics.FileVersionInfo.GetVersionInfo(file).ProductVersion;
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }
        }

        // ---------- скачивание ----------

        private void OnPrimary(object s, EventArgs e)
        {
            // The button's meaning is chosen in this order: finished means run and close;
            // downloading means request cancel; no address means recheck; anything else starts a
            // download.
            if (_ready != "") { Run(_ready); Close(); return; }
            // This only raises a flag; the worker notices it after its next read returns.
            if (_busy) { _cancel = true; Say("Отменяю…", ""); return; }
            if (string.IsNullOrEmpty(_exeUrl)) { _primary.Enabled = false; Check(); return; }   // канал не ответил — проверяем снова
            Start();
        }

        private void Start()
        {
            // Guards against a second worker if Start is reached while a download is running.
            if (_busy) return;
            if (string.IsNullOrEmpty(_exeUrl)) { Say("Нечего скачивать", "Канал не отдал адрес exe."); return; }
            _busy = true; _cancel = false;
            UI(() => { _primary.Text = "Отменить"; _secondary.Text = "Выход"; _shortcut.Enabled = false; _bar.Value = 0; _pct.Text = ""; });
            new Thread(Download) { IsBackground = true }.Start();
        }

        private void Download()
        {
            // Data goes to dest.part first, so an existing launcher stays intact until the whole
            // file has arrived and passed the hash check.
            string partial = _dest + ".part";
            long done = 0, lastDone = 0, lastMs = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // GetFullPath lets a relative dest override resolve against the working directory
                // before its folder is created.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_dest)));
                var http = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(_exeUrl);
                http.UserAgent = "DigitalLoader";
                // Timeout limits getting the response, while ReadWriteTimeout limits each stream
                // read.
                http.Timeout = 20000;
                http.ReadWriteTimeout = 60000;
                using (var resp = http.GetResponse())
                using (var net = resp.GetResponseStream())
                using (var file = new System.IO.FileStream(partial, System.IO.FileMode.Create,
                                                          System.IO.FileAccess.Write, System.IO.FileShare.None, 65536))
                {
                    // A manifest size takes precedence over Content-Length. Content-Length is -1
                    // when the server omits it, which keeps the bar at 0 and shows megabytes
                    // instead of a percentage.
                    if (_total <= 0) _total = resp.ContentLength;
                    var buf = new byte[65536];
                    int n;
                    while ((n = net.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancellation is seen only after a read returns, so a stalled read can
                        // delay it until ReadWriteTimeout.
                        if (_cancel) throw new OperationCanceledException();
                        file.Write(buf, 0, n);
                        done += n;

                        long now = clock.ElapsedMilliseconds;
                        if (now - lastMs < 150) continue;     // обновляем UI не чаще 7 раз в секунду
                        // Bytes since the last report over the milliseconds since then: 1,572,864
                        // bytes in 300 ms gives 5,242,880 B/s, shown as 5 МБ/с. Math.Max keeps the
                        // divisor at least 1.
                        double speed = (done - lastDone) * 1000.0 / Math.Max(1, now - lastMs) / (1024.0 * 1024);
                        lastDone = done; lastMs = now;

                        // For example, 31,457,280 of 125,829,120 bytes gives 25 and a bar value of
                        // 0.25.
                        int pct = _total > 0 ? (int)(done * 100 / _total) : 0;
                        string det = Mb(done) + " из " + Mb(_total) + " · " + speed.ToString("0.#") + " МБ/с";
                        double val = _total > 0 ? (double)done / _total : 0;
                        string pctText = _total > 0 ? pct + "%" : Mb(done);
                        // The closure captures per-iteration locals, so a queued update shows the
                        // values from its own moment.
                        UI(() => { _bar.Value = val; _pct.Text = pctText; _status.Text = "Скачиваю лаунчер"; _detail.Text = det; });
                    }
                }

                // Runs only when the manifest supplied exeSha256; the comparison trims the
                // expected value and ignores case.
                if (!string.IsNullOrEmpty(_sha))
                {
                    Say("Проверяю sha256", "");
                    string got = Sha256(partial);
                    if (!string.Equals(got, _sha.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new Exception("файл не совпал с контрольной суммой канала");
                }

                try
                {
                    // File.Move fails if the target exists, so the old file is removed first. An
                    // exe that is still running cannot be deleted, and that IO or access error
                    // becomes the close-and-retry message.
                    if (System.IO.File.Exists(_dest)) System.IO.File.Delete(_dest);
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    throw new Exception("Лаунчер сейчас запущен. Закрой его и нажми «Повторить».");
                }
                System.IO.File.Move(partial, _dest);

                // ярлык — только если лаунчер не уже на рабочем столе
                // (тогда _dest == ярлык, дублировать незачем)
                bool onDesk = string.Equals(System.IO.Path.GetDirectoryName(_dest) ?? "",
                    DesktopDir(), StringComparison.OrdinalIgnoreCase);
                // MakeShortcut returns null on any failure, which the message below reports as not
                // created.
                string link = _shortcut.Checked && !onDesk ? MakeShortcut(_dest) : null;

                // Set before the UI update, so the next press of the primary button runs the
                // installed file.
                _ready = _dest;
                UI(() =>
                {
                    _bar.Value = 1;
                    _pct.Text = "100%";
                    _status.Text = "Готово — лаунчер установлен";
                    _detail.Text = Shorten(_dest) + " · " + Mb(new System.IO.FileInfo(_dest).Length) + "\n" +
                        (link != null ? "Ярлык на рабочем столе: " + System.IO.Path.GetFileName(link)
                                      : onDesk ? "Лаунчер лежит на рабочем столе — ярлык не нужен."
                                               : "Ярлык на рабочем столе не создавался.");
                    _primary.Text = "Запустить лаунчер";
                    _secondary.Text = "Готово";
                    _primary.Enabled = true; _secondary.Enabled = true;
                });
            }
            catch (OperationCanceledException)
            {
                // Removes the partial file; the destination has not been touched yet because the
                // move comes after the loop.
                TryDelete(partial);
                Say("Скачивание отменено", "Файл не тронут.");
                UI(() => { _primary.Text = "Скачать"; _shortcut.Enabled = true; _bar.Value = 0; _pct.Text = ""; });
            }
            catch (Exception e)
            {
                TryDelete(partial);
                Say("Скачивание не удалось", Friendly(e));
                UI(() => { _primary.Text = "Повторить"; _shortcut.Enabled = true; });
            }
            finally
            {
                // Runs on every path, so a later Start is allowed again after success, cancel or
                // failure.
                _busy = false;
                if (_cancel && _ready == "") TryDelete(partial);
            }
        }

        /// <summary>Ярлык через WScript.Shell — без добавления COM-ссылок в проект.</summary>
        private static string MakeShortcut(string exe)
        {
            try
            {
                // Uses the ProgID with late binding; it returns null when WScript.Shell is not
                // registered.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;
                dynamic shell = Activator.CreateInstance(shellType);
                string desktop = DesktopDir();
                // Uses the same .lnk name each time, so a later install writes to the same
                // shortcut path.
                dynamic lnk = shell.CreateShortcut(System.IO.Path.Combine(desktop, "Digital Launcher.lnk"));
                lnk.TargetPath = exe;
                lnk.WorkingDirectory = System.IO.Path.GetDirectoryName(exe);
                // ",0" selects the first icon inside the exe.
                lnk.IconLocation = exe + ",0";
                lnk.Description = "Digital Launcher";
                lnk.Save();
                return System.IO.Path.Combine(desktop, "Digital Launcher.lnk");
            }
            catch { return null; }
        }

        private static void TryDelete(string f)
        {
            // Errors are swallowed, since cleanup must not replace the message already shown.
            try { if (System.IO.File.Exists(f)) System.IO.File.Delete(f); } catch { }
        }

        private static void Run(string file)
        {
            // UseShellExecute lets the shell start the file; failures are ignored, so the form
            // still closes afterwards.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
            catch { }
        }

        private static string Mb(long bytes)
        {
            // Converts to mebibytes with at most one decimal, using the current culture's decimal
            // separator. 15,728,640 gives "15 МБ", and 0 or -1 (unknown) gives "—".
            return bytes > 0 ? (bytes / (1024.0 * 1024.0)).ToString("0.#") + " МБ" : "—";
        }

        private static string Friendly(Exception e)
        {
            // A WebException with an HTTP response is reported by status code, e.g. "Сервер
            // ответил 404 Not Found". Without a response it is reported as no connection, IO
            // errors as disk errors, and anything else by its message.
            var we = e as System.Net.WebException;
            if (we != null)
            {
                var resp = we.Response as System.Net.HttpWebResponse;
                if (resp != null) return "Сервер ответил " + (int)resp.StatusCode + " " + resp.StatusDescription;
                return "Нет связи — " + we.Message;
            }
            var io = e as System.IO.IOException;
            if (io != null) return "Диск не отдал файл: " + io.Message;
            return e.Message;
        }

        private static string Sha256(string file)
        {
            using (var h = SHA256.Create())
            using (var fs = System.IO.File.OpenRead(file))
            {
                var sb = new StringBuilder(64);
                // Lowercase hex, two characters per byte, 64 in total, which matches the
                // case-insensitive comparison in Download.
                foreach (byte b in h.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Pulls single values out of JSON text with regular expressions. Each takes the first match
    /// anywhere in the text, whatever its nesting.
    /// </summary>
    internal static class Json
    {
        public static string Str(string json, string key)
        {
            // Matches a quoted string that may contain backslash escapes. Only \", \/ and \\ are
            // unescaped; sequences such as \n stay as written.
            var m = System.Text.RegularExpressions.Regex.Match(json,
                "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\/", "/").Replace("\\\\", "\\") : null;
        }

        public static long Num(string json, string key)
        {
            // Accepts only unsigned digit runs. No match, or a number too large for long, gives 0.
            var m = System.Text.RegularExpressions.Regex.Match(json,
                "\"" + key + "\"\\s*:\\s*([0-9]+)");
            long v;
            return m.Success && long.TryParse(m.Groups[1].Value, out v) ? v : 0;
        }
    }
}
