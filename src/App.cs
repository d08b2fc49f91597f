using System.Windows;

namespace Uplauncher
{
    public partial class App
    {
    }
}
