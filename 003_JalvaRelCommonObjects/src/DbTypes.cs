using JalvaRel.CommonInterfaces;

namespace JalvaRel.CommonObjects
{
    public enum SetpointOwner { All, Device, Signal, Group, }

    /// <summary>
    /// Plain int constants, not an enum, so any integer compiles where these are expected.
    /// </summary>
    public static class SetpointType
    {
        public const int MORE = 1;
        public const int LESS = 2;
    }
}
