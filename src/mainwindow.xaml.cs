/*
 * Lists Android virtual devices and adb-connected devices, starts and stops emulators, browses and
 * transfers files over adb, and installs or removes apps. A three-second dispatcher timer calls
 * RefreshDevices, which merges the AVD list with adb's device list, keeps the serial-to-AVD map
 * and the booted and starting sets in step, and rebuilds the bound collection only when its text
 * signature changes. Selection changes and refreshes call LoadDeviceContent, which reloads files
 * and apps for the current online serial and records it in loadedFor. Transfers, installs and
 * screenshots run through Job, which allows one at a time through the busy flag and owns the
 * cancellation source that the Cancel button signals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SyreDor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Dot brushes for row state: this one marks an online, booted row, Amber marks booting,
        /// pending launch or unauthorized, and Grey marks stopped or offline.
        /// </summary>
        static readonly System.Windows.Media.Brush Green = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 160, 79));
        static readonly System.Windows.Media.Brush Amber = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(242, 140, 30));
        static readonly System.Windows.Media.Brush Grey = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(184, 178, 169));

        /// <summary>
        /// Bound to the device list and replaced wholesale by RefreshDevices, but only when the row
        /// signature differs, so the selection survives idle ticks.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<DeviceItem> devices = new System.Collections.ObjectModel.ObservableCollection<DeviceItem>();
        readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Maps a live emulator serial to the AVD name adb reports for it. Entries are dropped once
        /// the serial leaves adb's list, and an empty name is not stored, so that serial is asked
        /// again on the next refresh.
        /// </summary>
        readonly Dictionary<string, string> serialAvd = new Dictionary<string, string>();
        /// <summary>
        /// Emulator serials whose boot has been confirmed. An emulator row counts as online only
        /// once its serial is here, and the set is pruned alongside serialAvd.
        /// </summary>
        readonly HashSet<string> booted = new HashSet<string>();
        /// <summary>
        /// AVD names launched by Start_Click that have not yet shown up booted. Membership disables
        /// Start and keeps the row amber; it is cleared when the row turns green or when the
        /// emulator process exits.
        /// </summary>
        readonly HashSet<string> starting = new HashSet<string>();
        /// <summary>
        /// Remote directory shown in the file tab; the place buttons, Up, Go and folder
        /// double-click rewrite it before calling LoadFiles.
        /// </summary>
        string curPath = "/sdcard";
        /// <summary>
        /// Serial whose files and apps were last loaded, or empty when none; RefreshDevices
        /// compares it with Cur so content reloads only when the online selection changes.
        /// </summary>
        string loadedFor = "";

        Core.Settings cfg;
        readonly Core.Adb adb;
        /// <summary>
        /// Created by Job for the running job, then disposed and nulled, so Cancel_Click does
        /// nothing when no job runs.
        /// </summary>
        System.Threading.CancellationTokenSource jobCts;
        /// <summary>
        /// True while Job runs; it blocks a second job and holds off content reloads and the ready
        /// or path status text.
        /// </summary>
        bool busy;
        /// <summary>
        /// Reentry guard for RefreshDevices, since timer ticks and button handlers can overlap
        /// across its awaits.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// Set while code refills the profile combo or the device list, so the selection-changed
        /// handlers ignore those programmatic changes.
        /// </summary>
        bool loadingUi;

        public MainWindow()
        {
            InitializeComponent();
            // Settings load before the language is set and the adb wrapper is built. The lambda
            // reads cfg.AdbExe each time it is invoked, so later changes to cfg are seen by the
            // wrapper's later calls.
            cfg = Core.Settings.Load();
            Core.L.Lang = cfg.Lang;
            adb = new Core.Adb(() => cfg.AdbExe);
            lstDevices.ItemsSource = devices;
            ApplyLang();

            // Overlapping ticks are harmless because RefreshDevices returns at once while a
            // refresh is still running.
            timer.Tick += async (s, e) => await RefreshDevices();
            // The first refresh runs before the timer starts, then diagnostics fill in. If the SDK
            // root fails IsSdk, the user is offered the setup window.
            Loaded += async (s, e) =>
            {
                await RefreshDevices();
                timer.Start();
                ShowDiag();
                if (!Core.Settings.IsSdk(cfg.SdkRoot) && Ask(Core.L.T("su_ask"), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    await OpenSetup();
            };
            Closing += OnClosing;
        }

        // ───────── language / static UI text ─────────
        void ApplyLang()
        {
            // Rebuilds all static text for the current language. loadingUi is held so that
            // clearing and refilling the profile combo does not fire Profile_Changed and overwrite
            // the saved profile.
            loadingUi = true;
            FlowDirection = Core.L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            txtTagline.Text = Core.L.T("tagline"); txtPublisher.Text = Core.L.T("publisher");
            btnSettings.Content = Core.L.T("settings"); btnAbout.Content = Core.L.T("about");
            txtDevices.Text = Core.L.T("devices"); txtProfile.Text = Core.L.T("profile");
            btnStart.Content = Core.L.T("start"); btnStop.Content = Core.L.T("stop"); btnMirror.Content = Core.L.T("mirror");
            btnNew.Content = Core.L.T("newDevice"); btnDelAvd.Content = Core.L.T("delete");
            tabFiles.Header = Core.L.T("tabFiles"); tabApps.Header = Core.L.T("tabApps"); tabDiag.Header = Core.L.T("tabDiag"); tabLog.Header = Core.L.T("tabLog");
            btnUp.Content = Core.L.T("up"); btnGo.Content = Core.L.T("go");
            btnSendFiles.Content = Core.L.T("sendFiles"); btnSendFolder.Content = Core.L.T("sendFolder");
            btnReceive.Content = Core.L.T("receive"); btnOpenReceive.Content = Core.L.T("openReceive");
            btnNewFolder.Content = Core.L.T("newFolder"); btnDelete.Content = Core.L.T("delete");
            btnRefreshFiles.Content = Core.L.T("refresh");
            btnShot.Content = Core.L.T("screenshot");
            colName.Header = Core.L.T("colName"); colSize.Header = Core.L.T("colSize"); colDate.Header = Core.L.T("colDate");
            txtDropHint.Text = Core.L.T("dropHint");
            txtDropApk.Text = Core.L.T("dropApk");
            btnInstall.Content = Core.L.T("installApk"); btnLaunch.Content = Core.L.T("launch");
            btnUninstall.Content = Core.L.T("uninstall");
            btnRefreshApps.Content = Core.L.T("refresh");
            btnCancel.Content = Core.L.T("cancel");
            // Skipped while a job runs so its progress status is not replaced.
            if (!busy) txtStatus.Text = Core.L.T("ready");

            cmbProfile.Items.Clear();
            foreach (var p in Core.Profile.All)
                cmbProfile.Items.Add(new ComboBoxItem { Content = Core.L.T("p_" + p.Id), Tag = p.Id });
            // FindIndex gives -1 when the saved profile is missing, and Math.Max turns that into
            // the first entry.
            cmbProfile.SelectedIndex = Math.Max(0, Array.FindIndex(Core.Profile.All, p => p.Id == cfg.Profile));

            pnlPlaces.Children.Clear();
            // Each pair is a text key and a device path; each button's click handler sets curPath
            // to its own path and reloads the listing.
            foreach (var pl in new[] { new[] { "pl_storage", "/sdcard" }, new[] { "pl_download", "/sdcard/Download" }, new[] { "pl_dcim", "/sdcard/DCIM" }, new[] { "pl_pictures", "/sdcard/Pictures" }, new[] { "pl_documents", "/sdcard/Documents" } })
            {
                var path = pl[1];
                var b = new Button { Content = Core.L.T(pl[0]), Padding = new Thickness(9, 3, 9, 3), FontSize = 12 };
                b.Click += async (s, e) => { curPath = path; await LoadFiles(); };
                pnlPlaces.Children.Add(b);
            }
            loadingUi = false;
        }

        // ───────── selection + status text ─────────
        DeviceItem Sel => lstDevices.SelectedItem as DeviceItem;
        /// <summary>
        /// Serial of the selection only when its row is marked Online, otherwise null; every file
        /// and app action starts from this.
        /// </summary>
        string Cur => (Sel is { Online: true } s) ? s.Serial : null;

        /// <summary>
        /// Blank messages are dropped. The append goes through the dispatcher, so callers need not
        /// be on the UI thread.
        /// </summary>
        void Log(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                // Once the log passes 200,000 characters, the oldest 100,000 are cut; e.g. 200,050
                // characters become 100,050 before the new line is added.
                if (txtLog.Text.Length > 200000) txtLog.Text = txtLog.Text.Substring(100000);
                txtLog.AppendText($"{System.DateTime.Now:HH:mm:ss}  {s.TrimEnd()}{System.Environment.NewLine}");
                txtLog.ScrollToEnd();
            }));
        }

        void Status(string s) => txtStatus.Text = s;

        /// <summary>
        /// No is the default result. In right-to-left languages the box reads and aligns from the
        /// right.
        /// </summary>
        MessageBoxResult Ask(string text, MessageBoxButton buttons = MessageBoxButton.YesNo, MessageBoxImage icon = MessageBoxImage.Question)
            => MessageBox.Show(this, text, "SyreDor", buttons, icon, MessageBoxResult.No, Core.L.Rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None);

        void Info(string text, MessageBoxImage icon = MessageBoxImage.Information) => Ask(text, MessageBoxButton.OK, icon);

        /// <summary>
        /// Returns the online serial, or null after warning the user. The adb check comes first, so
        /// a missing adb is reported instead of a missing device.
        /// </summary>
        string NeedDevice()
        {
            if (!adb.Available) { Info(Core.L.T("noAdb"), MessageBoxImage.Warning); return null; }
            var s = Cur;
            if (s == null) Info(Core.L.T("noDevice"), MessageBoxImage.Warning);
            return s;
        }

        /// <summary>
        /// Runs one cancellable action at a time; a call made while busy returns without running
        /// body.
        /// </summary>
        async Task Job(System.Func<System.Threading.CancellationToken, Task> body)
        {
            if (busy) return;
            busy = true; jobCts = new System.Threading.CancellationTokenSource();
            bar.Value = 0; bar.IsIndeterminate = true; bar.Visibility = Visibility.Visible; btnCancel.Visibility = Visibility.Visible;
            // Exceptions are logged in full and summarized in the status line. finally resets
            // busy, hides the bar and Cancel, and disposes the token source whether the body
            // finished, threw or was cancelled.
            try { await body(jobCts.Token); }
            catch (System.Exception ex) { Log(ex.ToString()); Status(Core.L.T("failed") + ": " + ex.Message); }
            finally { busy = false; bar.Visibility = Visibility.Hidden; btnCancel.Visibility = Visibility.Hidden; jobCts.Dispose(); jobCts = null; }
        }

        /// <summary>
        /// Progress callback handed to adb transfers. It switches the bar to determinate and goes
        /// through the dispatcher, so it may be called from any thread.
        /// </summary>
        void Pct(int p) => Dispatcher.BeginInvoke((System.Action)(() => { bar.IsIndeterminate = false; bar.Value = p; }));

        // Poll the destination file while a transfer runs so the user sees MB going by.
        async Task Watch(Task job, long total, System.Func<Task<long>> current)
        {
            // Files under 8 MiB (8,388,608 bytes) get no polling; the caller still awaits the job
            // itself.
            if (total < 8 * 1024 * 1024) return;
            while (!job.IsCompleted)
            {
                // Waits up to 700 ms or until the job ends, then samples the destination size.
                await Task.WhenAny(job, Task.Delay(700));
                if (job.IsCompleted) break;
                // The percentage is capped at 99 so the bar never shows complete before the real
                // result arrives; e.g. 30 MiB of a 40 MiB file gives 75. Probe errors are
                // swallowed and the next tick retries.
                try { var n = await current(); if (n > 0) Pct((int)System.Math.Min(99, n * 100 / total)); }
                catch { }
            }
        }

        /// <summary>
        /// Only signals the token; job loops check it between items, and the adb calls receive it
        /// too.
        /// </summary>
        void Cancel_Click(object sender, RoutedEventArgs e) => jobCts?.Cancel();
        /// <summary>
        /// File-list drags are accepted as a copy, and anything else is refused.
        /// </summary>
        void Any_DragOver(object sender, DragEventArgs e) { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }

        // ───────── devices ─────────
        async Task RefreshDevices()
        {
            // A call made while another is awaiting returns at once; finally clears the flag even
            // when listing throws.
            if (refreshing) return; refreshing = true;
            try
            {
                List<Core.Avd> avds; List<Core.AdbDevice> devs;
                try
                {
                    avds = Core.Emulator.ListAvds(cfg.AvdHome);
                    devs = await adb.Devices();
                    var live = new HashSet<string>(devs.Select(d => d.Serial));
                    // Forgets serials adb no longer lists, so a serial that comes back is asked
                    // for its AVD name again.
                    foreach (var k in serialAvd.Keys.Where(k => !live.Contains(k)).ToList()) serialAvd.Remove(k);
                    booted.RemoveWhere(k => !live.Contains(k));
                    // Only online emulators are probed: the AVD name once per serial, and boot
                    // completion until it first reports true.
                    foreach (var d in devs.Where(d => d.IsEmulator && d.Online))
                    {
                        if (!serialAvd.ContainsKey(d.Serial))
                        {
                            var n = await adb.AvdName(d.Serial);
                            if (n != "") serialAvd[d.Serial] = n;
                        }
                        if (!booted.Contains(d.Serial) && await adb.BootCompleted(d.Serial)) booted.Add(d.Serial);
                    }

                    var list = new List<DeviceItem>();
                    var used = new HashSet<string>();
                    foreach (var a in avds)
                    {
                        // The live serial whose reported AVD name equals this AVD, or null when it
                        // is not running.
                        var serial = serialAvd.Where(kv => kv.Value == a.Name).Select(kv => kv.Key).FirstOrDefault();
                        var item = new DeviceItem { Key = "avd:" + a.Name, Avd = a, Serial = serial, Title = a.Display };
                        var api = Core.L.T("virtual") + " · Android API " + a.Api;
                        // A matched serial turns green only once booted, which also clears the
                        // pending-launch mark. A matched but unbooted serial, or a launch still
                        // pending, shows amber; otherwise the row is grey.
                        if (serial != null && booted.Contains(serial)) { item.Online = true; item.Dot = Green; item.Sub = Core.L.T("st_running") + " · " + api; starting.Remove(a.Name); }
                        else if (serial != null || starting.Contains(a.Name)) { item.Dot = Amber; item.Sub = Core.L.T("st_booting") + " · " + api; }
                        else { item.Dot = Grey; item.Sub = Core.L.T("st_stopped") + " · " + api; }
                        // Serials claimed by AVD rows are recorded so the second loop does not
                        // list the same emulator twice.
                        if (serial != null) used.Add(serial);
                        list.Add(item);
                    }
                    // Remaining devices: physical ones, plus emulators whose name is unknown or
                    // whose AVD is not in the list.
                    foreach (var d in devs.Where(d => !used.Contains(d.Serial)))
                    {
                        var item = new DeviceItem { Key = "dev:" + d.Serial, Serial = d.Serial, Title = d.Model != "" ? d.Model : d.Serial };
                        // A physical device is online once adb reports it online. An emulator also
                        // needs its boot confirmed; until then it shows amber as booting.
                        if (d.Online && (!d.IsEmulator || booted.Contains(d.Serial))) { item.Online = true; item.Dot = Green; item.Sub = Core.L.T("st_phone") + " · " + d.Serial; }
                        else if (d.State == "unauthorized") { item.Dot = Amber; item.Sub = Core.L.T("st_unauth"); }
                        else if (d.Online) { item.Dot = Amber; item.Sub = Core.L.T("st_booting") + " · " + d.Serial; }
                        else { item.Dot = Grey; item.Sub = Core.L.T("st_offline") + " · " + d.Serial; }
                        list.Add(item);
                    }

                    // Do not rebuild if nothing changed (selection flickering is annoying).
                    string sig(IEnumerable<DeviceItem> l) => string.Join("|", l.Select(i => i.Key + ";" + i.Sub + ";" + i.Title));
                    // The signature joins key, subtitle and title of every row; e.g. a row moving
                    // from booting to running changes its subtitle and forces a rebuild.
                    if (sig(list) != sig(devices))
                    {
                        // Reselects the previous row by key, else the first online row, else the
                        // first row. loadingUi stops the clear and refill from triggering content
                        // loads halfway through.
                        var selKey = Sel?.Key;
                        loadingUi = true;
                        devices.Clear(); foreach (var i in list) devices.Add(i);
                        var keep = devices.FirstOrDefault(i => i.Key == selKey) ?? devices.FirstOrDefault(i => i.Online) ?? devices.FirstOrDefault();
                        lstDevices.SelectedItem = keep;
                        loadingUi = false;
                    }
                    UpdateButtons();
                    // Reloads only when the online serial differs from the one last loaded and no
                    // job runs; e.g. an emulator finishing boot turns Cur from null to its serial
                    // and loads its files.
                    if ((Cur ?? "") != loadedFor && !busy) await LoadDeviceContent();
                }
                catch (System.Exception ex) { Log(ex.Message); }
            }
            finally { refreshing = false; }
        }

        void UpdateButtons()
        {
            var s = Sel;
            // Start needs an AVD with no live serial and no pending launch, Stop needs an AVD with
            // a serial, Delete any AVD, and Mirror only an online row that has no AVD.
            btnStart.IsEnabled = s is { Avd: not null, Serial: null } && !starting.Contains(s.Avd.Name);
            btnStop.IsEnabled = s is { Avd: not null, Serial: not null };
            btnDelAvd.IsEnabled = s?.Avd != null;
            btnMirror.IsEnabled = s is { Online: true, Avd: null };
        }

        async void Devices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic selection during rebuilds is ignored; otherwise the new selection's
            // content loads unless a job runs.
            if (loadingUi) return;
            UpdateButtons();
            if (!busy) await LoadDeviceContent();
        }

        async Task LoadDeviceContent()
        {
            // Recorded before the awaits, so a refresh that runs during the load sees it as
            // already loaded. With no online device, both lists are cleared.
            loadedFor = Cur ?? "";
            if (loadedFor == "") { lvFiles.ItemsSource = null; lbApps.ItemsSource = null; return; }
            await LoadFiles();
            await LoadApps();
        }

        void Profile_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (loadingUi) return;
            if (cmbProfile.SelectedItem is not ComboBoxItem it) return;
            // The item's Tag carries the profile id, which is saved at once.
            cfg.Profile = (string)it.Tag; cfg.Save();
        }

        /// <summary>
        /// Goes through Start's enabled state, so double-click has the same preconditions as the
        /// button.
        /// </summary>
        void Devices_DoubleClick(object sender, MouseButtonEventArgs e) { if (btnStart.IsEnabled) Start_Click(sender, null); }

        async void Start_Click(object sender, RoutedEventArgs e)
        {
            var sel = Sel;
            // Rechecks the Start condition, since a double-click or a stale button state can reach
            // here.
            if (sel is not { Avd: not null, Serial: null }) return;
            if (!Core.Settings.IsSdk(cfg.SdkRoot))
            {
                if (Ask(Core.L.T("su_ask")) == MessageBoxResult.Yes) await OpenSetup();
                return;
            }
            var pr = Core.Profile.Get(cfg.Profile);
            var m = Core.Host.Memory();
            // Free commit must cover profile RAM plus 512 MB; e.g. a 2048 MB profile needs 2560. A
            // zero reading skips the check, and the user may go ahead anyway.
            var need = pr.RamMB + 512;
            if (m.CommitFreeMB > 0 && m.CommitFreeMB < need &&
                Ask(Core.L.F("lowMem", m.CommitFreeMB, need), icon: MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            var name = sel.Avd.Name;
            // Marking the AVD before launch disables Start and keeps the row amber until adb
            // reports a booted serial.
            starting.Add(name); UpdateButtons();
            Status(Core.L.F("starting", sel.Title));
            var args = Core.Emulator.StartArgs(sel.Avd, pr, cfg.Gpu);
            Log("emulator " + args);
            bool ramFail = false, raised = false; string diskFail = null;
            // The emulator gets the configured SDK and AVD roots through its environment.
            var env = new System.Collections.Generic.Dictionary<string, string>
            {
                ["ANDROID_SDK_ROOT"] = cfg.SdkRoot, ["ANDROID_HOME"] = cfg.SdkRoot, ["ANDROID_AVD_HOME"] = cfg.AvdHome,
            };
            // The handler awaits the emulator process itself, so the code below runs only after it
            // exits. Each output line is scanned for RAM and disk failures, which set flags read
            // after exit, and only error, warning, RAM, disk and boot lines reach the log.
            var r = await Core.Proc.Run(cfg.EmulatorExe, args, line =>
            {
                if (line.Contains("Insufficient RAM")) ramFail = true;
                var d = System.Text.RegularExpressions.Regex.Match(line, @"Not enough space.*Available: ([\d.]+) MB.*need ([\d.]+) MB");
                // Takes the needed and available megabytes, dropping fractional parts; e.g.
                // "Available: 1024.5 MB ... need 2048.0 MB" passes 2048 then 1024 to the message.
                if (d.Success) diskFail = Core.L.F("diskFail", d.Groups[2].Value.Split('.')[0], d.Groups[1].Value.Split('.')[0]);
                // Status goes through the dispatcher like Log, so it works from whatever thread
                // delivers the lines.
                if (line.Contains("Increasing RAM size")) { raised = true; Dispatcher.BeginInvoke((System.Action)(() => Status(Core.L.T("ramRaised")))); }
                if (line.StartsWith("ERROR") || line.StartsWith("WARNING") || line.StartsWith("FATAL") || line.Contains("Not enough space") || line.Contains("RAM") || line.Contains("boot completed")) Log(line);
            }, env: env, timeoutMs: 0);
            // Clears the pending mark once the process ends, whatever the outcome.
            starting.Remove(name);
            Log("emulator exit " + r.Code);
            // Reports the first cause that matches: a RAM failure, then a disk shortage, then any
            // exit code other than 0 or -2 as a GPU crash; otherwise a normal stop.
            if (ramFail) { Status(Core.L.T("ramFail")); Info(Core.L.T("ramFail") + (raised ? "\n\n" + Core.L.T("ramRaised") : ""), MessageBoxImage.Warning); }
            else if (diskFail != null) { Status(diskFail); Info(diskFail, MessageBoxImage.Warning); }
            else if (r.Code != 0 && r.Code != -2) { Status(Core.L.T("gpuCrash")); Info(Core.L.T("gpuCrash"), MessageBoxImage.Warning); }
            else Status(Core.L.F("stopped", name));
            await RefreshDevices();
        }

        async void Stop_Click(object sender, RoutedEventArgs e)
        {
            var s = Sel; if (s?.Serial == null) return;
            // Sends the emulator kill command through adb for the row's serial, then refreshes to
            // show the new state.
            await adb.Raw("-s " + Core.Proc.Q(s.Serial) + " emu kill");
            await RefreshDevices();
        }

        void Mirror_Click(object sender, RoutedEventArgs e)
        {
            // Starts scrcpy from the configured folder against the current serial, limited to 30
            // fps and a 4 Mbit/s video bit rate. The ADB variable points it at the configured adb,
            // and the process is not awaited.
            var serial = Cur;
            if (serial == null) { Info(Core.L.T("noDevice"), MessageBoxImage.Warning); return; }
            var exe = System.IO.Path.Combine(cfg.ScrcpyDir ?? "", "scrcpy.exe");
            if (!System.IO.File.Exists(exe)) { Info(Core.L.T("noScrcpy"), MessageBoxImage.Warning); return; }
            var psi = new ProcessStartInfo(exe,
                "-s " + Core.Proc.Q(serial) + " --window-title " + Core.Proc.Q("SyreDor - " + Sel.Title) + " --max-fps 30 --video-bit-rate 4M")
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cfg.ScrcpyDir,
            };
            psi.EnvironmentVariables["ADB"] = cfg.AdbExe;
            try { Process.Start(psi); }
            catch (System.Exception ex) { Info(ex.Message, MessageBoxImage.Error); }
        }

        async void NewDevice_Click(object sender, RoutedEventArgs e)
        {
            if (!Core.Settings.IsSdk(cfg.SdkRoot))
            {
                if (Ask(Core.L.T("su_ask")) == MessageBoxResult.Yes) await OpenSetup();
                return;
            }
            var w = new NewDeviceWindow(cfg) { Owner = this };
            // The list is refreshed only when the dialog returns true.
            if (w.ShowDialog() == true) await RefreshDevices();
        }

        async void DeleteAvd_Click(object sender, RoutedEventArgs e)
        {
            var s = Sel; if (s?.Avd == null) return;
            // A running or launching AVD must be stopped first; the confirmation shows its folder
            // size.
            if (s.Serial != null || starting.Contains(s.Avd.Name))
            {
                Info(Core.L.T("stopFirst"), MessageBoxImage.Warning); return;
            }
            var size = Core.Fmt.Size(Core.Emulator.DirSize(s.Avd.Dir));
            if (Ask(Core.L.F("confirmDeleteAvd", s.Title, size), icon: MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // A failed delete is reported, but the list is still refreshed to show what remains.
            try { Core.Emulator.Delete(cfg.AvdHome, s.Avd); }
            catch (System.Exception ex) { Info(ex.Message, MessageBoxImage.Error); }
            await RefreshDevices();
        }

        // ───────── files ─────────
        async Task LoadFiles()
        {
            var serial = Cur;
            // The path box updates even without a device. A listing error goes to the status line,
            // while the view still gets whatever list came back.
            txtPath.Text = curPath;
            if (serial == null) { lvFiles.ItemsSource = null; return; }
            var (list, err) = await adb.ListDir(serial, curPath);
            lvFiles.ItemsSource = list;
            if (err != null) Status(err);
            else if (!busy) Status(curPath + "  ·  " + list.Count);
        }

        /// <summary>
        /// Trailing slashes are trimmed before joining, so ("/", "x") gives "/x" and ("/sdcard/",
        /// "a") gives "/sdcard/a".
        /// </summary>
        static string Join(string dir, string name) => dir.TrimEnd('/') + "/" + name;

        async void Files_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only directories navigate; keyboard calls pass null arguments, which are not used.
            if (lvFiles.SelectedItem is not Core.RemoteEntry it || !it.IsDir) return;
            curPath = Join(curPath, it.Name);
            await LoadFiles();
        }

        async void Up_Click(object sender, RoutedEventArgs e)
        {
            // "/sdcard/DCIM" becomes "/sdcard". "/sdcard" has its slash at index 0 and becomes
            // "/", and "/" trims to "" with index -1 and stays "/".
            var p = curPath.TrimEnd('/');
            var i = p.LastIndexOf('/');
            curPath = i <= 0 ? "/" : p.Substring(0, i);
            await LoadFiles();
        }

        async void Go_Click(object sender, RoutedEventArgs e)
        {
            var p = txtPath.Text.Trim();
            // A leading slash is forced, so "sdcard" becomes "/sdcard".
            if (!p.StartsWith("/")) p = "/" + p;
            curPath = p;
            await LoadFiles();
        }

        void Path_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) Go_Click(sender, null); }

        /// <summary>
        /// Devices are refreshed first so the listing uses the current serial.
        /// </summary>
        async void RefreshFiles_Click(object sender, RoutedEventArgs e) { await RefreshDevices(); await LoadFiles(); }

        void Files_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete, Backspace and Enter map to delete, up and open; those handlers ignore their
            // arguments.
            if (e.Key == Key.Delete) DeleteFiles_Click(sender, null);
            else if (e.Key == Key.Back) Up_Click(sender, null);
            else if (e.Key == Key.Enter) Files_DoubleClick(sender, null);
        }

        // ── send (PC → device) ──
        async void SendFiles_Click(object sender, RoutedEventArgs e)
        {
            if (NeedDevice() == null) return;
            var d = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
            if (d.ShowDialog(this) == true) await PushMany(d.FileNames);
        }

        async void SendFolder_Click(object sender, RoutedEventArgs e)
        {
            if (NeedDevice() == null) return;
            // The folder dialog is disposed by the using declaration when the handler ends.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) await PushMany(new[] { dlg.SelectedPath });
        }

        async void Files_Drop(object sender, DragEventArgs e)
        {
            // Drops are ignored when they carry no files or no usable device is selected.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0 || NeedDevice() == null) return;
            await PushMany(paths);
        }

        async Task PushMany(string[] paths)
        {
            var serial = Cur;
            if (serial == null) return;
            var dest = curPath; // capture now — user may browse away while it runs
            await Job(async ct =>
            {
                int ok = 0, bad = 0;
                foreach (var raw in paths)
                {
                    if (ct.IsCancellationRequested) break;
                    // Trailing backslashes are trimmed so a folder path such as "D:\foo\" yields
                    // "foo" as its name.
                    var p = raw.TrimEnd('\\');
                    Status(Core.L.F("sending", System.IO.Path.GetFileName(p)) + "  →  " + dest);
                    bar.IsIndeterminate = true;
                    // The push starts before polling so Watch can sample the remote size while it
                    // runs; folders are not polled.
                    var t = adb.Push(serial, p, dest, Pct, null, ct);
                    if (System.IO.File.Exists(p))
                    {
                        var total = new System.IO.FileInfo(p).Length;
                        var remote = Join(dest, System.IO.Path.GetFileName(p));
                        // Remote progress reads the file size with stat on the device; unparsable
                        // output counts as zero, which Watch ignores.
                        await Watch(t, total, async () => long.TryParse((await adb.Shell(serial, "stat -c %s " + Core.Adb.RQ(remote) + " 2>/dev/null", timeoutMs: 5000)).Output.Trim(), out var n) ? n : 0);
                    }
                    var r = await t;
                    // A failure is counted and logged, and the loop moves on to the next path.
                    if (r.Ok) ok++; else { bad++; Log($"push {raw}: {r.Output}"); }
                }
                await LoadFiles();
                Status(ct.IsCancellationRequested ? Core.L.T("cancelled") : Core.L.F("done", ok, bad));
            });
        }

        // ── receive (device → PC) ──
        async void Receive_Click(object sender, RoutedEventArgs e)
        {
            var serial = NeedDevice(); if (serial == null) return;
            var sel = lvFiles.SelectedItems.Cast<Core.RemoteEntry>().ToList();
            if (sel.Count == 0) return;
            // The source folder is captured now, and the receive folder is created before the job
            // starts.
            var src = curPath;
            System.IO.Directory.CreateDirectory(cfg.ReceiveDir);
            await Job(async ct =>
            {
                int ok = 0, bad = 0;
                foreach (var it in sel)
                {
                    if (ct.IsCancellationRequested) break;
                    Status(Core.L.F("receiving", it.Name) + "  →  " + cfg.ReceiveDir);
                    bar.IsIndeterminate = true;
                    var t = adb.Pull(serial, Join(src, it.Name), cfg.ReceiveDir, Pct, null, ct);
                    // Only files are polled, using the size of the local target; folders pull with
                    // the indeterminate bar.
                    if (!it.IsDir)
                    {
                        var target = System.IO.Path.Combine(cfg.ReceiveDir, it.Name);
                        await Watch(t, it.Size, () => Task.FromResult(System.IO.File.Exists(target) ? new System.IO.FileInfo(target).Length : 0));
                    }
                    var r = await t;
                    if (r.Ok) ok++; else { bad++; Log($"pull {it.Name}: {r.Output}"); }
                }
                Status(ct.IsCancellationRequested ? Core.L.T("cancelled") : Core.L.F("done", ok, bad) + "  " + cfg.ReceiveDir);
            });
        }

        void OpenReceive_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so Explorer has something to open.
            try { System.IO.Directory.CreateDirectory(cfg.ReceiveDir); Process.Start("explorer.exe", Core.Proc.Q(cfg.ReceiveDir)); }
            catch (System.Exception ex) { Info(ex.Message, MessageBoxImage.Error); }
        }

        async void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            var serial = NeedDevice(); if (serial == null) return;
            var name = InputBox.Show(this, Core.L.T("folderName"));
            if (name == null) return;
            name = name.Trim();
            // Rejects empty and dot names, slashes and NUL so the folder lands directly inside
            // curPath; -p means an existing folder is no error.
            if (name == "" || name == "." || name == ".." || name.Contains('/') || name.Contains('\0'))
            { Info(Core.L.T("badName"), MessageBoxImage.Warning); return; }
            // stderr is merged into the output so any message reaches the log.
            var r = await adb.Shell(serial, "mkdir -p " + Core.Adb.RQ(Join(curPath, name)) + " 2>&1");
            if (r.Output.Trim() != "") Log("mkdir: " + r.Output);
            await LoadFiles();
        }

        async void DeleteFiles_Click(object sender, RoutedEventArgs e)
        {
            var serial = NeedDevice(); if (serial == null) return;
            var sel = lvFiles.SelectedItems.Cast<Core.RemoteEntry>().ToList();
            if (sel.Count == 0) return;
            // Trailing slashes are trimmed; "/" becomes empty and the method returns before
            // anything is deleted.
            var dir = curPath.TrimEnd('/');
            if (dir == "") return; // never allow anything above "/"
            var msg = sel.Count == 1 ? Core.L.F("confirmDelete", sel[0].Name) : Core.L.F("confirmDeleteN", sel.Count);
            if (Ask(msg, icon: MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Each name is checked again so rm stays inside dir, and each entry gets a two-minute
            // limit.
            foreach (var it in sel)
                if (it.Name != "" && it.Name != "." && it.Name != ".." && !it.Name.Contains('/'))
                {
                    var r = await adb.Shell(serial, "rm -rf " + Core.Adb.RQ(dir + "/" + it.Name) + " 2>&1", timeoutMs: 120000);
                    if (r.Output.Trim() != "") Log("rm: " + r.Output);
                }
            await LoadFiles();
        }

        async void Screenshot_Click(object sender, RoutedEventArgs e)
        {
            var serial = NeedDevice(); if (serial == null) return;
            System.IO.Directory.CreateDirectory(cfg.ReceiveDir);
            // Named by local time to the second, so shots taken in different seconds do not
            // overwrite each other.
            var local = System.IO.Path.Combine(cfg.ReceiveDir, "screenshot-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            await Job(async ct =>
            {
                // Captures to a hidden file on /sdcard, pulls it to the receive folder, then
                // deletes the device copy whether or not the pull worked. On success the PNG opens
                // in the shell's default viewer.
                await adb.Shell(serial, "screencap -p /sdcard/.syredor_shot.png");
                var r = await adb.Pull(serial, "/sdcard/.syredor_shot.png", local, Pct, null, ct);
                await adb.Shell(serial, "rm -f /sdcard/.syredor_shot.png");
                if (r.Ok && System.IO.File.Exists(local)) { Status(Core.L.F("shotSaved", local)); Process.Start(new ProcessStartInfo(local) { UseShellExecute = true }); }
                else { Status(Core.L.T("failed")); Log("screenshot: " + r.Output); }
            });
        }

        // ───────── apps ─────────
        async Task LoadApps() { var serial = Cur; lbApps.ItemsSource = serial == null ? null : await adb.Packages(serial); }
        async void RefreshApps_Click(object sender, RoutedEventArgs e) => await LoadApps();

        async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (NeedDevice() == null) return;
            var d = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "APK|*.apk" };
            if (d.ShowDialog(this) == true) await InstallMany(d.FileNames);
        }

        async void Apps_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || NeedDevice() == null) return;
            // Non-APK files in the drop are ignored, and nothing happens if none remain.
            var apks = paths.Where(p => p.EndsWith(".apk", System.StringComparison.OrdinalIgnoreCase)).ToArray();
            if (apks.Length > 0) await InstallMany(apks);
        }

        async Task InstallMany(string[] apks)
        {
            var serial = Cur; if (serial == null) return;
            await Job(async ct =>
            {
                int ok = 0, bad = 0; string last = "";
                foreach (var apk in apks)
                {
                    if (ct.IsCancellationRequested) break;
                    Status(Core.L.F("installing", System.IO.Path.GetFileName(apk)));
                    bar.IsIndeterminate = true;
                    var r = await adb.Install(serial, apk, Pct, null, ct);
                    // Success needs both an Ok result and "Success" in the output; the last
                    // failure's text is shown once the loop ends.
                    if (r.Ok && r.Output.Contains("Success")) ok++; else { bad++; last = r.Output.Trim(); Log($"install {apk}: {r.Output}"); }
                }
                await LoadApps();
                Status(ct.IsCancellationRequested ? Core.L.T("cancelled") : Core.L.F("done", ok, bad));
                if (bad > 0 && last != "") Info(Core.L.T("failed") + ":\n" + last, MessageBoxImage.Warning);
            });
        }

        async void Launch_Click(object sender, RoutedEventArgs e)
        {
            var serial = NeedDevice(); if (serial == null) return;
            // Acts only on a selected package name that passes SafePackage.
            if (lbApps.SelectedItem is not string pkg || !Core.Adb.SafePackage(pkg)) return;
            await adb.Launch(serial, pkg);
        }

        async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            var serial = NeedDevice(); if (serial == null) return;
            if (lbApps.SelectedItem is not string pkg || !Core.Adb.SafePackage(pkg)) return;
            if (Ask(Core.L.F("confirmUninstall", pkg), icon: MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            var r = await adb.Uninstall(serial, pkg);
            // Output without "Success" is logged, and the list is reloaded either way.
            if (!r.Output.Contains("Success")) Log("uninstall: " + r.Output);
            await LoadApps();
        }

        // ───────── diagnostics / settings / about ─────────
        void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Checks e.Source because selection events from nested controls bubble up to the tab
            // control.
            if (e.Source == tabs && tabs.SelectedItem == tabDiag) ShowDiag();
        }

        /// <summary>
        /// Writes host, SDK and tool facts at once, then appends the emulator's acceleration check
        /// when an SDK is present. It is async void, so calls can overlap and the last to finish
        /// sets the text.
        /// </summary>
        async void ShowDiag()
        {
            var m = Core.Host.Memory();
            var hv = Core.Host.HypervisorPresent();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(Core.L.T("d_cpu") + ": " + Core.Host.CpuName());
            // The hypervisor check has three outcomes: true, false or unknown.
            sb.AppendLine(Core.L.T("d_hv") + ": " + (hv == true ? Core.L.T("d_hvOn") : hv == false ? Core.L.T("d_hvOff") : Core.L.T("d_unknown")));
            sb.AppendLine(Core.L.F("d_ram", m.FreeMB, m.TotalMB));
            sb.AppendLine(Core.L.F("d_commit", m.CommitFreeMB, m.CommitLimitMB));
            sb.AppendLine(Core.L.F("d_disk", Core.Host.DriveFreeMB(cfg.AvdHome)));
            sb.AppendLine(Core.L.T("d_sdk") + ": " + (Core.Settings.IsSdk(cfg.SdkRoot) ? cfg.SdkRoot : Core.L.T("d_missing")));
            sb.AppendLine("adb: " + (adb.Available ? cfg.AdbExe : Core.L.T("d_missing")));
            sb.AppendLine("scrcpy: " + (cfg.ScrcpyDir != "" ? cfg.ScrcpyDir : Core.L.T("d_missing")));
            sb.AppendLine(Core.L.T("set_avd") + ": " + cfg.AvdHome);
            sb.AppendLine();
            sb.AppendLine(Core.L.T("d_images") + ":");
            foreach (var img in Core.Emulator.ListImages(cfg.SdkRoot))
                sb.AppendLine("  • " + img);
            sb.AppendLine();
            sb.AppendLine(Core.L.T("d_limits"));
            txtDiag.Text = sb.ToString();
            if (Core.Settings.IsSdk(cfg.SdkRoot))
            {
                var ac = await Core.Proc.Run(cfg.EmulatorExe, "-accel-check", timeoutMs: 20000);
                // Blank lines, accel headers and lone "0" lines are dropped, and the rest are
                // joined on one line.
                var lines = ac.Output.Split('\n').Select(x => x.Trim()).Where(x => x != "" && x != "accel" && x != "accel:");
                txtDiag.Text = sb.ToString() + System.Environment.NewLine + Core.L.T("d_accel") + ": " + string.Join(" ", lines.Where(x => x != "0"));
            }
        }

        async void Settings_Click(object sender, RoutedEventArgs e)
        {
            var w = new SettingsWindow(cfg) { Owner = this };
            // A cancelled dialog may still ask for setup. On OK the language is reapplied, and the
            // list is emptied so the next refresh rebuilds every row with new text.
            if (w.ShowDialog() != true)
            {
                if (w.WantSetup) await OpenSetup();
                return;
            }
            Core.L.Lang = cfg.Lang;
            ApplyLang();
            devices.Clear();
            await RefreshDevices();
            ShowDiag();
        }

        async Task OpenSetup()
        {
            var w = new SetupWindow(cfg) { Owner = this };
            w.ShowDialog();
            // Nothing is redone unless setup changed something; then paths are re-detected and the
            // list is rebuilt.
            if (!w.Changed) return;
            cfg.Detect();
            devices.Clear();
            await RefreshDevices();
            ShowDiag();
        }

        void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        void OnClosing(object sender, CancelEventArgs e)
        {
            // Only AVD rows with a live serial count as running. Cancel keeps the window open, Yes
            // sends a kill per emulator without waiting, and No closes and leaves them running.
            var running = devices.Where(d => d.Avd != null && d.Serial != null).ToList();
            if (running.Count == 0) return;
            var ans = Ask(Core.L.T("confirmExit"), MessageBoxButton.YesNoCancel);
            if (ans == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (ans == MessageBoxResult.Yes)
                foreach (var d in running)
                    try { Process.Start(new ProcessStartInfo(cfg.AdbExe, "-s " + Core.Proc.Q(d.Serial) + " emu kill") { UseShellExecute = false, CreateNoWindow = true }); }
                    catch { }
        }
    }
}
