/*
 * Starts a measurement on its device and returns the device's result; any exception is logged and
 * turned into false.
 */
using JallaBex.Device.API;

namespace JallaBex.Device.Manager
{
  public class StartMeasureCommand : DeviceCommand<IMeasureDevice>
  {
    public StartMeasureCommand(IMeasureDevice device, long id, long optlock) : base(device, id, optlock)
    {
    }

    public override bool Execute()
    {
      try
      {
        return device.StartMeasurement(this);
      }
      catch (System.Exception e)
      {
        logger.Error("Error executing command!", e);
        return false;
      }
    }
  }
}
