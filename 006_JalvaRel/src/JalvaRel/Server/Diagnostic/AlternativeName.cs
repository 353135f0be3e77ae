/*
 * Plain data holder pairing a name with a free-text description.
 */
namespace JalvaRel.Server.Diagnostic
{
    public class AlternativeName
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
