/*
 * Declares showing a dialog for a WPF Window, returning nullable results.
 */
using System.Windows;

namespace ZALDETOR
{
    public interface IDialog
    {
        bool? ShowDialog(Window window);
        bool? Show(Window window);
    }
}
