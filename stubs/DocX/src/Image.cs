// Stand-in for Novacode.Image (DocX 1.0): a picture file added to the document package, with its size in pixels.
namespace Novacode
{
    public class Image
    {
        internal Image(DocX document, string id, int width, int height)
        {
            Document = document;
            Id = id;
            Width = width;
            Height = height;
        }

        internal DocX Document { get; }

        /// <summary>The relationship id of the image part.</summary>
        internal string Id { get; }

        internal int Width { get; }

        internal int Height { get; }

        public Picture CreatePicture()
        {
            return new Picture(this) { Width = Width, Height = Height };
        }
    }
}
