/*
 * An Addon under an older manifest name, adding no members of its own.
 */
using System;
using System.Runtime.Serialization;

namespace JallaBex.Updater.Model
{
    [Serializable]
    [Obsolete("Use Addon instead")]
    [DataContract(Namespace = "http://schemas.devicemanager.com/updater")]
    public class Feature : Addon
    {
    }
}
