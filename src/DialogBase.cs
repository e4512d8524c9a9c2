/*
 * Base window for the modal dialogs. The constructor fixes the width, sizes the height to the
 * content, turns off resizing, centers the window on its owner, takes the background from
 * application resources and makes Root the window content. Subclasses fill Root through Label and
 * Buttons, which append to it in call order, and they report problems with Warn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyreDor.Core;

namespace SyreDor
{
    /// <summary>Shared chrome for the modal dialogs.</summary>
    public class DialogBase : Window
    {
        protected readonly StackPanel Root = new StackPanel { Margin = new Thickness(16) };

        protected DialogBase(string title, double width)
        {
            Title = title;
            Width = width;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13.5;
            Background = (Brush)Application.Current.Resources["Bg"];
            FlowDirection = L.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Content = Root;
            // European substitution keeps digits as Western numerals even when the window is
            // RightToLeft.
            NumberSubstitution.SetSubstitution(this, System.Windows.Media.NumberSubstitutionMethod.European);
        }

        protected TextBlock Label(string text)
        {
            var l = new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 3), Foreground = (Brush)Application.Current.Resources["Muted"], FontSize = 12 };
            Root.Children.Add(l);
            return l;
        }

        /// <summary>
        /// Appends a bar with a primary button that runs onOk and a cancel button. onOk decides
        /// whether to close by setting DialogResult, so a handler that returns early leaves the
        /// dialog open.
        /// </summary>
        protected StackPanel Buttons(string okText, Action onOk)
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
            var ok = new Button { Content = okText, Style = (Style)Application.Current.Resources["Primary"], IsDefault = true, MinWidth = 90 };
            ok.Click += (s, e) => onOk();
            bar.Children.Add(ok);
            bar.Children.Add(new Button { Content = L.T("cancel"), IsCancel = true, MinWidth = 90 });
            Root.Children.Add(bar);
            return bar;
        }

        /// <summary>
        /// Shows a warning box owned by this dialog and, in RightToLeft mode, adds right-to-left
        /// reading and right alignment.
        /// </summary>
        protected void Warn(string text) =>
            MessageBox.Show(this, text, "SyreDor", MessageBoxButton.OK, MessageBoxImage.Warning,
                MessageBoxResult.OK, L.Rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None);
    }
}
