using System.Security.Policy;
using System.Windows;

namespace ArcadeOS;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
