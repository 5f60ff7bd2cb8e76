using System.Windows;

namespace RigDoctor;

public partial class App : Application
{
}
