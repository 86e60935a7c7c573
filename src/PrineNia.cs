/*
 * Runs a borderless WinForms window that checks the game folder against a server manifest,
 * downloads whatever is missing or different, and then starts the game. The form constructor
 * builds the controls, reads or creates launcher_config.json and starts a BackgroundWorker. The
 * worker fetches the manifest from the primary URL or the fallback, compares each listed file by
 * existence, size and MD5, and downloads mismatches in parallel with verification. Progress
 * travels to the UI thread as ProgressInfo objects and the final outcome as an UpdateResult. On
 * success the game process starts with a time-based token and the launcher exits; on failure the
 * play button becomes a retry button that restarts the worker.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Diagnostics;

namespace PrineNia
{
    /// <summary>
    /// Settings read from launcher_config.json, with property names matching the JSON keys. The
    /// constructor's values are the defaults when no file exists, and also for keys a file leaves
    /// out, since the serializer builds the object with this constructor before setting properties.
    /// </summary>
    public class LauncherConfig
    {
        public string api_url { get; set; }
        public string fallback_api_url { get; set; }
        public string game_executable { get; set; }
        public string launch_args { get; set; }

        public LauncherConfig()
        {
            api_url = "https://game-updates.example";
            fallback_api_url = "http://203.0.113.10:8080";
            game_executable = "PelteNor_Game.exe";
            launch_args = "--from-launcher";
        }
    }

    public class ManifestFileItem
    {
        public string path { get; set; }
        /// <summary>
        /// Held as object because the JSON number may arrive as whatever numeric type the
        /// serializer picks; GetSize converts it.
        /// </summary>
        public object size { get; set; }
        public string md5 { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Returns the expected byte count, or 0 when size is absent; a 0 here makes any nonempty
        /// local or downloaded file count as a size mismatch.
        /// </summary>
        public long GetSize() {
            if (size == null) return 0;
            return Convert.ToInt64(size);
        }
    }

    /// <summary>
    /// Only files drives the update; version and platform are written to the log.
    /// </summary>
    public class ManifestData
    {
        public string version { get; set; }
        public string platform { get; set; }
        public string updated_at { get; set; }
        public object total_files { get; set; }
        public object total_bytes { get; set; }
        public List<ManifestFileItem> files { get; set; }
    }

    /// <summary>
    /// Owns the UI, the update worker and the launch step; config must be loaded before the worker
    /// starts, because DoWork and the launch both read it.
    /// </summary>
    public class LauncherForm : Form
    {
        private LauncherConfig config;
        /// <summary>
        /// Base URL of whichever server supplied the manifest; relative download URLs are joined to
        /// it so files come from that same server.
        /// </summary>
        private string activeApiUrl;
        private Label lblTitle, lblSubtitle, lblStatus, lblDetail, lblPercent, lblFooter;
        private ProgressBar progressBar;
        private Button btnClose, btnMinimize, btnPlay;
        private BackgroundWorker updateWorker;
        /// <summary>
        /// Drag state for moving the borderless window: screen positions of the cursor and the form
        /// captured at mouse-down.
        /// </summary>
        private bool dragging = false;
        private Point dragCursorPoint;
        private Point dragFormPoint;

        /// <summary>
        /// Appends a timestamped line to launcher.log beside the executable; every exception is
        /// swallowed so logging can't break the UI or the worker threads that also call it.
        /// </summary>
        public static void Log(string msg)
        {
            try {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
                File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + msg + Environment.NewLine);
            } catch {}
        }

        /// <summary>
        /// The order matters: controls must exist before progress events arrive, and config must be
        /// set before the worker reads it.
        /// </summary>
        public LauncherForm()
        {
            Log("=== PrineNia Started ===");
            InitializeComponent();
            LoadConfiguration();
            StartUpdateProcess();
        }

        /// <summary>
        /// Builds the fixed 580x310 borderless layout by hand. Background and logo are read into a
        /// MemoryStream first, so the image doesn't keep the file on disk open; a failed image load
        /// is ignored and the form keeps its flat colour. When the logo loads, the text title is
        /// hidden, since both occupy the top-left corner. The play button starts disabled; the
        /// failure path enables it.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ClientSize = new Size(580, 310);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(16, 18, 27);
            this.ForeColor = Color.White;
            this.DoubleBuffered = true;

            // Set Background Picture
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string bgPath = Path.Combine(baseDir, "textures", "bg_update.jpg");
            if (File.Exists(bgPath))
            {
                try {
                    this.BackgroundImage = Image.FromStream(new MemoryStream(File.ReadAllBytes(bgPath)));
                    this.BackgroundImageLayout = ImageLayout.Stretch;
                } catch {}
            }

            // Title Label
            lblTitle = new Label();
            lblTitle.Text = "PELTENOR";
            lblTitle.Font = new Font("Segoe UI", 18, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(234, 179, 8);
            lblTitle.Location = new Point(24, 20);
            lblTitle.AutoSize = true;
            lblTitle.BackColor = Color.Transparent;
            this.Controls.Add(lblTitle);

            // Logo Image (if exists)
            string logoImgPath = Path.Combine(baseDir, "textures", "logo.png");
            if (File.Exists(logoImgPath))
            {
                try {
                    PictureBox picLogo = new PictureBox();
                    picLogo.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(logoImgPath)));
                    picLogo.SizeMode = PictureBoxSizeMode.Zoom;
                    picLogo.BackColor = Color.Transparent;
                    picLogo.Location = new Point(24, 15);
                    picLogo.Size = new Size(180, 50);
                    this.Controls.Add(picLogo);
                    lblTitle.Visible = false;
                } catch {}
            }

            // Subtitle Label
            lblSubtitle = new Label();
            lblSubtitle.Text = "Launcher & Auto-Updater";
            lblSubtitle.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            lblSubtitle.ForeColor = Color.FromArgb(226, 232, 240);
            lblSubtitle.Location = new Point(210, 30);
            lblSubtitle.AutoSize = true;
            lblSubtitle.BackColor = Color.Transparent;
            this.Controls.Add(lblSubtitle);

            // Minimize Button
            btnMinimize = new Button();
            btnMinimize.Text = "─";
            btnMinimize.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            btnMinimize.ForeColor = Color.FromArgb(148, 163, 184);
            btnMinimize.BackColor = Color.Transparent;
            btnMinimize.FlatStyle = FlatStyle.Flat;
            btnMinimize.FlatAppearance.BorderSize = 0;
            btnMinimize.Location = new Point(500, 12);
            btnMinimize.Size = new Size(30, 30);
            btnMinimize.Click += (s, e) => WindowState = FormWindowState.Minimized;
            this.Controls.Add(btnMinimize);

            // Close Button
            btnClose = new Button();
            btnClose.Text = "✕";
            btnClose.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            btnClose.ForeColor = Color.FromArgb(148, 163, 184);
            btnClose.BackColor = Color.Transparent;
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Location = new Point(535, 12);
            btnClose.Size = new Size(30, 30);
            btnClose.Click += (s, e) => Application.Exit();
            btnClose.MouseEnter += (s, e) => btnClose.ForeColor = Color.FromArgb(239, 68, 68);
            btnClose.MouseLeave += (s, e) => btnClose.ForeColor = Color.FromArgb(148, 163, 184);
            this.Controls.Add(btnClose);

            // Status Label
            lblStatus = new Label();
            lblStatus.Text = "Comprobando actualizaciones con el servidor...";
            lblStatus.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            lblStatus.ForeColor = Color.FromArgb(241, 245, 249);
            lblStatus.BackColor = Color.Transparent;
            lblStatus.Location = new Point(26, 115);
            lblStatus.Size = new Size(528, 25);
            this.Controls.Add(lblStatus);

            // ProgressBar
            progressBar = new ProgressBar();
            progressBar.Location = new Point(26, 150);
            progressBar.Size = new Size(528, 20);
            progressBar.Style = ProgressBarStyle.Continuous;
            this.Controls.Add(progressBar);

            // Detail Label
            lblDetail = new Label();
            lblDetail.Text = "Conectando...";
            lblDetail.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            lblDetail.ForeColor = Color.FromArgb(203, 213, 225);
            lblDetail.BackColor = Color.Transparent;
            lblDetail.Location = new Point(26, 178);
            lblDetail.Size = new Size(400, 20);
            this.Controls.Add(lblDetail);

            // Percent Label
            lblPercent = new Label();
            lblPercent.Text = "0%";
            lblPercent.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblPercent.ForeColor = Color.FromArgb(56, 189, 248);
            lblPercent.BackColor = Color.Transparent;
            lblPercent.Location = new Point(430, 178);
            lblPercent.Size = new Size(124, 20);
            lblPercent.TextAlign = ContentAlignment.TopRight;
            this.Controls.Add(lblPercent);

            // Play Button
            btnPlay = new Button();
            btnPlay.Text = "Iniciar Juego";
            btnPlay.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            btnPlay.ForeColor = Color.White;
            btnPlay.BackColor = Color.FromArgb(37, 99, 235);
            btnPlay.FlatStyle = FlatStyle.Flat;
            btnPlay.FlatAppearance.BorderSize = 0;
            btnPlay.Location = new Point(26, 230);
            btnPlay.Size = new Size(160, 40);
            btnPlay.Enabled = false;
            btnPlay.Click += new EventHandler(BtnPlay_Click);
            this.Controls.Add(btnPlay);

            // Footer Label
            lblFooter = new Label();
            lblFooter.Text = "PelteNor Online • 2026";
            lblFooter.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblFooter.ForeColor = Color.FromArgb(226, 232, 240);
            lblFooter.BackColor = Color.Transparent;
            lblFooter.Location = new Point(200, 242);
            lblFooter.Size = new Size(354, 20);
            lblFooter.TextAlign = ContentAlignment.MiddleRight;
            this.Controls.Add(lblFooter);

            // Event Handlers for dragging
            this.MouseDown += new MouseEventHandler(Form_MouseDown);
            this.MouseMove += new MouseEventHandler(Form_MouseMove);
            this.MouseUp += new MouseEventHandler(Form_MouseUp);

            // Paint border
            this.Paint += new PaintEventHandler(Form_Paint);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Draws a 1-pixel outline because the form has no system border; the -1 keeps the right
        /// and bottom edges inside the client area.
        /// </summary>
        private void Form_Paint(object sender, PaintEventArgs e)
        {
            using (Pen p = new Pen(Color.FromArgb(45, 55, 72), 1)) {
                e.Graphics.DrawRectangle(p, 0, 0, this.Width - 1, this.Height - 1);
            }
        }

        /// <summary>
        /// Records where the cursor and the form were on screen when the left button went down over
        /// the form background.
        /// </summary>
        private void Form_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) {
                dragging = true;
                dragCursorPoint = Cursor.Position;
                dragFormPoint = Location;
            }
        }

        /// <summary>
        /// The new location is the starting form position plus the cursor's movement since
        /// mouse-down; e.g. form at (100,100) and cursor moved from (300,200) to (320,190) gives
        /// (120,90).
        /// </summary>
        private void Form_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragging) {
                Point dif = Point.Subtract(Cursor.Position, new Size(dragCursorPoint));
                Location = Point.Add(dragFormPoint, new Size(dif));
            }
        }

        private void Form_MouseUp(object sender, MouseEventArgs e)
        {
            dragging = false;
        }

        /// <summary>
        /// A missing file is replaced by the defaults, which are also written back to disk. An
        /// unreadable or malformed file falls back to defaults without overwriting it.
        /// </summary>
        private void LoadConfiguration()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string configPath = Path.Combine(baseDir, "launcher_config.json");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            if (File.Exists(configPath)) {
                try {
                    string content = File.ReadAllText(configPath);
                    config = serializer.Deserialize<LauncherConfig>(content);
                    Log("Configuration loaded from launcher_config.json");
                } catch (Exception ex) {
                    Log("Error reading config: " + ex.Message);
                    config = new LauncherConfig();
                }
            } else {
                config = new LauncherConfig();
                try {
                    // Write failures are ignored; the defaults still apply for this run.
                    File.WriteAllText(configPath, serializer.Serialize(config));
                    Log("Default launcher_config.json written");
                } catch {}
            }
        }

        /// <summary>
        /// Creates a fresh worker on each call, including retries, and replaces the field, so
        /// ReportProgress in DoWork goes through the worker that is running.
        /// </summary>
        private void StartUpdateProcess()
        {
            updateWorker = new BackgroundWorker();
            updateWorker.WorkerReportsProgress = true;
            updateWorker.DoWork += new DoWorkEventHandler(UpdateWorker_DoWork);
            updateWorker.ProgressChanged += new ProgressChangedEventHandler(UpdateWorker_ProgressChanged);
            updateWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateWorker_RunWorkerCompleted);
            updateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it touches no controls directly: UI text goes through
        /// ReportProgress and the outcome through e.Result. The progress scale is split into 0-5
        /// for connecting, 5-25 for checking local files and 25-100 for downloads.
        /// </summary>
        private void UpdateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            activeApiUrl = config.api_url;
            ManifestData manifest = null;

            // Step 1: Try primary and fallback
            Log("Checking primary API: " + config.api_url);
            // FetchManifest returns null on any failure, which is what triggers the fallback; an
            // empty fallback URL skips it.
            manifest = FetchManifest(config.api_url);
            if (manifest == null && !string.IsNullOrEmpty(config.fallback_api_url)) {
                Log("Primary API unreachable, trying fallback: " + config.fallback_api_url);
                activeApiUrl = config.fallback_api_url;
                manifest = FetchManifest(config.fallback_api_url);
            }

            if (manifest == null) {
                Log("Update server unreachable");
                e.Result = new UpdateResult {
                    Success = false,
                    Error = "No se pudo conectar al servidor de actualizaciones."
                };
                return;
            }

            Log(string.Format("Manifest received: version={0}, platform={1}, files_count={2}",
                manifest.version, manifest.platform, manifest.files != null ? manifest.files.Count : 0));

            // Step 2: Check local files and calculate differences
            updateWorker.ReportProgress(5, new ProgressInfo {
                Status = "Verificando archivos locales...",
                Detail = "Calculando diferencias...",
                Percent = 5
            });

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            List<ManifestFileItem> filesToDownload = new List<ManifestFileItem>();

            // Any path that escapes the game folder aborts the whole update before a single file
            // is downloaded.
            if (manifest.files != null && manifest.files.Count > 0)
            {
                for (int i = 0; i < manifest.files.Count; i++)
                {
                    ManifestFileItem file = manifest.files[i];
                    string localPath = ResolveLocalPath(baseDir, file.path);
                    if (localPath == null) {
                        Log("Manifest path outside game folder: " + file.path);
                        e.Result = new UpdateResult {
                            Success = false,
                            Error = "Ruta de archivo no válida en el manifiesto: " + file.path
                        };
                        return;
                    }
                    bool needsUpdate = false;

                    // Checks go from cheap to costly: existence, then length, and only when the
                    // length matches is the file's MD5 computed.
                    if (!File.Exists(localPath)) {
                        needsUpdate = true;
                        Log("File missing: " + file.path);
                    } else {
                        FileInfo fi = new FileInfo(localPath);
                        if (fi.Length != file.GetSize()) {
                            needsUpdate = true;
                            Log(string.Format("File size mismatch: {0} (local {1} != remote {2})",
                                file.path, fi.Length, file.GetSize()));
                        } else {
                            string localMd5 = CalculateMD5(localPath);
                            // CalculateMD5 yields lowercase hex, so the case-insensitive compare
                            // also accepts an uppercase manifest hash.
                            if (!string.Equals(localMd5, file.md5, StringComparison.OrdinalIgnoreCase)) {
                                needsUpdate = true;
                                Log(string.Format("File MD5 mismatch: {0} (local {1} != remote {2})",
                                    file.path, localMd5, file.md5));
                            }
                        }
                    }

                    if (needsUpdate) {
                        filesToDownload.Add(file);
                    }

                    // Maps the check phase onto 5-25; with 4 files, pct is 5+(1*20/4)=10 after the
                    // first and 25 after the last.
                    int pct = 5 + (int)(((i + 1) * 20.0) / manifest.files.Count);
                    updateWorker.ReportProgress(pct, new ProgressInfo {
                        Status = "Verificando archivos locales...",
                        Detail = string.Format("Verificados {0} de {1} recursos...", i + 1, manifest.files.Count),
                        Percent = pct
                    });
                }
            }

            // Step 3: Download missing or mismatched files
            if (filesToDownload.Count == 0) {
                // Nothing to fetch, so this jumps to 100% and succeeds with UpdatedCount 0; the
                // 600 ms pause keeps the message on screen before the completed handler launches
                // the game.
                Log("All files up to date.");
                updateWorker.ReportProgress(100, new ProgressInfo {
                    Status = "¡Juego actualizado!",
                    Detail = "Iniciando PelteNor...",
                    Percent = 100
                });
                Thread.Sleep(600);
                e.Result = new UpdateResult { Success = true, UpdatedCount = 0 };
                return;
            }

            Log("Files to download: " + filesToDownload.Count);

            // Raise the connection limit for parallel downloads
            ServicePointManager.DefaultConnectionLimit = 16;

            // Counters shared by the parallel downloads: doneCount and failCount change through
            // Interlocked, and firstErr is set once under errLock, so the reported error is the
            // first failure recorded. The connection limit set just above exceeds the six parallel
            // downloads, so requests to one host don't queue behind each other.
            int totalCount = filesToDownload.Count;
            int doneCount = 0;
            int failCount = 0;
            string firstErr = null;
            object errLock = new object();

            // Up to six files download at once. A failure raises failCount and calls Stop, which
            // keeps new iterations from starting; the check at the top makes iterations that slip
            // through return early.
            Parallel.ForEach(filesToDownload, new ParallelOptions { MaxDegreeOfParallelism = 6 }, (ManifestFileItem file, ParallelLoopState loopState) =>
            {
                if (failCount > 0) return;

                string localPath = ResolveLocalPath(baseDir, file.path);
                if (localPath == null) {
                    Interlocked.Increment(ref failCount);
                    lock (errLock) {
                        if (firstErr == null) firstErr = "Ruta de archivo no válida en el manifiesto: " + file.path;
                    }
                    loopState.Stop();
                    return;
                }
                // The temp name carries the managed thread id, so concurrent downloads never share
                // a temp file, and the real file is only touched once a download has been
                // verified.
                string tempPath = localPath + ".tmp_" + Thread.CurrentThread.ManagedThreadId;

                // Absolute http/https URLs are used as given; anything else is joined to the
                // server that served the manifest, e.g. base "B/" and url "/files/a.pak" give
                // "B/files/a.pak".
                string dlUrl = file.url;
                if (!dlUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !dlUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    dlUrl = activeApiUrl.TrimEnd('/') + "/" + file.url.TrimStart('/');
                }

                // Creates missing subfolders; a failure here surfaces as a download error below.
                string dir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) {
                    try { Directory.CreateDirectory(dir); } catch {}
                }

                bool ok = false;
                Exception lastEx = null;
                // Up to three attempts. Each downloads to the temp path, checks length and MD5
                // against the manifest, then replaces the target. A failed attempt deletes the
                // temp file and waits 350, 700 or 1050 ms, the last wait happening even after the
                // final attempt.
                for (int attempt = 1; attempt <= 3 && !ok; attempt++) {
                    try {
                        using (WebClient wc = new WebClient()) {
                            wc.Headers.Add("User-Agent", "PrineNia/1.0");
                            wc.DownloadFile(dlUrl, tempPath);
                        }
                        if (new FileInfo(tempPath).Length != file.GetSize() || !string.Equals(CalculateMD5(tempPath), file.md5, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("el archivo descargado no coincide con el manifiesto");
                        // File.Move fails when the destination exists, hence the delete first.
                        if (File.Exists(localPath)) File.Delete(localPath);
                        File.Move(tempPath, localPath);
                        ok = true;
                    } catch (Exception dex) {
                        lastEx = dex;
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch {}
                        Thread.Sleep(350 * attempt);
                    }
                }

                if (!ok) {
                    Interlocked.Increment(ref failCount);
                    lock (errLock) {
                        if (firstErr == null) firstErr = "Error al descargar: " + file.path + (lastEx != null ? " (" + lastEx.Message + ")" : "");
                    }
                    loopState.Stop();
                    return;
                }

                // The download phase maps onto 25-100; with 3 files, done=1 gives pct 25+25=50 and
                // dpct 33, and done=3 gives 100 for both.
                int done = Interlocked.Increment(ref doneCount);
                int pct = 25 + (int)((done * 75.0) / totalCount);
                int dpct = totalCount > 0 ? Math.Min(100, (int)((done * 100.0) / totalCount)) : 100;
                updateWorker.ReportProgress(pct, new ProgressInfo {
                    Status = string.Format("Descargando contenido del juego ({0}/{1})... Por favor espera", done, totalCount),
                    Detail = string.Format("Progreso: {0}% ({1}/{2})", dpct, done, totalCount),
                    Percent = Math.Min(100, pct)
                });
            });

            // One failed file fails the whole update; files already replaced stay in place and
            // pass the checks on a retry.
            if (failCount > 0) {
                Log("Update failed: " + firstErr);
                e.Result = new UpdateResult {
                    Success = false,
                    Error = firstErr ?? "No se pudieron descargar todos los archivos."
                };
                return;
            }

            Log("All updates downloaded successfully.");
            updateWorker.ReportProgress(100, new ProgressInfo {
                Status = "¡Actualización completada!",
                Detail = "Iniciando PelteNor...",
                Percent = 100
            });
            Thread.Sleep(800);
            e.Result = new UpdateResult {
                Success = true,
                UpdatedCount = filesToDownload.Count
            };
        }

        /// <summary>
        /// Requests the PC manifest with a 4-second timeout. Every exception is logged and turned
        /// into null, whether a network error, an HTTP error status (GetResponse throws on those)
        /// or invalid JSON.
        /// </summary>
        private ManifestData FetchManifest(string baseUrl)
        {
            if (string.IsNullOrEmpty(baseUrl)) return null;
            try {
                string url = baseUrl.TrimEnd('/') + "/api/updates/manifest?platform=pc";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 4000;
                req.UserAgent = "PrineNia/1.0";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        string json = reader.ReadToEnd();
                        JavaScriptSerializer ser = new JavaScriptSerializer();
                        return ser.Deserialize<ManifestData>(json);
                    }
                }
            } catch (Exception ex) {
                Log("FetchManifest error from " + baseUrl + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves a manifest path to an absolute path inside baseDir, or null when it escapes it;
        /// forward slashes become backslashes first. The root gets a trailing separator so a
        /// sibling folder like GameOld doesn't pass the prefix test for Game; e.g. with root
        /// C:\Game\, "data/a.pak" gives C:\Game\data\a.pak while "../x.dll" becomes C:\x.dll and
        /// returns null.
        /// </summary>
        private static string ResolveLocalPath(string baseDir, string relativePath)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', '\\')));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Produces the lowercase hex MD5 of the file's contents, 32 characters, hashing from a
        /// stream so large files aren't loaded whole.
        /// </summary>
        private string CalculateMD5(string filename)
        {
            using (MD5 md5 = MD5.Create()) {
                using (FileStream stream = File.OpenRead(filename)) {
                    byte[] hash = md5.ComputeHash(stream);
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++) {
                        sb.Append(hash[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The bar value is clamped to 0-100 because ProgressBar.Value
        /// throws outside its range, while the label shows the raw figure.
        /// </summary>
        private void UpdateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressInfo info = e.UserState as ProgressInfo;
            if (info != null) {
                lblStatus.Text = info.Status;
                lblDetail.Text = info.Detail;
                lblPercent.Text = info.Percent + "%";
                progressBar.Value = Math.Max(0, Math.Min(100, info.Percent));
            }
        }

        /// <summary>
        /// An exception thrown in DoWork arrives as e.Error, and reading e.Result would then throw,
        /// so Result is read only when Error is null; otherwise the generic internet message is
        /// shown. On failure the play button is rewired to retry: both handlers are removed before
        /// BtnRetry_Click is added, so repeated failures leave exactly one handler attached.
        /// </summary>
        private void UpdateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UpdateResult result = e.Error == null ? e.Result as UpdateResult : null;

            if (result != null && result.Success) {
                LaunchGameAndExit();
            } else {
                string err = result != null ? result.Error : "Se requiere conexión a internet para actualizar y jugar.";
                lblStatus.Text = err;
                lblDetail.Text = "Debes completar el 100% de los archivos para ingresar.";
                lblPercent.Text = "";
                btnPlay.Text = "Reintentar";
                btnPlay.BackColor = Color.FromArgb(37, 99, 235);
                btnPlay.Enabled = true;
                btnPlay.Click -= new EventHandler(BtnPlay_Click);
                btnPlay.Click -= new EventHandler(BtnRetry_Click);
                btnPlay.Click += new EventHandler(BtnRetry_Click);
            }
        }

        /// <summary>
        /// Starts a new check with a new worker; the button stays disabled until that run fails
        /// again or the game launches.
        /// </summary>
        private void BtnRetry_Click(object sender, EventArgs e)
        {
            btnPlay.Enabled = false;
            lblStatus.Text = "Reintentando conexión con el servidor...";
            lblDetail.Text = "Verificando archivos...";
            StartUpdateProcess();
        }

        private void BtnPlay_Click(object sender, EventArgs e)
        {
            LaunchGameAndExit();
        }

        /// <summary>
        /// Uses the configured executable, or a second fixed executable name when the first is
        /// absent. The launcher exits only once Process.Start has succeeded; otherwise a message
        /// box reports the error and the launcher stays open.
        /// </summary>
        private void LaunchGameAndExit()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string gameExe = Path.Combine(baseDir, config.game_executable);
            
            if (!File.Exists(gameExe)) {
                string fallbackGameExe = Path.Combine(baseDir, "EDOPro.exe");
                if (File.Exists(fallbackGameExe)) {
                    gameExe = fallbackGameExe;
                }
            }

            if (File.Exists(gameExe)) {
                try {
                    Log("Launching game: " + gameExe);
                    // Build a timestamped launch token passed to the game process
                    long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    string payload = timestamp.ToString() + ":YOUR_LAUNCHER_SECRET";
                    // The token is "timestamp:hash", where hash is the 64-bit FNV-1a of the
                    // timestamp joined with a fixed string. Each UTF-8 byte is XORed into the
                    // state, which is then multiplied by the FNV prime, wrapping on overflow.
                    ulong h = 14695981039346656037ul;
                    byte[] bytes = Encoding.UTF8.GetBytes(payload);
                    foreach (byte b in bytes) {
                        h ^= b;
                        h *= 1099511628211ul;
                    }
                    // Formats as exactly 16 lowercase hex digits, keeping leading zeros.
                    string hash = h.ToString("x16");
                    string token = timestamp.ToString() + ":" + hash;

                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = gameExe;
                    psi.Arguments = config.launch_args ?? "--from-launcher";
                    psi.WorkingDirectory = baseDir;
                    // UseShellExecute must be false for EnvironmentVariables to reach the child
                    // process.
                    psi.UseShellExecute = false;
                    psi.EnvironmentVariables["ANI_LAUNCH_TOKEN"] = token;
                    
                    Process.Start(psi);
                    Log("Game process started. Exiting launcher.");
                    Application.Exit();
                } catch (Exception ex) {
                    Log("Failed to start game process: " + ex.Message);
                    MessageBox.Show("No se pudo iniciar el juego: " + ex.Message, "Error PelteNor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            } else {
                Log("Game executable not found: " + config.game_executable);
                MessageBox.Show("No se encontró el ejecutable del juego: " + config.game_executable, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Payload handed from DoWork to the UI thread with each ReportProgress call.
    /// </summary>
    public class ProgressInfo
    {
        public string Status { get; set; }
        public string Detail { get; set; }
        public int Percent { get; set; }
    }

    /// <summary>
    /// The final outcome placed in e.Result: Success decides whether the game launches, and Error
    /// is shown otherwise.
    /// </summary>
    public class UpdateResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public int UpdatedCount { get; set; }
    }

    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}
