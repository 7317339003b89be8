using System.Windows;

namespace EvleNex
{
    public partial class App : Application { }
}
