/*
 * Holds one class entry of a cascade stage: its name, whether it decides hand-off to the next
 * stage, and the condition compared then.
 */
namespace Classification
{
    public class CascadeClassInfo
    {
        public string Class { get; set; }
        public bool CascadeCondition { get; set; }
        public bool IsCascadeClass { get; set; }

        public override string ToString()
        {
            if (IsCascadeClass)
                return Class + " (next stage)";
            return Class;
        }
    }


}
