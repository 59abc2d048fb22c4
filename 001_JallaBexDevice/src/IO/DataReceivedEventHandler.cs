/*
 * Delegate signature for events whose arguments are DataReceivedEventArgs.
 */
namespace JallaBex.Device.IO
{
    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
