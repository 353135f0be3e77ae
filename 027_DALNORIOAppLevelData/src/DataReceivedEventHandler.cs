/*
 * Delegate type of IDataProvider's DataReceived event, carrying DataReceivedEventArgs.
 */
namespace DALNORIO.AppLevel.Data
{
    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
