/*
 * Describes a bundle, filled either from the bundle's XML data or from a registry uninstall entry
 * found by Detect.
 */
using System;

namespace JallaBex.Device.Manager.Setup.UI.Model
{
    public class Bundle
    {
        #region Properties

        public String DisplayName { get; set; }
        public Version DisplayVersion { get; set; }
        public Package[] Packages { get; set; }
        public String LogVariable { get; set; }
        public Boolean PerMachine { get; set; }
        public Guid UpgradeCode { get; set; }

        #endregion
    }
}
