using System.Windows;

namespace SolviRel;

public partial class App : Application
{
}
