using System.Windows;

namespace FreeJackLauncher
{
    public partial class App : Application
    {
    }
}
