// Stand-in for the MahApps.Metro package, which the NuGet registry reachable here does not serve.
// It holds only the three controls that MainWindow.xaml uses, built on the plain WPF controls.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    // The program's main window.
    public class MetroWindow : Window
    {
    }

    // A plain progress bar.
    public class MetroProgressBar : ProgressBar
    {
    }

    // A busy indicator: an indeterminate progress bar while IsActive is true.
    public class ProgressRing : ProgressBar
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register("IsActive", typeof(bool), typeof(ProgressRing),
                new PropertyMetadata(false, (d, e) => ((ProgressRing)d).IsIndeterminate = (bool)e.NewValue));

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
    }
}
