/*
 * Window code-behind whose install button hands off to the view model held in DataContext.
 */
using System.Windows;

namespace Cyritia.Tools.CloudClientInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must already hold a MainWIndowViewModel, or this cast throws
            // InvalidCastException.
            await ((MainWIndowViewModel)DataContext).Install();
        }
    }
}
