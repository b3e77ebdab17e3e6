/*
 * Builds the about window and binds it to the main window's view model.
 */
using System.Windows;

namespace FFMetrics
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            DataContext = ((MainWindow)Application.Current.MainWindow).VM;
        }
    }
}
