/*
 * Carries a raw byte payload with a width and a height, and writes the whole payload unchanged to
 * a given stream.
 */
using System.IO;

namespace JalvaRel.Reporting
{
    public class DrawableElement
    {
        public byte[] Source { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public void Save(Stream stream)
        {
            stream.Write(Source, 0, Source.Length);
        }
    }
}
