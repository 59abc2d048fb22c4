/*
 * Describes one package of the bundle. ParsePackages requires Id, Type, Permanent and Vital, and
 * the string fields may be null.
 */
using System;

namespace JallaBex.Device.Manager.Setup.UI.Model
{
    public class Package
    {
        #region Properties

        public String Id { get; set; }
        public String DisplayName { get; set; }
        public String Description { get; set; }
        public PackageType Type { get; set; }
        public Boolean Permanent { get; set; }
        public Boolean Vital { get; set; }
        public String ProductCode { get; set; }
        public String UpgradeCode { get; set; }
        public String Version { get; set; }

        #endregion
    }
}
