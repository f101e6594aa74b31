/*
 * Extension method that removes the minimize and maximize buttons from a WPF window's title bar by
 * clearing those two bits in the native window style.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace ContractPickerWpf.ExtensionMethods
{
    using System.Windows;
    using System.Windows.Interop;

    //This logic was copied from stakcoverflow and is used to hide the minmize and maxmize buttons: 
    internal static class WindowExtensions
    {
        // from winuser.h:
        private const int GWL_STYLE = -16, WS_MAXIMIZEBOX = 0x10000, WS_MINIMIZEBOX = 0x20000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        /// <summary>
        /// Needs the native window to exist already, because WindowInteropHelper.Handle is
        /// IntPtr.Zero before that.
        /// </summary>
        internal static void HideMinimizeAndMaximizeButtons(this Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            var currentStyle = GetWindowLong(hwnd, GWL_STYLE);

            // The current style is read first so that all other style bits are kept and only the
            // two box flags are cleared.
            SetWindowLong(hwnd, GWL_STYLE, (currentStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX));
        }
    }
}
