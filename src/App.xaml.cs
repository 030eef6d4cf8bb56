using System.Windows;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
namespace TurbineLabeler
{
    public partial class App : Application
    {
    }
}
