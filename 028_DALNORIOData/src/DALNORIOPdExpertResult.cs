/*
 * Data holder for one expert result: probability, native defect code, name, description and an
 * untyped source object.
 */
using JalvaRel.Data.CommonDataModel;

namespace DALNORIO.Data
{
    public class DALNORIOPdExpertResult
    {
        public double Probability { get; set; }
        public int NativeDefectCode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public object Source { get; set; }
    }
}
