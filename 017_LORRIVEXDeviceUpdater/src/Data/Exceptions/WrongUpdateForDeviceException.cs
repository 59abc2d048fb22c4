/*
 * Signals that an update package targets another device type than the device has. The message is
 * fixed text, plus the device's current type when one was given.
 */
using System;
using System.Data.Entity;
using System.ComponentModel.DataAnnotations;
using System.Xml.XPath;
namespace LORRIVEX.DeviceUpdater.Data.Exceptions
{
    public class WrongUpdateForDeviceException: Exception
    {
        private string _deviceType = "";
        public WrongUpdateForDeviceException():base()
        { }

        public WrongUpdateForDeviceException(string deviceType)
            : base()
        {
            _deviceType = deviceType;
        }

        public override string Message
        {
            get
            {
                // For example, with deviceType "HCS08" the text ends in " Current type: HCS08". A
                // null or empty type, or the parameterless constructor, leaves only the first
                // sentence.
                return "The device type the update is targeting does not correspond to the device's type." + (string.IsNullOrEmpty(_deviceType)?"":" Current type: "+_deviceType);
            }
        }
    }
}
