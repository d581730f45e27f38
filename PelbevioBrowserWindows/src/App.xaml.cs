using System.Windows;

namespace Pelbevio.Browser.Windows;

public partial class App : Application
{
}
