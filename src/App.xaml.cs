using System.Windows;

namespace AutosavePaint
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {        
    }
}
