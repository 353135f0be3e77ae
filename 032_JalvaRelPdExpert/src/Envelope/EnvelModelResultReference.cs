using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// An envelope model result judged for an equipment type.
    /// </summary>
    public class EnvelModelResultReference
    {
        public EnvelModelResultReference(EnvelModelResult result, GeneralEquipmentType equipmentType)
        {
            Result = result;
            EquipmentType = equipmentType;
        }

        public EnvelModelResult Result { get; }
        public GeneralEquipmentType EquipmentType { get; }
    }
}
