// Stand-in for Novacode.Font (DocX 1.0): a font named by its family.
namespace Novacode
{
    public class Font
    {
        public Font(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }
}
