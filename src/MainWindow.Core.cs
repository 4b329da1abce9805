/*
 * Sets up the main window and decides whether this process runs the integration core. The
 * constructor starts the clock, database-probe and network-quality timers, fills the cards from
 * the cached license, and then tries to take the core lock. If it gets the lock,
 * TryBecomeCoreOwner starts the audit log, an IPC server, the WebSocket client, database
 * maintenance and periodic checks. The IPC server publishes BuildCoreStatus snapshots and hands
 * commands to OnIpcCommand. If it does not get the lock, and the app is not in service mode,
 * StartIpcClient follows the owning process over the pipe. ApplyRemoteStatus then copies that
 * owner's snapshots into the same fields the cards render, but it does nothing once this process
 * owns the core.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using alvatix.Audit;
using alvatix.Ipc;

namespace alvatix
{
    /// <summary>
    /// Pencerenin kurulumu, alanları ve çekirdek sahipliği: çekirdeği alan süreç denetim kaydını,
    /// bulut soketini ve IPC sunucusunu çalıştırır; almayan pencere IPC istemcisiyle çekirdeği izler.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Açık ana pencere (ayar pencereleri buradan ulaşır).</summary>
        public static MainWindow? Instance { get; private set; }

        /// <summary>Bu süreç entegrasyon çekirdeğini (soket, IPC sunucusu, denetim kaydı) çalıştırıyor mu?</summary>
        public bool OwnsCore { get; private set; }

        /// <summary>Uygulama sürümü; güncelleme karşılaştırmaları bununla yapılır.</summary>
        public static readonly string CurrentAppVersion =
            typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>Kasa işlemlerinde ve denetim kaydında görünen işlemi yapan.</summary>
        private static string CurrentOperator =>
            Program.IsServiceMode ? "sistem" : $"admin ({Environment.UserName})";

        /// <summary>Her log panelinde (ve kullanıcı grubunda) tutulan en fazla satır.</summary>
        private const int MaxLogRows = 500;

        /// <summary>Son kopma/hatadan sonra ağın kararsız sayıldığı süre (sn); uzun SQL komutlarının zaman aşımı da budur.</summary>
        private const int NetBadWindowSec = 120;

        private const string MusteriEslemeTablosu = "CALDEVAN_musteri_esleme_gecici";

        // ---- soket / istek
        private ClientWebSocket? _ws;
        private readonly SemaphoreSlim _wsSendLock = new(1, 1);
        /// <summary>
        /// Cancelled first in the Closed handler, so the WebSocket loop and any auth send started
        /// with this token stop when the window closes.
        /// </summary>
        private readonly CancellationTokenSource _appCts = new();
        /// <summary>
        /// Each waiter is keyed by request id and completed when the reply with the same id
        /// arrives; the number of waiters is published as CoreStatus.Pending.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingRequests = new();
        private readonly ConcurrentDictionary<string, (string connStr, string uid)> _idemPending = new();
        private readonly ConcurrentDictionary<string, string> _sessionUserCache = new();

        // ---- veri eşitleme
        private readonly Channel<(JsonElement, CancellationToken)> _veriEsitleKuyrugu =
            Channel.CreateUnbounded<(JsonElement, CancellationToken)>();
        private int _veriEsitleTuketiciBasladi;
        private readonly SemaphoreSlim _veriEsitleKilidi = new(1, 1);
        private readonly ConcurrentDictionary<string, VeriEsitleDurumu> _veriEsitleDurumlari = new();
        private readonly ConcurrentDictionary<string, string?> _veriEsitleHedefleri = new();
        private readonly ConcurrentDictionary<string, DateTime> _veriEsitleTamamlananlar = new();
        private string? _sonEsitlemeHatasi;
        private int _sonEsitlemeHatasiAdedi;

        // ---- lisans / durum
        private LicenseInfo? _licenseInfo;
        private DateTime? _licenseStart;
        private DateTime? _licenseEnd;
        private bool _licenseActive;
        private string? _licenseMessage;
        /// <summary>
        /// A value of -1 means the count is not known yet; these values reach pipe clients
        /// unchanged through BuildCoreStatus.
        /// </summary>
        private int _maxActiveUsers = -1;
        private int _dbActiveUsers = -1;
        private int _dbPassiveUsers = -1;
        private int _dbRestrictedActive = -1;
        private int _routedUserCount = -1;
        private bool? _dbReachable;
        private string? _welcomeUser;
        private string? _socketMessage;
        private bool _socketOk;
        private string? _updateMessage;
        private string? _pendingUpdateVersion;
        private string? _pendingUpdateNotes;
        private string? _pendingUpdateUrl;
        private string? _lastPromptedUpdateVersion;
        private DateTime? _lastSyncAt;
        private bool _pingPending;
        /// <summary>
        /// Stopwatch timestamp taken when the update check is sent; the reply time measured against
        /// it becomes the latency.
        /// </summary>
        private long _pingSentTick;
        /// <summary>
        /// Stays -1 until a measurement exists; RenderHealth shows a dash for any negative value.
        /// </summary>
        private int _latencyMs = -1;
        private long _packetsSent;
        private long _packetsReceived;
        /// <summary>
        /// MinValue means no failure has been seen yet, so the elapsed time in CheckNetworkQuality
        /// is huge and the network counts as stable.
        /// </summary>
        private DateTime _lastNetFailureUtc = DateTime.MinValue;
        private bool _networkUnstable;

        // ---- log / zamanlayıcı / IPC
        private bool _logPaused;
        private bool _syncingLogView;
        private readonly Dictionary<string, (Expander Expander, ItemsControl Items, TextBlock Count)> _userLogGroups =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The two DispatcherTimers tick on the UI thread, while _netQualityTimer fires on a
        /// thread-pool thread.
        /// </summary>
        private DispatcherTimer? _clockTimer;
        private DispatcherTimer? _dbProbeTimer;
        private System.Threading.Timer? _netQualityTimer;
        private CoreIpcServer? _ipcServer;
        private CoreIpcClient? _ipcClient;
        /// <summary>
        /// Last snapshot received over the pipe; it is cleared when the pipe drops or when this
        /// process takes over the core.
        /// </summary>
        private CoreStatus? _remoteStatus;

        public MainWindow()
        {
            InitializeComponent();
            Instance = this;

            // Order on close: cancel background work, shut the dashboard down, release the core
            // lock only if it is held, and clear Instance only if it still points here, so a newer
            // window is not unset.
            Closed += (_, __) =>
            {
                try { _appCts.Cancel(); } catch { }
                ShutdownDashboard();
                if (OwnsCore) ServicePresence.ReleaseCore();
                if (ReferenceEquals(Instance, this)) Instance = null;
            };

            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (_, __) => UpdateClock();
            _clockTimer.Start();
            // Called once right away so the first second is not blank.
            UpdateClock();

            _dbProbeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _dbProbeTimer.Tick += (_, __) => _ = ProbeDatabaseAsync();
            _dbProbeTimer.Start();
            // Probed immediately as well as every 30 seconds; the returned task is discarded, so
            // any failure must be handled inside ProbeDatabaseAsync.
            _ = ProbeDatabaseAsync();

            // First fires after 5 s and then every 5 s, on a thread-pool thread rather than the UI
            // thread.
            _netQualityTimer = new System.Threading.Timer(_ => CheckNetworkQuality(), null,
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

            // Sunucuya ulaşılana kadar kartlar son bilinen lisansla dolar (yalnız gösterim ve sınırlar).
            _licenseInfo = LicenseCache.Load();
            RenderLicenseCard();
            RenderUserCard();
            RenderPackageCard();
            LoadLicenseFromStore();
            // Panel visibility only matters for the desktop window, so service mode skips it.
            if (!Program.IsServiceMode) _ = ApplyPanelVisibilityAsync();

            // Çekirdek ya bu süreçte çalışır ya da (servis varsa) ona bağlanılır.
            if (!TryBecomeCoreOwner() && !Program.IsServiceMode)
                StartIpcClient();
        }

        /// <summary>
        /// Çekirdek kilidini almayı dener. Alınırsa denetim kaydı, bulut soketi, IPC sunucusu,
        /// veritabanı bakımı ve periyodik denetimler bu süreçte başlar.
        /// </summary>
        public bool TryBecomeCoreOwner()
        {
            // Calling this again is harmless: once the core is owned it returns true without
            // starting anything twice.
            if (OwnsCore) return true;
            // If the lock is held elsewhere, nothing is started; the constructor then falls back
            // to the IPC client when it is not in service mode.
            if (!ServicePresence.TryAcquireCore()) return false;
            OwnsCore = true;

            // Bu süreç daha önce başka bir çekirdeği izliyorsa izlemeyi bırakır.
            if (_ipcClient != null)
            {
                // The audit sender is detached before the client is disposed, so audit records are
                // no longer routed to a pipe that is closing.
                AuditRelay.DetachSender();
                _ipcClient.Dispose();
                _ipcClient = null;
                _remoteStatus = null;
            }

            AuditLog.Start();
            // Flush runs only after AuditLog.Start, so whatever AuditRelay is holding is released
            // once the local log is running.
            AuditRelay.Flush();
            AddLog("[SYSTEM] Entegrasyon çekirdeği bu süreçte çalışıyor (" + AuditLog.SourceName + ").");

            // The pipe name must match the one in StartIpcClient. Passing the method group means
            // every broadcast builds a fresh snapshot.
            _ipcServer = new CoreIpcServer("AlvaTixCore") { StatusProvider = BuildCoreStatus };
            _ipcServer.CommandReceived += OnIpcCommand;
            _ipcServer.Start();

            // Network and database work start only after the IPC server is listening, so pipe
            // clients can see their status from the beginning.
            StartWebSocketClient();
            _ = MaintainAllDatabasesAsync();
            StartPeriodicChecks();
            return true;
        }

        /// <summary>Arayüzden pipe ile gelen komutlar (IPC sunucusu yalnızca tanıdıklarını iletir).</summary>
        private void OnIpcCommand(string command)
        {
            // Answers a status request by broadcasting a snapshot at once instead of waiting for
            // the next periodic one.
            if (command == "getstatus")
            {
                _ipcServer?.BroadcastStatus(BuildCoreStatus());
                return;
            }
            // For example, "veriEsitle:ACME" gives firma "ACME", and a bare "veriEsitle:" gives an
            // empty string. There is no return here, but the later checks cannot match a string
            // with this prefix.
            if (command.StartsWith("veriEsitle:", StringComparison.Ordinal))
            {
                var firma = command.Substring("veriEsitle:".Length);
                AddLog("[Eşitle] Arayüzden veri eşitleme isteği alındı.");
                _ = SendVeriEsitleRequestAsync(firma);
            }
            if (command == "lisansDogrula")
            {
                AddLog("[Auth] Arayüzden lisans doğrulama isteği alındı.");
                // Uses the application token, so an auth send in progress stops when the window
                // closes.
                _ = SendAuthToSocketAsync(_appCts.Token);
            }
            // Yanındaki pencerede kurulum bağlantıyı yazdı: tablolar bu çekirdekte hemen kurulur.
            if (string.Equals(command, "cfgwrite:" + alvatix.Config.ConfigVault.DbConfig, StringComparison.OrdinalIgnoreCase))
                _ = MaintainAllDatabasesAsync();
        }

        /// <summary>IPC sunucusunun her saniye yayınladığı çekirdek durumu.</summary>
        private CoreStatus BuildCoreStatus() => new()
        {
            Connected = IsConnected,
            Authenticated = IsAuthenticated,
            NetworkUnstable = _networkUnstable,
            PacketsSent = Interlocked.Read(ref _packetsSent),
            PacketsReceived = Interlocked.Read(ref _packetsReceived),
            Pending = _pendingRequests.Count,
            LastSyncAt = _lastSyncAt,
            DbReachable = _dbReachable,
            LatencyMs = _latencyMs,
            RoutedUsers = _routedUserCount,
            MaxActiveUsers = _maxActiveUsers,
            DbActiveUsers = _dbActiveUsers,
            DbPassiveUsers = _dbPassiveUsers,
            DbRestrictedActive = _dbRestrictedActive,
            LicenseMessage = _licenseMessage,
            LicenseOk = _licenseActive,
            SocketMessage = _socketMessage,
            SocketOk = _socketOk,
            UpdateMessage = _updateMessage,
            PendingUpdateVersion = _pendingUpdateVersion,
            PendingUpdateNotes = _pendingUpdateNotes,
            PendingUpdateUrl = _pendingUpdateUrl,
            WelcomeUser = _welcomeUser,
            LicenseStart = _licenseStart,
            LicenseEnd = _licenseEnd,
            License = _licenseInfo,
        };

        /// <summary>Çekirdeği başka bir süreç (servis) çalıştırıyor: log ve durum pipe'tan izlenir.</summary>
        private void StartIpcClient()
        {
            // Must use the same pipe name as the server created in TryBecomeCoreOwner.
            var client = new CoreIpcClient("AlvaTixCore");
            // Log lines are marshalled to the UI dispatcher; the null check means nothing is
            // appended once the application is gone.
            client.LogReceived += text =>
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => AppendLogRow(text)));
            client.StatusReceived += status =>
            {
                // The field is set on the pipe thread, while the UI update is queued and runs
                // later on the dispatcher.
                _remoteStatus = status;
                Dispatcher.BeginInvoke(new Action(() => ApplyRemoteStatus(status)));
            };
            client.ConnectionChanged += connected =>
            {
                // After a reconnect, audit records buffered while the pipe was down are sent
                // through the sender attached below.
                if (connected) AuditRelay.Flush();
                else
                {
                    _remoteStatus = null;
                    UpdateWebSocketStatus("Entegrasyon servisine bağlanılıyor…", false);
                }
            };
            _ipcClient = client;
            // Audit records written in this process are sent over the pipe to the core owner
            // instead of being logged locally.
            AuditRelay.AttachSender(record => client.SendAuditRecord(record));
            UpdateWebSocketStatus("Entegrasyon servisine bağlanılıyor…", false);
            // Started only after every handler is attached, so no early events are missed.
            client.Start();
        }

        /// <summary>Servisteki çekirdeğin durumunu kartlara ve durum satırlarına yansıtır.</summary>
        private void ApplyRemoteStatus(CoreStatus s)
        {
            // A queued snapshot can still arrive after this process has taken over the core; it is
            // ignored so it cannot overwrite local state.
            if (OwnsCore) return;
            // The ?? operators keep the last known license and dates when a snapshot leaves them
            // empty. The plain counts that follow are overwritten even when they are -1.
            _licenseInfo = s.License ?? _licenseInfo;
            _licenseStart = s.LicenseStart ?? _licenseStart;
            _licenseEnd = s.LicenseEnd ?? _licenseEnd;
            _maxActiveUsers = s.MaxActiveUsers;
            _routedUserCount = s.RoutedUsers;
            _latencyMs = s.LatencyMs;
            _lastSyncAt = s.LastSyncAt ?? _lastSyncAt;
            _networkUnstable = s.NetworkUnstable;
            // The database counts are copied only when the snapshot has a reachability result, so
            // a core that has not probed yet does not wipe earlier counts.
            if (s.DbReachable.HasValue)
            {
                _dbReachable = s.DbReachable;
                _dbActiveUsers = s.DbActiveUsers;
                _dbPassiveUsers = s.DbPassiveUsers;
                _dbRestrictedActive = s.DbRestrictedActive;
            }
            if (!string.IsNullOrWhiteSpace(s.WelcomeUser)) _welcomeUser = s.WelcomeUser;

            // If the core sent no socket text, a status line is derived from its Connected flag.
            if (s.SocketMessage != null) UpdateWebSocketStatus(s.SocketMessage, s.SocketOk);
            else UpdateWebSocketStatus(s.Connected ? "Bağlandı" : "Servis buluta bağlı değil", s.Connected);
            // Only changed messages are passed on, so a snapshot arriving every second does not
            // repeat the same status update.
            if (s.LicenseMessage != null && s.LicenseMessage != _licenseMessage) UpdateLicenseStatus(s.LicenseMessage, s.LicenseOk);
            if (s.UpdateMessage != null && s.UpdateMessage != _updateMessage) UpdateUpdateStatus(s.UpdateMessage);
            RenderLicenseCard();
            RenderUserCard();
            RenderPackageCard();
            UpdateGreeting();

            // Servis isteğe bağlı güncellemeyi kendisi sormaz; soru masaüstü panelde bir kez sorulur.
            if (!string.IsNullOrEmpty(s.PendingUpdateVersion) && s.PendingUpdateVersion != _lastPromptedUpdateVersion
                && !string.IsNullOrEmpty(s.PendingUpdateUrl))
                _ = PromptOptionalUpdateAsync(s.PendingUpdateVersion, s.PendingUpdateNotes, s.PendingUpdateUrl);
        }

        /// <summary>Son NetBadWindowSec içinde kopma/hata olduysa ağ kararsız sayılır; geçişler loglanır.</summary>
        private void CheckNetworkQuality()
        {
            // Only the core owner evaluates this; in client mode, _networkUnstable comes from the
            // remote snapshot.
            if (!OwnsCore) return;
            // Example: with the last failure 30 s ago, 30 < 120 gives unstable; 150 s later it
            // gives stable.
            bool unstable = (DateTime.UtcNow - _lastNetFailureUtc).TotalSeconds < NetBadWindowSec;
            // Only transitions are logged, so the 5-second timer does not repeat the same message.
            if (unstable == _networkUnstable) return;
            _networkUnstable = unstable;
            AddLog(unstable
                ? $"[Ağ] Bağlantı kararsız: son {NetBadWindowSec} sn içinde kopma ya da hata oldu."
                : "[Ağ] Bağlantı yeniden kararlı.");
        }

        /// <summary>Uygulama kaynaklarındaki fırça; yoksa gri.</summary>
        private Brush ThemeBrush(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

        /// <summary>Sağlık satırı: veritabanı, ağ, gecikme, son eşitleme.</summary>
        private void RenderHealth()
        {
            // Does nothing in service mode or while HealthText has not been created.
            if (Program.IsServiceMode || HealthText == null) return;
            // Three cases: true, false, and null when no probe result exists yet.
            string db = _dbReachable switch { true => "erişilebilir", false => "erişilemiyor", _ => "yapılandırılmadı" };
            string net = _networkUnstable ? "kararsız" : "kararlı";
            string gecikme = _latencyMs >= 0 ? _latencyMs.ToString(Tr) + " ms" : "—";
            string esitleme = _lastSyncAt?.ToString("HH:mm:ss", Tr) ?? "—";
            HealthText.Text = $"Veritabanı: {db} · Ağ: {net} · Gecikme: {gecikme} · Son eşitleme: {esitleme}";
        }

        /// <summary>Görsel ağaçtaki adlı denetimleri (ad, tür, yol, metin) listeye ekler.</summary>
        private void CollectControls(DependencyObject parent, string path, List<object> controls)
        {
            // Walks the logical tree depth-first. OfType drops non-DependencyObject children such
            // as plain string content.
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                string childPath = path;
                if (child is FrameworkElement fe)
                {
                    // An unnamed element adds its type name to the path but is not listed. For
                    // example, an unnamed Grid holding a named "Title" under path "" gives
                    // "/Grid/Title".
                    string label = string.IsNullOrEmpty(fe.Name) ? fe.GetType().Name : fe.Name;
                    childPath = path + "/" + label;
                    if (!string.IsNullOrEmpty(fe.Name))
                    {
                        // A ContentControl whose content is not a string reports null text.
                        string? text = child switch
                        {
                            TextBlock tb => tb.Text,
                            TextBox tx => tx.Text,
                            ContentControl cc => cc.Content as string,
                            _ => null
                        };
                        controls.Add(new
                        {
                            name = fe.Name,
                            type = fe.GetType().Name,
                            path = childPath,
                            visible = fe.Visibility == Visibility.Visible,
                            text
                        });
                    }
                }
                // Recursion also reaches children that are not FrameworkElements; their
                // descendants keep the parent's path.
                CollectControls(child, childPath, controls);
            }
        }

        /// <summary>Form tasarımcısını verilen bağlantıyla açar (düğmeden ya da iş isteğinden; UI iş parçacığına geçilir).
        /// Ana pencere yalnız görünürken sahip olur: gösterilmemiş pencere sahip olamaz.</summary>
        internal void OpenFormDesigner(string conn, bool dialog = false)
        {
            // Invoke is synchronous, so a caller on another thread waits until the window is
            // shown, or in dialog mode until it is closed.
            Dispatcher.Invoke(() =>
            {
                var fd = new FormDesignerWindow(conn);
                if (IsVisible) fd.Owner = this;
                if (dialog) fd.ShowDialog(); else fd.Show();
            });
        }

        /// <summary>Tablo görünümü sorgu kurucusunun isteğe ve pencereye bağlanan yarısı.</summary>
        private sealed partial class TableQueryScope
        {
            internal JsonElement payload;
            internal MainWindow window = null!;
        }
    }
}
