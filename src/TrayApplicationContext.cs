using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalnoTec
{
    /// <summary>
    /// Applicazione che gira nella system tray e mantiene sincronizzato l'indirizzo IP pubblico con EvvaNex.
    ///
    /// File di configurazione (%APPDATA%\TalnoTec\):
    ///   config.txt   chiave-valore che persiste API key e hostname:
    ///                  api_key=<chiave>
    ///                  hostname=<hostname>
    ///   lastip.txt   cache dell'ultimo IP, usata per evitare chiamate DNS inutili. Viene invalidata
    ///                quando l'hostname cambia nelle impostazioni.
    /// </summary>
    public class TrayApplicationContext : ApplicationContext
    {
        private const int SyncIntervalMs = 3 * 60 * 1000;      // sincronizzazione ogni 3 minuti
        private const int PendingIntervalMs = 30 * 1000;        // in attesa di propagazione, ritenta ogni 30 secondi

        private enum SyncState
        {
            Error,
            Pending,
            Ok
        }

        private NotifyIcon trayIcon;
        private Icon greenIcon;
        private Icon yellowIcon;
        private Icon redIcon;
        private HttpClient httpClient;
        private EvvaNexApiClient apiClient;
        private Timer syncTimer;
        private Timer startupTimer;
        private bool isSyncing;
        private SettingsForm openSettingsForm;
        private SyncState syncState = SyncState.Error;
        private string syncStatusText = "in attesa...";
        private string pendingUpdateUrl;
        private string notifiedUpdateVersion;

        // Percorsi dei file di configurazione persistiti.
        private string configFilePath;
        private string cacheFilePath;

        // Configurazione e cache in memoria, caricate all'avvio e salvate quando cambiano.
        private string configApiKey;
        private string configHostname;
        private string cachedIp;

        public TrayApplicationContext()
        {
            // Crea le icone tray: l'icona base viene caricata come risorsa embedded nell'exe,
            // cosi' il programma puo' girare senza alcun dato personalizzato a fianco.
            // Ogni icona di stato e' la stessa immagine di base con un pallino colorato sovrapposto.
            using (Bitmap baseImage = LoadEmbeddedBitmap("TalnoTec.icon.png"))
            {
                greenIcon = CreateBadgedIcon(baseImage, Color.FromArgb(40, 200, 70));    // verde: allineato
                yellowIcon = CreateBadgedIcon(baseImage, Color.FromArgb(240, 180, 20)); // giallo: in attesa di propagazione
                redIcon = CreateBadgedIcon(baseImage, Color.FromArgb(220, 50, 47));      // rosso: errore o non configurato
            }

            // Menu contestuale dell'icona tray
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Sincronizza ora", null, OnSyncNowClicked);
            trayMenu.Items.Add("Impostazioni...", null, OnSettingsClicked);
            trayMenu.Items.Add("Controlla aggiornamenti", null, OnCheckUpdatesClicked);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Esci", null, OnExit);

            // Inizializza l'icona nella system tray
            trayIcon = new NotifyIcon();
            trayIcon.Icon = redIcon;
            trayIcon.Text = "TalnoTec - in avvio...";
            trayIcon.ContextMenuStrip = trayMenu;
            trayIcon.DoubleClick += OnSettingsClicked;
            trayIcon.BalloonTipClicked += OnBalloonClicked;
            trayIcon.Visible = true;

            // Inizializza il client HTTP con timeout ragionevole
            httpClient = new HttpClient();
            // A 10 second limit keeps each sync cycle and each resolver lookup from blocking the
            // tray for long when the network is unreachable.
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TalnoTec/" + AppInfo.Version);

            apiClient = new EvvaNexApiClient(httpClient);

            // Imposta i percorsi dei file di configurazione in %APPDATA%
            string configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TalnoTec"
            );
            // CreateDirectory does nothing if the folder already exists, so it is safe to call on
            // every start before the config and cache paths are used.
            Directory.CreateDirectory(configDir);

            configFilePath = Path.Combine(configDir, "config.txt");
            cacheFilePath = Path.Combine(configDir, "lastip.txt");

            // Carica la configurazione salvata su disco in memoria
            LoadConfigFile();

            // Avvio asincrono all'apertura: il menu resta reattivo mentre partono i controlli iniziali.
            startupTimer = new Timer();
            // A 1 ms timer defers startup work until the message loop is running, so the tray icon
            // and menu are live before the first network calls or dialog.
            startupTimer.Interval = 1;
            startupTimer.Tick += StartupTimer_Tick;
            startupTimer.Start();
        }

        private void StartupTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped and released on its first tick so startup runs only once.
            startupTimer.Stop();
            startupTimer.Dispose();
            startupTimer = null;
            InitializeAsync();
        }

        private async void InitializeAsync()
        {
            // Without a valid configuration the sync timer is never started, so nothing syncs
            // until the user confirms the Settings dialog; the update check still runs.
            if (!await EnsureValidConfigAsync())
            {
                SetSyncResult(SyncState.Error, "non configurato");
                await CheckForUpdatesAsync(manual: false);
                return;
            }

            LoadCache();
            StartSyncTimer();

            if (!isSyncing)
            {
                isSyncing = true;
                try { await DoSyncAsync(force: false); } finally { isSyncing = false; }
            }
            await CheckForUpdatesAsync(manual: false);
        }

        private async void OnCheckUpdatesClicked(object sender, EventArgs e)
        {
            await CheckForUpdatesAsync(manual: true);
        }

        /// <summary>Chiede al servizio l'ultima versione disponibile e avvisa se c'e' un aggiornamento.</summary>
        private async Task CheckForUpdatesAsync(bool manual)
        {
            UpdateInfo updateInfo = await apiClient.GetUpdateInfoAsync();

            if (updateInfo == null)
            {
                if (manual)
                {
                    trayIcon.ShowBalloonTip(4000, "TalnoTec", "Impossibile verificare gli aggiornamenti.", ToolTipIcon.Warning);
                }
                return;
            }

            if (updateInfo.Version <= AppInfo.Current)
            {
                // Clearing the URL when no newer version exists stops a later balloon click from
                // opening a stale download link.
                pendingUpdateUrl = null;
                if (manual)
                {
                    trayIcon.ShowBalloonTip(4000, "TalnoTec", "Nessun aggiornamento disponibile (versione " + AppInfo.Display + ").", ToolTipIcon.Info);
                }
                return;
            }

            // Only an absolute http or https address is kept, so clicking the balloon never
            // launches anything else; when it is not kept the message omits the click hint.
            pendingUpdateUrl = IsWebUrl(updateInfo.Url) ? updateInfo.Url : null;

            // Automatico: notifica una sola volta per versione, evitando il popup ad ogni ciclo.
            string currentVersion = updateInfo.Version.ToString();
            // Automatic checks show the balloon only once per new version; a manual check always
            // shows it and records the version, so the next automatic check stays quiet for it.
            if (!manual && notifiedUpdateVersion == currentVersion)
            {
                return;
            }
            notifiedUpdateVersion = currentVersion;

            string message = "Disponibile la versione " + currentVersion + " (in uso la " + AppInfo.Display + ").";
            if (!string.IsNullOrEmpty(updateInfo.Notes))
            {
                message += " " + updateInfo.Notes;
            }
            if (!string.IsNullOrEmpty(pendingUpdateUrl))
            {
                message += " Clicca per scaricarla.";
            }

            trayIcon.ShowBalloonTip(8000, "Aggiornamento disponibile", message, ToolTipIcon.Info);
        }

        private void OnBalloonClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(pendingUpdateUrl))
            {
                return;
            }

            Uri updateUri;
            // The URL is validated again at click time because the same balloon event also fires
            // for the error and status balloons, and the stored value is then opened through the
            // shell.
            if (!Uri.TryCreate(pendingUpdateUrl, UriKind.Absolute, out updateUri)
                || (updateUri.Scheme != Uri.UriSchemeHttp && updateUri.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            try
            {
                Process.Start(updateUri.AbsoluteUri);
            }
            catch
            {
                // Apertura del browser non riuscita, ignorato.
            }
        }

        /// <summary>Indica se il testo e' un URL assoluto http o https.</summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return !string.IsNullOrEmpty(url)
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>Avvia il timer di sincronizzazione periodica (idempotente: se gia' avviato non fa nulla).</summary>
        private void StartSyncTimer()
        {
            if (syncTimer != null)
            {
                return;
            }
            syncTimer = new Timer();
            syncTimer.Interval = SyncIntervalMs;
            syncTimer.Tick += SyncTimer_Tick;
            syncTimer.Start();
        }

        /// <summary>Verifica che API key e hostname siano disponibili; li chiede con le Impostazioni se mancano.</summary>
        private async Task<bool> EnsureValidConfigAsync()
        {
            // A stored key and hostname are accepted only if the account lookup succeeds;
            // otherwise the Settings dialog is shown at startup.
            if (!string.IsNullOrEmpty(configApiKey) && !string.IsNullOrEmpty(configHostname))
            {
                AccountInfo account = await apiClient.GetAccountAsync(configApiKey);
                if (account != null)
                {
                    return true;
                }
            }

            return ShowSettingsDialog() == DialogResult.OK;
        }

        private async void OnSyncNowClicked(object sender, EventArgs e)
        {
            // The flag prevents a manual sync, a timer tick, the startup sync and a post-settings
            // sync from overlapping; a request arriving while one is running is dropped, not queued.
            if (isSyncing)
            {
                return;
            }
            isSyncing = true;
            try { await DoSyncAsync(force: true); } finally { isSyncing = false; }
        }

        private async void SyncTimer_Tick(object sender, EventArgs e)
        {
            if (isSyncing)
            {
                return;
            }
            isSyncing = true;
            try { await DoSyncAsync(force: false); } finally { isSyncing = false; }
        }

        private async Task DoSyncAsync(bool force)
        {
            if (string.IsNullOrEmpty(configApiKey) || string.IsNullOrEmpty(configHostname))
            {
                SetSyncResult(SyncState.Error, "non configurato");
                return;
            }

            string publicIp;
            try
            {
                publicIp = await apiClient.GetPublicIpAsync();
            }
            catch
            {
                SetSyncResult(SyncState.Error, "connessione assente");
                return;
            }

            // Aggiorna EvvaNex solo se l'IP e' diverso dall'ultima sincronizzazione, o se forzato dall'utente.
            if (force || cachedIp == null || cachedIp != publicIp)
            {
                bool success = await apiClient.UpdateHostIpAsync(configApiKey, configHostname, publicIp);
                if (!success)
                {
                    SetSyncResult(SyncState.Error, "sync rifiutata (api key o hostname non validi?)");
                    return;
                }

                // The cache is written only after the service accepts the update, so a rejected or
                // failed update is retried on the next cycle.
                cachedIp = publicIp;
                SaveCache();
            }

            bool propagated = await IsPropagatedAsync(publicIp);
            if (propagated)
            {
                SetSyncResult(SyncState.Ok, "attivo su " + publicIp);
            }
            else
            {
                SetSyncResult(SyncState.Pending, "propagazione in corso (" + publicIp + ")");
            }
        }

        /// <summary>Interroga il record A pubblico dell'hostname e confronta con l'IP appena inviato.
        /// Usa diversi resolver pubblici in parallelo: se almeno uno risponde con l'IP atteso,
        /// il record e' considerato propagato.</summary>
        private async Task<bool> IsPropagatedAsync(string expectedIp)
        {
            string fqdn = configHostname + EvvaNexApiClient.DomainSuffix;

            Task<DnsLookupResult> google = apiClient.ResolveViaDohAsync(EvvaNexApiClient.GoogleDoh, fqdn);
            Task<DnsLookupResult> cloudflare = apiClient.ResolveViaDohAsync(EvvaNexApiClient.CloudflareDoh, fqdn);
            Task<DnsLookupResult> primary = apiClient.ResolveViaPrimaryAsync(fqdn);

            // The three lookups run concurrently and are all awaited before any result is read, so
            // the check takes as long as the slowest resolver, at most about the 10 second HTTP
            // timeout.
            await Task.WhenAll(google, cloudflare, primary);

            // Propagation counts as soon as any one of the three resolvers returns the expected
            // address, so a single up-to-date resolver is enough to turn the icon green.
            return google.Result.Addresses.Contains(expectedIp)
                || cloudflare.Result.Addresses.Contains(expectedIp)
                || primary.Result.Addresses.Contains(expectedIp);
        }

        private void SetSyncResult(SyncState state, string detail)
        {
            syncStatusText = detail;

            // Balloons are shown only on a change of state: every new Error is announced, but Ok
            // is announced only when coming straight from Error, so Pending to Ok stays silent.
            if (state != syncState)
            {
                // Notifica la transizione solo se utile: errori nuovi sempre, "ripristinato" solo se arriva da errore.
                if (state == SyncState.Error)
                {
                    trayIcon.ShowBalloonTip(4000, "TalnoTec", "Sincronizzazione non riuscita: " + detail, ToolTipIcon.Warning);
                }
                else if (state == SyncState.Ok && syncState == SyncState.Error)
                {
                    trayIcon.ShowBalloonTip(4000, "TalnoTec", "Sincronizzazione ripristinata: " + detail, ToolTipIcon.Info);
                }
            }

            syncState = state;

            // Finche' non si vede l'ok, osserva con intervallo breve.
            if (syncTimer != null)
            {
                // While propagation is pending the timer fires every 30 seconds instead of every 3
                // minutes, and goes back to 3 minutes on Ok or Error; the interval is only written
                // when it differs.
                int desiredInterval = (state == SyncState.Pending) ? PendingIntervalMs : SyncIntervalMs;
                if (syncTimer.Interval != desiredInterval)
                {
                    syncTimer.Interval = desiredInterval;
                }
            }

            ApplyTrayState();
        }

        private void LoadConfigFile()
        {
            if (!File.Exists(configFilePath))
            {
                return;
            }

            string[] lines = File.ReadAllLines(configFilePath);
            foreach (string line in lines)
            {
                int sep = line.IndexOf('=');
                // Lines with no '=' or with '=' as the first character have no key and are
                // skipped; only the first '=' splits, so a value may itself contain '='. Unknown
                // keys are ignored.
                if (sep <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, sep).Trim();
                string val = line.Substring(sep + 1).Trim();

                if (key == "api_key")
                {
                    configApiKey = val;
                }
                else if (key == "hostname")
                {
                    configHostname = val;
                }
            }
        }

        private void SaveConfigFile()
        {
            // Both keys are always written, so a null value is saved as an empty value and reads
            // back as an empty string, which the config checks treat as not configured.
            string[] lines = new string[]
            {
                "api_key=" + configApiKey,
                "hostname=" + configHostname
            };
            File.WriteAllLines(configFilePath, lines);
        }

        private void LoadCache()
        {
            if (!File.Exists(cacheFilePath))
            {
                return;
            }

            string[] lines = File.ReadAllLines(cacheFilePath);
            string lastHostname = null;
            string lastIp = null;

            foreach (string line in lines)
            {
                int sep = line.IndexOf('=');
                if (sep <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, sep).Trim();
                string val = line.Substring(sep + 1).Trim();

                if (key == "hostname")
                {
                    lastHostname = val;
                }
                else if (key == "last_ip")
                {
                    lastIp = val;
                }
            }

            // A cached address is used only if it was saved for the hostname now configured;
            // otherwise it is dropped so the new hostname gets a fresh update.
            if (lastHostname == configHostname)
            {
                cachedIp = lastIp;
            }
            else
            {
                cachedIp = null;
            }
        }

        private void SaveCache()
        {
            string[] lines = new string[]
            {
                "hostname=" + configHostname,
                "last_ip=" + cachedIp
            };
            File.WriteAllLines(cacheFilePath, lines);
        }

        private async void OnSettingsClicked(object sender, EventArgs e)
        {
            if (openSettingsForm != null)
            {
                openSettingsForm.Activate();
                return;
            }

            if (ShowSettingsDialog() == DialogResult.OK)
            {
                // After confirmed settings the cache is reloaded against the possibly new
                // hostname, the periodic timer is started if startup had left it off, and a forced
                // sync runs.
                LoadCache();
                StartSyncTimer();
                if (!isSyncing)
                {
                    isSyncing = true;
                    try { await DoSyncAsync(force: true); } finally { isSyncing = false; }
                }
            }
        }

        /// <summary>Mostra la finestra delle impostazioni; se confermata salva e, se cambia l'hostname, invalida la cache.</summary>
        private DialogResult ShowSettingsDialog()
        {
            using (SettingsForm settingsForm = new SettingsForm(apiClient, configApiKey, configHostname))
            {
                // The open form is remembered so a second double-click or menu click activates it
                // instead of opening another dialog; the finally block clears it even if the
                // dialog throws.
                openSettingsForm = settingsForm;
                try
                {
                    DialogResult result = settingsForm.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        // The hostname comparison must happen before the fields are overwritten; a
                        // changed hostname clears the cached address so the next sync always sends
                        // an update for the new name.
                        bool hostnameChanged = configHostname != settingsForm.Hostname;
                        configApiKey = settingsForm.ApiKey;
                        configHostname = settingsForm.Hostname;
                        SaveConfigFile();

                        if (hostnameChanged)
                        {
                            cachedIp = null;
                        }
                    }
                    return result;
                }
                finally
                {
                    openSettingsForm = null;
                }
            }
        }

        private void ApplyTrayState()
        {
            trayIcon.Icon = syncState == SyncState.Ok ? greenIcon
                : syncState == SyncState.Pending ? yellowIcon
                : redIcon;

            string stateText = string.IsNullOrEmpty(configHostname)
                ? "TalnoTec - " + syncStatusText
                : configHostname + EvvaNexApiClient.DomainSuffix + " - " + syncStatusText;
            trayIcon.Text = TruncateForTray(stateText);
        }

        /// <summary>Il tooltip di un'icona tray e' limitato a 63 caratteri; tronca il testo se lo supera.</summary>
        private string TruncateForTray(string text)
        {
            // The tooltip is limited to 63 characters; longer text is cut to 60 plus "...",
            // exactly 63. For example a 70 character status becomes its first 60 characters and
            // "...".
            return (text.Length > 63) ? text.Substring(0, 60) + "..." : text;
        }

        /// <summary>Carica un'immagine PNG incorporata come risorsa nell'exe.</summary>
        private static Bitmap LoadEmbeddedBitmap(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    // A missing embedded image aborts the constructor, because every state icon is
                    // built from it.
                    throw new Exception("Risorsa embedded non trovata: " + resourceName);
                }
                return new Bitmap(stream);
            }
        }

        /// <summary>
        /// Ridimensiona l'immagine di base a una finestra quadrata 32x32 e ci sovrappone un pallino
        /// colorato marcato da un contorno bianco, in basso a destra.
        /// </summary>
        private Icon CreateBadgedIcon(Bitmap baseImage, Color badgeColor)
        {
            const int Size = 32;
            using (Bitmap framed = new Bitmap(Size, Size))
            {
                using (Graphics g = Graphics.FromImage(framed))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.Clear(Color.Transparent);

                    // Conserva le proporzioni originali del simbolo, poi lo centra nella finestra quadrata.
                    float scale = Math.Min((float)Size / baseImage.Width, (float)Size / baseImage.Height);
                    int drawWidth = (int)Math.Round(baseImage.Width * scale);
                    int drawHeight = (int)Math.Round(baseImage.Height * scale);
                    int drawX = (Size - drawWidth) / 2;
                    int drawY = (Size - drawHeight) / 2;
                    g.DrawImage(baseImage, drawX, drawY, drawWidth, drawHeight);

                    int badgeSize = 13;
                    // With a 13 px badge, x and y = 32 - 13 - 1 = 18, leaving one pixel for the
                    // white outline, which is drawn 2 px larger and offset by 1 so it reaches the
                    // edge at 31.
                    int badgeX = Size - badgeSize - 1;
                    int badgeY = Size - badgeSize - 1;

                    using (SolidBrush outline = new SolidBrush(Color.White))
                    {
                        g.FillEllipse(outline, badgeX - 1, badgeY - 1, badgeSize + 2, badgeSize + 2);
                    }
                    using (SolidBrush fill = new SolidBrush(badgeColor))
                    {
                        g.FillEllipse(fill, badgeX, badgeY, badgeSize, badgeSize);
                    }
                }

                IntPtr hIcon = framed.GetHicon();
                // The icon is cloned from the HICON made from the bitmap, so the returned Icon
                // does not depend on the bitmap that is disposed when the using block ends, and
                // the HICON itself can be destroyed (on Windows only: Mono has no DestroyIcon).
                Icon result = (Icon)Icon.FromHandle(hIcon).Clone();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyIcon(hIcon);
                return result;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private void OnExit(object sender, EventArgs e)
        {
            // Pulizia: ferma i timer, libera il client HTTP e le icone, poi chiudi.
            if (syncTimer != null)
            {
                syncTimer.Stop();
                syncTimer.Dispose();
            }
            if (startupTimer != null)
            {
                startupTimer.Stop();
                startupTimer.Dispose();
            }
            httpClient.Dispose();
            trayIcon.Visible = false;
            trayIcon.Dispose();
            if (greenIcon != null) greenIcon.Dispose();
            if (yellowIcon != null) yellowIcon.Dispose();
            if (redIcon != null) redIcon.Dispose();
            Application.Exit();
        }
    }
}
