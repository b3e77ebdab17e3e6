using System.ComponentModel;
using System.Windows;

namespace FFMetrics
{
    /// <summary>
    /// One tab per metric, each the PNG of its plot model. Its visibility follows VM.IsShowPlotsWindow.
    /// </summary>
    public partial class PlotsWindow : Window
    {
        public PlotsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closing a shown window by hand only hides it. A hidden one (MainWindow.OnClosing hides it
        /// first through VM.PlotsWindowClose) closes for real with its owner or the application.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (IsVisible && DataContext is MainViewModel vm)
            {
                e.Cancel = true;
                vm.IsShowPlotsWindow = false;
            }

            base.OnClosing(e);
        }
    }
}
