/*
 * Contract by which a setup part control supplies a read-only Text.
 */
namespace JalvaRel.Devices.BdmMain.Views
{
    interface ISetupPartControl
    {
        string Text { get; }
    }
}
