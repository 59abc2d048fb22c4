/*
 * Shared base for commands that read or change the log4net configuration file beside the entry
 * assembly. The file is named after that assembly with a .log4net extension. It loads and saves
 * the file as an XDocument and checks level names against the Level values that EnumUtils returns.
 * It also defines the data-contract DTOs sent to the service, which report per-device levels and
 * the root level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net.Core;
using JallaBex.Device.API;
using JallaBex.Support;

namespace JallaBex.Device.Manager {

    public abstract class LoggingConfigurationCommand : ServiceCommand<IDeviceManagerService> {

        private readonly String configFilename;

        protected LoggingConfigurationCommand(IDeviceManagerService service, long id, long optlock) : base(service, id, optlock) {
            Assembly assembly = Assembly.GetEntryAssembly();
            // The path is fixed at construction; an entry assembly named Foo, for example, gives
            // Foo.log4net in the assembly's directory.
            configFilename = PathUtils.Combine(Path.GetDirectoryName(assembly.Location), $"{assembly.GetName().Name}.log4net");
        }

        protected XDocument LoadConfiguration() {
            return XDocument.Load(configFilename);
        }

        protected void SaveConfiguration(XDocument document) {
            XmlWriterSettings settings = new XmlWriterSettings {
                Indent = true,
                Encoding = Encoding.UTF8
            };
            // Overwrites the file with indented UTF-8; disposing the writer at the end of the
            // using block flushes the content.
            using (XmlWriter writer = XmlWriter.Create(configFilename, settings)) {
                document.Save(writer);
            }
        }

        protected static String GetLevel(XElement element) {
            String value = element.Attribute("value").Value;
            // Only an exact == match with a Level name passes, so case matters; a missing value
            // attribute throws before this check is reached.
            if (!EnumUtils.GetValues<Level>().Any(level => level.Name == value)) throw new InvalidOperationException($"Invalid level '{value}'!");
            return value;
        }

        protected static XElement SetLevel(XElement element, String value) {
            // The check runs before writing, so an invalid value throws and leaves the element
            // unchanged.
            if (!EnumUtils.GetValues<Level>().Any(level => level.Name == value)) throw new InvalidOperationException($"Invalid level '{value}'!");
            element.SetAttributeValue("value", value);
            return element;
        }

        [DataContract]
        protected class DeviceLoggingConfigurationDto {

            [DataMember(Name = "deviceId")]
            public long DeviceId { get; set; }
            [DataMember(Name = "level")]
            public String Level { get; set; }

        }

        [DataContract]
        protected class DeviceManagerLoggingConfigurationDto : DeviceManagerCommandEventDto {

            [DataMember(Name = "devices")]
            public List<DeviceLoggingConfigurationDto> Devices { get; set; }
            [DataMember(Name = "rootLevel")]
            public String RootLevel { get; set; }

            public override String Url => "/rest-api/devicemanager/{deviceManagerId}/logs/configuration";

        }

    }

}
