using JalvaRel.Server.Location;

namespace JalvaRel.Server.Location
{
    public class GisNoiseReductionModuleResult
    {
        public GisNoiseReductionModuleResult()
        {
            // The list is created here and has no setter, so callers add to it rather than replace
            // it.
            Discard = new System.Collections.Generic.List<int>();
        }

        /// <summary>
        /// Результат управляющего модуля
        /// </summary>
        public bool AffectState { get; set; }

        /// <summary>
        /// Список точек к удалению.
        /// </summary>
        public System.Collections.Generic.List<int> Discard { get; }
        
        /// <summary>
        /// Запись максимума
        /// </summary>
        public bool KeepMaxResult { get; set; } = true;

        /// <summary>
        /// Null when no channel is set.
        /// </summary>
        public int? MaxAmplitudeChannel { get; set; }

        public double GroupRadius { get; set; }
    }
}
