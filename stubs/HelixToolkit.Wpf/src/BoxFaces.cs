// Stand-in for HelixToolkit.Wpf.BoxFaces: the faces of a box for MeshBuilder.AddBox (Top/Bottom +z/-z, Front/Back +x/-x,
// Right/Left +y/-y).
using System;

namespace HelixToolkit.Wpf
{
    [Flags]
    public enum BoxFaces
    {
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
        Front = 16,
        Back = 32,
        All = Top | Bottom | Left | Right | Front | Back,
    }
}
