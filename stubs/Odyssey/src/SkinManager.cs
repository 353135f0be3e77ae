// Stand-in for Odyssey.Controls.Classes.SkinManager (Odyssey, not served): keeps the skin chosen for the Odyssey controls.
// The plain stand-in controls have no skins, so nothing else follows from it.
namespace Odyssey.Controls.Classes
{
    public static class SkinManager
    {
        public static SkinId SkinId { get; set; }
    }
}
