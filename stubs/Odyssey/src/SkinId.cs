// Stand-in for Odyssey.Controls.Classes.SkinId (Odyssey, not served): the skins 021 and 023 choose.
namespace Odyssey.Controls.Classes
{
    public enum SkinId
    {
        OfficeSilver,
        Light,
        Arctic,
    }
}
