/*
 * Implements IDialog by showing a WPF window, either modally or without blocking, and then
 * returning that window's DialogResult.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace ZALDETOR
{
    [ExcludeFromCodeCoverage]
    public class DialogControl : IDialog
    {

        public Nullable<bool> ShowDialog(Window window)
        {
            // ShowDialog blocks until the window closes, so the result read next is the one the
            // window set.
            window.ShowDialog();
            return window.DialogResult;
        }

        public Nullable<bool> Show(Window window)
        {
            // Show returns at once, so DialogResult is read before the user has acted on the
            // window.
            window.Show();
            return window.DialogResult;
        }
    }
}
