/*
 * Turns a System.Drawing icon into a WPF BitmapSource from its native handle, taking the whole
 * icon because the rectangle is empty.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ZALDETOR.Utilities
{
    public static class WindowsIcon
    {
        public static BitmapSource GetSystemIcon(System.Drawing.Icon systemIcon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
