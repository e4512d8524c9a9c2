/*
 * Settings editor that binds path rows, a language choice and a GPU mode to a Settings object and
 * writes them back only on save. Save copies every field into cfg, calls Detect and Save on it,
 * then closes with true. Cancel leaves cfg untouched. A separate button sets WantSetup and closes
 * with false, so the caller must check WantSetup and not only the dialog result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SyreDor.Core;

namespace SyreDor
{
    public sealed class SettingsWindow : DialogBase
    {
        /// <summary>Set when the user wants the setup assistant after closing this window.</summary>
        public bool WantSetup;

        /// <summary>
        /// Adds a label, a text box and a browse button in a two-column grid. The browse dialog
        /// starts in the current path if that path exists, and it overwrites the box only when a
        /// folder is confirmed.
        /// </summary>
        private TextBox PathRow(string label, string value)
        {
            Label(label);
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var box = new TextBox { Text = value, FlowDirection = FlowDirection.LeftToRight };
            var pick = new Button { Content = L.T("browse"), Margin = new Thickness(6, 0, 0, 0) };
            pick.Click += (s, e) =>
            {
                using (var d = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (Directory.Exists(box.Text)) d.SelectedPath = box.Text;
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK) box.Text = d.SelectedPath;
                }
            };
            Grid.SetColumn(pick, 1);
            g.Children.Add(box);
            g.Children.Add(pick);
            Root.Children.Add(g);
            return box;
        }

        public SettingsWindow(Settings cfg) : base(L.T("settings"), 560)
        {
            var sdk = PathRow(L.T("set_sdk"), cfg.SdkRoot);
            var avd = PathRow(L.T("set_avd"), cfg.AvdHome);
            var scr = PathRow(L.T("set_scrcpy"), cfg.ScrcpyDir);
            var rec = PathRow(L.T("set_receive"), cfg.ReceiveDir);
            Label(L.T("set_lang"));
            var lang = new ComboBox();
            lang.Items.Add(new ComboBoxItem { Content = "العربية", Tag = "ar" });
            lang.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
            lang.Items.Add(new ComboBoxItem { Content = "Français", Tag = "fr" });
            // Any language other than en or fr selects the first item, ar. In the same way, any
            // GPU value other than auto selects the software item.
            lang.SelectedIndex = cfg.Lang == "en" ? 1 : cfg.Lang == "fr" ? 2 : 0;
            Root.Children.Add(lang);
            Label(L.T("set_gpu"));
            var gpu = new ComboBox();
            gpu.Items.Add(new ComboBoxItem { Content = L.T("gpu_auto"), Tag = "auto" });
            gpu.Items.Add(new ComboBoxItem { Content = L.T("gpu_soft"), Tag = "swiftshader_indirect" });
            gpu.SelectedIndex = cfg.Gpu == "auto" ? 0 : 1;
            Root.Children.Add(gpu);

            var setup = new Button { Content = L.T("su_btn"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
            setup.Click += (s, e) => { WantSetup = true; DialogResult = false; };
            Root.Children.Add(setup);

            Buttons(L.T("save"), delegate
            {
                // Values are read from the Tag of each selected item, so each combo must keep a
                // selection. Both combos are given one at construction.
                cfg.Gpu = (string)((ComboBoxItem)gpu.SelectedItem).Tag;
                cfg.SdkRoot = sdk.Text.Trim();
                cfg.AvdHome = avd.Text.Trim();
                cfg.ScrcpyDir = scr.Text.Trim();
                cfg.ReceiveDir = rec.Text.Trim();
                cfg.Lang = (string)((ComboBoxItem)lang.SelectedItem).Tag;
                // Detect runs after the edited values are stored and before Save persists them.
                cfg.Detect();
                cfg.Save();
                DialogResult = true;
            });
        }
    }
}
