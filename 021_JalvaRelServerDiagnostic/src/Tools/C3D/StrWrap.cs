namespace JalvaRel.Server.Diagnostic.Tools.C3D
{
    /// <summary>
    /// A value shared by reference between threads (e.g. an abort flag a long job reads).
    /// </summary>
    public class StrWrap<T>
    {
        public StrWrap(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
