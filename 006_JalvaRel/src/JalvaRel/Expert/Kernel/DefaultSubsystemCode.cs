/*
 * Supplies the starter script for a new subsystem. For each enabled channel it reads the value
 * bound to VALUE, skips the channel when there is none, and sets state 2 when the value is above
 * the ALARM setting and 0 otherwise. It then calls SetState.
 */
namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// The code a new subsystem starts with (Subsystem.ProcessorSettings), run by DynamicSubsystemProcessor.
    /// </summary>
    public static class DefaultSubsystemCode
    {
        public static string GetCodeTemplate()
        {
            return
@"// Body of MOutput Execute(MInput input). 'output' is the result of this subsystem.
// Example: the state of every enabled channel is the value bound under the key ""VALUE"" above the setting ""ALARM"".
foreach (uint channel in input.EnabledChannels)
{
    var value = input.CurrentValue(""VALUE"", channel);
    if (value == null)
        continue;
    output.ChannelStates[channel] = value.Value > input.GetSetting<double>(""ALARM"") ? 2 : 0;
}
output.SetState();
";
        }
    }
}
