/*
 * Dialog that collects a name, a system image, a screen preset and a data partition size for a new
 * emulator, then creates it once the create button's checks pass. The checks run in order: an
 * image is picked, the name is valid, no existing device has the same name ignoring case, and the
 * drive has room. Any failure shows a warning and keeps the dialog open. RAM and core counts come
 * from the "lite" profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyreDor.Core;

namespace SyreDor
{
    public sealed class NewDeviceWindow : DialogBase
    {
        /// <summary>
        /// Each preset is width, height and density. The screen combo lists them in this order, so
        /// its SelectedIndex indexes this array directly.
        /// </summary>
        private static readonly int[][] Screens =
        {
            new[] { 480, 800, 240 }, new[] { 720, 1280, 320 }, new[] { 1080, 1920, 420 },
        };

        public NewDeviceWindow(Settings cfg) : base(L.T("nd_title"), 440)
        {
            var images = Emulator.ListImages(cfg.SdkRoot);
            Label(L.T("nd_name"));
            var name = new TextBox { Text = "QF_Lite", FlowDirection = FlowDirection.LeftToRight };
            Root.Children.Add(name);
            Label(L.T("nd_image"));
            var img = new ComboBox { ItemsSource = images, FlowDirection = FlowDirection.LeftToRight };
            // With no images the combo stays unselected, and the create handler rejects that.
            if (images.Count > 0) img.SelectedIndex = 0;
            Root.Children.Add(img);
            Label(L.T("nd_screen"));
            var scr = new ComboBox { FlowDirection = FlowDirection.LeftToRight };
            foreach (var s in Screens) scr.Items.Add(s[0] + " x " + s[1] + "  (" + s[2] + " dpi)");
            scr.SelectedIndex = 0;
            Root.Children.Add(scr);
            Label(L.T("nd_data"));
            var data = new ComboBox { FlowDirection = FlowDirection.LeftToRight };
            foreach (int g in new[] { 6, 8, 16, 32 }) data.Items.Add(g);
            data.SelectedIndex = 0;
            Root.Children.Add(data);
            if (images.Count == 0)
                Root.Children.Add(new TextBlock
                {
                    Text = L.T("nd_noImages"), Foreground = System.Windows.Media.Brushes.Firebrick,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0)
                });
            Buttons(L.T("create"), delegate
            {
                var nm = name.Text.Trim();
                var picked = img.SelectedItem as SysImage;
                if (picked == null) { Warn(L.T("nd_noImages")); return; }
                if (!Emulator.ValidName(nm)) { Warn(L.T("badName")); return; }
                bool taken = Emulator.ListAvds(cfg.AvdHome)
                    .Any(a => string.Equals(a.Name, nm, StringComparison.OrdinalIgnoreCase));
                if (taken) { Warn(L.T("nd_exists")); return; }
                // The data combo holds boxed ints, so this unboxing cast matches them.
                int g = (int)data.SelectedItem;
                // disk guard: about 1.2 GB free per GB of data partition
                long free = Host.DriveFreeMB(Directory.Exists(cfg.AvdHome) ? cfg.AvdHome
                    : Path.GetPathRoot(cfg.AvdHome));
                // The space needed is 1229 MB per GB of data, so 8 GB needs 9832 MB. A negative
                // free value skips the check.
                if (free >= 0 && free < g * 1229L)
                {
                    Warn(L.F("nd_space", free, g * 1229L));
                    return;
                }
                int[] res = Screens[scr.SelectedIndex];
                try
                {
                    Emulator.Create(cfg.AvdHome, nm, picked, Profile.Get("lite").RamMB, Profile.Get("lite").Cores, res[0], res[1], res[2], g);
                    DialogResult = true;
                }
                catch (Exception e) { Warn(e.Message); }
            });
        }
    }
}
