using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SyreDor.Core;

namespace SyreDor
{
    /// <summary>One row/card in the device list.</summary>
    public sealed class DeviceItem
    {
        /// <summary>Avd.Name for emulators, serial for phones.</summary>
        public string Key { get; set; }
        public Avd Avd { get; set; } // null for a real phone
        public string Serial { get; set; }
        public bool Online { get; set; }
        public string Title { get; set; }
        public string Sub { get; set; }
        public Brush Dot { get; set; }
    }
}
