/*
 * Runs the SDK setup dialog. On load it fetches the package catalog, and ShowList then compares
 * each package with what is already under the chosen folder, listing what is missing, its size,
 * the space needed and only those packages' licenses. The install button is enabled only while
 * nothing is running, the catalog has loaded, something is missing and the license box is ticked.
 * Go_Click checks the folder and free space, installs each missing package in turn while reporting
 * progress, then saves the SDK and device folders to settings and creates a starter device if none
 * exists. The working flag and the token source let Close cancel a running install instead of
 * closing the window.
 */
using SyreDor.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace SyreDor
{
    /// <summary>一键安装器：显示清单与版权协议 → 下载 → 校验 → 展开 → 自动建虚拟机。</summary>
    public sealed class SetupWindow : DialogBase
    {
        private readonly Settings cfg;
        /// <summary>
        /// Null until the catalog fetch succeeds; Missing, ShowList and UpdateGo then show nothing
        /// and allow no install.
        /// </summary>
        private SdkCatalog cat;
        /// <summary>
        /// Exists only during an install run; Go_Click's finally disposes and clears it.
        /// </summary>
        private CancellationTokenSource cts;
        private bool working;
        /// <summary>
        /// True once at least one package has installed, even if a later one fails or is cancelled.
        /// </summary>
        public bool Changed;

        /// <summary>这台机器最适合装在哪：已经装过就沿用原来的目录；
        /// 否则挑剩余空间最大的固定磁盘。</summary>
        public static string DefaultFolder(Settings cfg)
        {
            // An existing folder counts as the earlier install even when Settings.IsSdk does not
            // accept it.
            if (Settings.IsSdk(cfg.SdkRoot) || (cfg.SdkRoot != "" && Directory.Exists(cfg.SdkRoot)))
                return cfg.SdkRoot;

            // If no drive qualifies, C:\ is used.
            DriveInfo best = null;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // Only fixed, ready drives compete, and a drive that throws while being
                    // queried is skipped.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    if (best == null || d.AvailableFreeSpace > best.AvailableFreeSpace) best = d;
                }
                catch { }
            }
            // Drive names end with a backslash, so the result is like D:\SyreDor\sdk.
            return (best != null ? best.Name : @"C:\") + @"SyreDor\sdk";
        }

        private readonly TextBox folder = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        private readonly TextBlock list = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), LineHeight = 22 };
        private readonly TextBox license = new TextBox
        {
            IsReadOnly = true, Height = 130, TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
            FlowDirection = FlowDirection.LeftToRight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        private readonly CheckBox accept = new CheckBox { Margin = new Thickness(0, 8, 0, 0) };
        private readonly ProgressBar bar = new ProgressBar { Height = 14, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 12, 0, 4), FlowDirection = FlowDirection.LeftToRight, Foreground = (Brush)Application.Current.Resources["Accent"] };
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, MinHeight = 20 };
        private readonly Button go = new Button { MinWidth = 130, Style = (Style)Application.Current.Resources["Primary"], IsEnabled = false };
        private readonly Button close = new Button { MinWidth = 90 };

        public SetupWindow(Settings cfg) : base(L.T("su_title"), 600)
        {
            this.cfg = cfg;
            Root.Children.Add(new TextBlock { Text = L.T("su_intro"), TextWrapping = TextWrapping.Wrap });

            Label(L.T("su_folder"));
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            folder.Text = DefaultFolder(cfg);
            // Installed state depends on the folder, so the list is recomputed when the field
            // loses focus or a folder is picked.
            folder.LostFocus += delegate { ShowList(); };
            Button browse = new Button { Content = L.T("browse"), Margin = new Thickness(6, 0, 0, 0) };
            browse.Click += delegate
            {
                using (Forms.FolderBrowserDialog fb = new Forms.FolderBrowserDialog())
                {
                    if (fb.ShowDialog() == Forms.DialogResult.OK) { folder.Text = fb.SelectedPath; ShowList(); }
                }
            };
            Grid.SetColumn(browse, 1);
            row.Children.Add(folder);
            row.Children.Add(browse);
            Root.Children.Add(row);

            list.Text = L.T("su_loading");
            Root.Children.Add(list);

            Label(L.T("su_license"));
            Root.Children.Add(license);
            accept.Content = L.T("su_accept");
            accept.Checked += delegate { UpdateGo(); };
            accept.Unchecked += delegate { UpdateGo(); };
            Root.Children.Add(accept);

            Root.Children.Add(bar);
            Root.Children.Add(status);

            StackPanel btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            go.Content = L.T("su_go");
            go.Click += Go_Click;
            close.Content = L.T("su_close");
            close.Click += delegate { Close(); };
            btns.Children.Add(go);
            btns.Children.Add(close);
            Root.Children.Add(btns);

            Loaded += async delegate
            {
                // The fetch cannot be cancelled. On failure the list shows a network message and
                // status shows the raw error, while cat stays null and the install button stays
                // disabled.
                try { cat = await SdkInstaller.Fetch(CancellationToken.None); ShowList(); }
                catch (Exception ex) { list.Text = L.T("su_netFail"); status.Text = ex.Message; }
            };

            // While an install runs, closing only requests cancellation and is refused; the window
            // can close after Go_Click's finally clears working.
            Closing += delegate(object s, CancelEventArgs e)
            {
                if (!working) return;
                if (cts != null) cts.Cancel();
                e.Cancel = true;
            };
        }

        /// <summary>
        /// Trailing backslashes are trimmed, so a drive root such as D:\ becomes D: and fails
        /// Go_Click's length check.
        /// </summary>
        private string ChosenRoot { get { return folder.Text.Trim().TrimEnd('\\'); } }

        private List<SdkPackage> Missing()
        {
            if (cat == null) return new List<SdkPackage>();
            // Re-checked against disk on every call, so packages installed during a run stop
            // counting as missing.
            return cat.Packages.Where(p => !SdkInstaller.Installed(ChosenRoot, p)).ToList();
        }

        /// <summary>真上去要用的空间：解压之后临时文件还在，镜像展开膨胀近 6.5 倍。</summary>
        private long SpaceNeeded(List<SdkPackage> need)
        {
            // A fixed extra amount is added when cfg.AvdHome holds no device, the same condition
            // under which Go_Click creates one. Each package counts its download size plus 6.5
            // times that for the image, or 2.5 times for any other package. For example, a 1 GB
            // image counts as 7.5 GB and a 100 MB package as 350 MB.
            long a = Emulator.ListAvds(cfg.AvdHome).Count == 0 ? 7759462400L : 0;
            return a + need.Sum(p => p.Size + (long)(p.Size * (p.Key == "image" ? 6.5 : 2.5)));
        }

        private void ShowList()
        {
            if (cat == null) return;
            List<SdkPackage> need = Missing();

            List<string> all = new List<string>();
            foreach (SdkPackage p in cat.Packages)
                all.Add("• " + L.T("su_k_" + p.Key) + "  " + p.Version + "  —  "
                    + (need.Contains(p) ? L.T("su_need") + " (" + Fmt.Size(p.Size) + ")" : L.T("su_have")));
            // The total line shows the download size, then the disk space needed.
            all.Add(need.Count == 0
                ? L.T("su_nothing")
                : L.F("su_total", Fmt.Size(need.Sum(p => p.Size)), Fmt.Size(SpaceNeeded(need))));
            list.Text = string.Join(Environment.NewLine, all);

            // 没要装的组件就不显示它们的版权协议
            List<string> lic = need.Select(p => p.License).Where(x => x != "").Distinct().ToList();
            // License ids are deduplicated, ids not in the catalog's license map are dropped, and
            // the remaining texts are joined with a dashed separator.
            license.Text = string.Join(Environment.NewLine + Environment.NewLine + "----------" + Environment.NewLine + Environment.NewLine,
                lic.Where(cat.Licenses.ContainsKey).Select(i => cat.Licenses[i]));
            UpdateGo();
        }

        private void UpdateGo()
        {
            // IsChecked is nullable, so only an explicit true enables the button.
            go.IsEnabled = !working && cat != null && Missing().Count > 0 && accept.IsChecked == true;
        }

        private async void Go_Click(object sender, RoutedEventArgs e)
        {
            string root = ChosenRoot;
            // Rejects relative paths and anything shorter than three characters.
            if (root.Length < 3 || !Path.IsPathRooted(root)) { Warn(L.T("badName")); return; }
            List<SdkPackage> need = Missing();
            if (need.Count == 0) return;

            try { Directory.CreateDirectory(root); } catch (Exception ex) { Warn(ex.Message); return; }

            // 读不到剩余空间就别拦着装
            long free = Host.DriveFreeMB(root) * 1024 * 1024, needed = SpaceNeeded(need);
            // The megabyte figure is scaled to bytes; a negative result stays negative and skips
            // the check.
            if (free >= 0 && free < needed)
            {
                Warn(L.F("su_space", Fmt.Size(free), Fmt.Size(needed)));
                return;
            }

            // From here the inputs stay locked and Close acts as Cancel until finally restores
            // them.
            working = true; cts = new CancellationTokenSource();
            go.IsEnabled = false; folder.IsEnabled = false; accept.IsEnabled = false;
            close.Content = L.T("cancel");
            // Tick count of the last accepted progress update, shared by the callbacks of every
            // package.
            long last = 0;

            try
            {
                foreach (SdkPackage p in need)
                {
                    string name = L.T("su_k_" + p.Key);
                    // Packages install one at a time in catalog order, and the first exception
                    // stops the rest.
                    await SdkInstaller.Install(root, p, delegate(string phase, long done, long total)
                    {
                        int now = Environment.TickCount;
                        // Limits updates to one per 200 ms, but verify updates and the chunk where
                        // done reaches total always go through.
                        if (phase != "verify" && done < total && now - last < 200) return;
                        last = now;
                        // UI changes are posted through the dispatcher rather than made inside the
                        // callback.
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // Verify has no measurable progress, so the bar turns indeterminate; a
                            // zero total leaves the bar value unchanged.
                            bar.IsIndeterminate = phase == "verify";
                            if (total > 0) bar.Value = done * 100.0 / total;
                            status.Text = phase == "download"
                                ? L.F("su_download", name, Fmt.Size(done), Fmt.Size(total))
                                : phase == "verify" ? L.F("su_verify", name) : L.F("su_extract", name);
                        }));
                    }, cts.Token);
                    Changed = true;
                }

                bar.IsIndeterminate = false; bar.Value = 100;
                // Settings are saved only after every package has installed.
                cfg.SdkRoot = root;
                // The device folder moves under the new SDK root only when the current one has no
                // devices, so existing devices stay where they are.
                if (Emulator.ListAvds(cfg.AvdHome).Count == 0) cfg.AvdHome = Path.Combine(root, "avd");
                Directory.CreateDirectory(cfg.AvdHome);
                cfg.Save();

                // Checked again because AvdHome may just have changed.
                if (Emulator.ListAvds(cfg.AvdHome).Count == 0)
                {
                    SysImage img = Emulator.ListImages(root).FirstOrDefault();
                    if (img != null)
                    {
                        // The starter device uses the first image found, the lite profile, 480x800
                        // at 240 dpi and a 6 GB data partition. A failure here is ignored, and
                        // setup still reports done.
                        try { Emulator.Create(cfg.AvdHome, "QF_Lite", img, Profile.Get("lite").RamMB, Profile.Get("lite").Cores, 480, 800, 240, 6); }
                        catch { }
                    }
                }
                status.Text = L.T("su_done");
            }
            catch (Exception ex)
            {
                bar.IsIndeterminate = false;
                // Unwraps an AggregateException to its inner error.
                Exception real = ex is AggregateException && ex.InnerException != null ? ex.InnerException : ex;
                // A checksum failure is recognised by exception type plus message. After
                // cancellation, the resume text appears without an error message.
                if (real is InvalidDataException && real.Message == "checksum") status.Text = L.T("su_badsum");
                else status.Text = L.T("su_resume") + (cts.IsCancellationRequested ? "" : "  (" + real.Message + ")");
            }
            finally
            {
                // Always unlocks the dialog and refreshes the list, so packages installed before a
                // failure show as present and a retry installs only the rest.
                working = false; cts.Dispose(); cts = null;
                folder.IsEnabled = true; accept.IsEnabled = true;
                close.Content = L.T("su_close");
                ShowList();
            }
        }
    }
}
