using System.Windows;

namespace Artisync;

public partial class App : Application
{
}
