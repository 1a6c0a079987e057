using System.Windows;

namespace GarriRio.Setup;

public partial class App : Application
{
}
