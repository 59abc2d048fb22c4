/*
 * Writes locker info for a card number by passing this command to the locker info device.
 */
using System;


namespace JallaBex.Device.Manager
{
    public class WriteLockerInfoCommand : LockerInfoCommand
    {
        public WriteLockerInfoCommand(ILockerInfoDevice device, long id, long optlock, string cardNumber)
            : base(device, id, optlock, cardNumber)
        {
        }

        /// <summary>
        /// Returns false only when WriteLockerInfo throws; the exception is logged and not
        /// rethrown.
        /// </summary>
        public override bool Execute()
        {
            try
            {
                device.WriteLockerInfo(this);

                return true;
            }
            catch (Exception e)
            {
                logger.Error("Error executing command!", e);

                return false;
            }
        }
    }
}
