/*
 * Declares the two stages of alarm-factor evaluation: processors that write per-channel states
 * into an AlarmFactorContext, and final processors that merge lists of such contexts into new
 * ones.
 */
using System;
using System.Collections.Generic;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    public interface IAlarmFactorProcessor
    {
        int Oder { get; }

        string Key { get; }

        bool CanBeUsedForSubsystem(long subsystemId);

        void Process(IEnumerable<MOutput> output, AlarmFactorContext context);
    }

    public interface IFinalAlarmFactor
    {
        string Key { get; }

        string[] AvailableInput { get; }

        List<AlarmFactorContext> Process(List<AlarmFactorContext> input, uint objectId, DateTime time, Func<string,int> orderSelector);
    }
}
