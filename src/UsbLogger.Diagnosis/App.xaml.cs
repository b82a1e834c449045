using System.Windows;

namespace UsbLogger.Diagnosis
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
