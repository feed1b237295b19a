using System.Windows;

namespace PDV_Galdelia
{
    public partial class App : Application
    {
    }
}
