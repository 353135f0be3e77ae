using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    /// <summary>
    /// Runs the alarm factor processors of this assembly over the outputs of an Execute, and the final
    /// processors (HVT) over the stored contexts of an object.
    /// </summary>
    public static class AlarmFactorProcessorManager
    {
        private static readonly IAlarmFactorProcessor[] processors = Create<IAlarmFactorProcessor>().OrderBy(p => p.Oder).ToArray();

        private static readonly IFinalAlarmFactor[] finalProcessors = Create<IFinalAlarmFactor>().ToArray();

        private static IEnumerable<T> Create<T>()
        {
            return typeof(AlarmFactorProcessorManager).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (T)Activator.CreateInstance(t));
        }

        /// <summary>
        /// Each processor gets the non-empty outputs of the subsystems it accepts; one with none is skipped.
        /// </summary>
        public static void Process(SubsystemCollectionOutput result, AlarmFactorContext context)
        {
            foreach (var processor in processors)
            {
                var outputs = result.Result.Values.Where(o => !o.IsEmpty && processor.CanBeUsedForSubsystem(o.Input.Subsystem.ExternalId)).ToArray();
                if (outputs.Length > 0)
                {
                    processor.Process(outputs, context);
                }
            }
        }

        /// <summary>
        /// The contexts the final processors build from the given ones; null when there are none given.
        /// </summary>
        public static List<AlarmFactorContext> GetSumState(List<AlarmFactorContext> contexts, uint objectId, DateTime time)
        {
            if (contexts == null)
            {
                return null;
            }
            var result = new List<AlarmFactorContext>();
            foreach (var final in finalProcessors)
            {
                result.AddRange(final.Process(contexts, objectId, time, key => processors.FirstOrDefault(p => p.Key == key)?.Oder ?? int.MaxValue));
            }
            return result;
        }
    }
}
