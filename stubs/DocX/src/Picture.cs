// Stand-in for Novacode.Picture (DocX 1.0): an image shown inline, sized in pixels (96 dpi).
using System.Xml.Linq;
using static Novacode.WordML;

namespace Novacode
{
    public class Picture
    {
        /// <summary>English metric units per pixel at 96 dpi.</summary>
        private const long Emu = 9525;

        private readonly Image _image;

        internal Picture(Image image)
        {
            _image = image;
        }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>The w:drawing of an inline DrawingML picture that shows the image part.</summary>
        internal XElement Drawing()
        {
            var id = _image.Document.NextDrawingId();
            var name = "Picture " + id;
            XElement Extent(XName element) => new XElement(element, new XAttribute("cx", Width * Emu), new XAttribute("cy", Height * Emu));
            return new XElement(W + "drawing",
                new XElement(WP + "inline", new XAttribute("distT", 0), new XAttribute("distB", 0), new XAttribute("distL", 0), new XAttribute("distR", 0),
                    Extent(WP + "extent"),
                    new XElement(WP + "docPr", new XAttribute("id", id), new XAttribute("name", name)),
                    new XElement(WP + "cNvGraphicFramePr", new XElement(A + "graphicFrameLocks", new XAttribute("noChangeAspect", 1))),
                    new XElement(A + "graphic",
                        new XElement(A + "graphicData", new XAttribute("uri", PIC.NamespaceName),
                            new XElement(PIC + "pic",
                                new XElement(PIC + "nvPicPr", new XElement(PIC + "cNvPr", new XAttribute("id", 0), new XAttribute("name", name)), new XElement(PIC + "cNvPicPr")),
                                new XElement(PIC + "blipFill", new XElement(A + "blip", new XAttribute(R + "embed", _image.Id)), new XElement(A + "stretch", new XElement(A + "fillRect"))),
                                new XElement(PIC + "spPr",
                                    new XElement(A + "xfrm", new XElement(A + "off", new XAttribute("x", 0), new XAttribute("y", 0)), Extent(A + "ext")),
                                    new XElement(A + "prstGeom", new XAttribute("prst", "rect"), new XElement(A + "avLst"))))))));
        }
    }
}
