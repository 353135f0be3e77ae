namespace JalvaRel.Data.I3
{
    /// <summary>
    /// The display scale of a 3I (stSetup.scaleMode), the device's own numbering; the setup window edits it as the
    /// index of its choice.
    /// </summary>
    public enum ScaleModeType : byte
    {
    }
}
