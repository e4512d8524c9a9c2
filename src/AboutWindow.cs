/*
 * Builds a fixed about dialog by stacking an image, several text blocks, three link rows and a
 * closing button into the Root panel that DialogBase supplies. The children are added in display
 * order, so the order of the Add calls is the vertical layout. Link builds each link row and makes
 * its click open the target through the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using SyreDor.Core;

namespace SyreDor
{
    public sealed class AboutWindow : DialogBase
    {
        /// <summary>
        /// The width of 470 goes to DialogBase, which fixes the width and sizes the height to the
        /// content, so adding rows only makes the window taller.
        /// </summary>
        public AboutWindow() : base(L.T("about"), 470)
        {
            Root.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/lion-orange.png")),
                Width = 84, Height = 84, HorizontalAlignment = HorizontalAlignment.Center
            });
            // The title stays LeftToRight even when DialogBase makes the window RightToLeft, so
            // the name and version number keep their order.
            Root.Children.Add(new TextBlock
            {
                Text = "SyreDor 1.1.0", FontSize = 19, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0),
                FlowDirection = FlowDirection.LeftToRight
            });
            Root.Children.Add(new TextBlock
            {
                Text = L.T("tagline"), HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Muted"]
            });
            Root.Children.Add(new TextBlock
            {
                Text = L.T("publisher"), HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AccentDark"],
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
            });
            Root.Children.Add(new TextBlock
            {
                Text = L.T("ab_free"), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 10)
            });
            Link(L.T("ab_site"), "https://publisher.example");
            Link(L.T("ab_apps"), "https://apps.publisher.example");
            Link(L.T("ab_fb"), "https://facebook.com/PublisherPage");
            Root.Children.Add(new TextBlock
            {
                Text = L.T("ab_credits"), TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Muted"],
                Margin = new Thickness(0, 14, 0, 0)
            });
            // With both IsCancel and IsDefault set, Esc and Enter each close the modal dialog
            // without a click handler.
            Root.Children.Add(new Button
            {
                Content = L.T("ok"), IsCancel = true, IsDefault = true, MinWidth = 90,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0)
            });
        }

        private void Link(string text, string url)
        {
            var h = new Hyperlink(new Run(text + " — " + url.Replace("https://", ""))) { NavigateUri = new Uri(url) };
            h.Click += (s, e) =>
            {
                // UseShellExecute opens the address in the default handler, and any launch failure
                // is swallowed, so a click cannot raise an error out of the dialog.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { }
            };
            Root.Children.Add(new TextBlock { Inlines = { h }, Margin = new Thickness(0, 4, 0, 0) });
        }
    }
}
