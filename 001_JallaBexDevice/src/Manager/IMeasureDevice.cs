/*
 * Declares a device that can start a measurement from a command.
 */
namespace JallaBex.Device.Manager
{
    using JallaBex.Device.API;


    public interface IMeasureDevice : IDevice
    {
        bool StartMeasurement(Command command);
    }
}
