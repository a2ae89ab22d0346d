using System.Windows;

namespace Cyritia.Tools.CloudClientInstaller
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
