using System.Windows;

namespace NotarisSetup
{
    public partial class App : Application
    {
    }
}
