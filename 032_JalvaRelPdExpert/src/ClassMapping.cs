namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A classifier output index and the class name it stands for.
    /// </summary>
    public class ClassMapping
    {
        public int Class { get; set; }
        public string Name { get; set; }

        public override string ToString() => Name;
    }
}
