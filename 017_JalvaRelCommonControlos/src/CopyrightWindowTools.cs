using System.Reflection;
using System.Windows;

namespace JalvaRel.CommonControlos
{
    /// <summary>
    /// Shows the copyright of the program a window belongs to.
    /// </summary>
    public static class CopyrightWindowTools
    {
        /// <summary>
        /// Product, version and copyright from the owner's assembly (the assembly name where it states
        /// no product).
        /// </summary>
        public static void ShowCopyright(Window owner)
        {
            var assembly = owner.GetType().Assembly;
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
            var copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright;
            MessageBox.Show(owner, $"{product} {assembly.GetName().Version}\n{copyright}", owner.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
