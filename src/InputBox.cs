/*
 * Modal one-line text prompt. Show returns the typed text when OK is pressed and null when the
 * dialog is cancelled or closed.
 */
using System.Windows;
using System.Windows.Controls;
using SyreDor.Core;

namespace SyreDor
{
    public sealed class InputBox : DialogBase
    {
        public static string Show(Window owner, string prompt)
        {
            var d = new InputBox(prompt) { Owner = owner };
            return d.ShowDialog() == true ? d.result : null;
        }

        private string result;
        private readonly TextBox box = new TextBox();

        private InputBox(string prompt) : base("SyreDor", 380)
        {
            Label(prompt);
            Root.Children.Add(box);
            Buttons(L.T("ok"), () => { result = box.Text; DialogResult = true; });
            // Focus waits for Loaded so that typing goes straight into the box.
            Loaded += (s, e) => box.Focus();
        }
    }
}
