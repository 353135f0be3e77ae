/*
 * Two shared routed commands, Rename and AddFolder, for command bindings to reference.
 */
using System.Windows.Input;

namespace Privilix.Portable
{
    public static class CustomCommands
    {
        public static RoutedCommand Rename = new RoutedCommand();
        public static RoutedCommand AddFolder = new RoutedCommand();
    }
}
