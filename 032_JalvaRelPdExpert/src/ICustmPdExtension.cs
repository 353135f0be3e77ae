namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A plug-in run from the PD browser's extensions menu on the data shown there.
    /// </summary>
    public interface ICustmPdExtension
    {
        string Title { get; }

        void Run(PdExtensionContext context);
    }
}
