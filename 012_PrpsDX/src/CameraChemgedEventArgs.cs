using System.Windows.Media.Media3D;

namespace PrpsDX
{
    /// <summary>
    /// Signature for handlers that are notified when the camera changes.
    /// </summary>
    public delegate void CameraChemgedEventHandler(object sender, CameraChemgedEventArgs e);

    /// <summary>
    /// Arguments of <see cref="CameraChemgedEventHandler"/>; nothing in the code reads a member of them.
    /// </summary>
    public class CameraChemgedEventArgs : System.EventArgs
    {
    }
}
