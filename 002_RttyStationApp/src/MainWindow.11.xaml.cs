using System.Windows;

namespace RttyStation.App;

public partial class MainWindow : Window
{
}
