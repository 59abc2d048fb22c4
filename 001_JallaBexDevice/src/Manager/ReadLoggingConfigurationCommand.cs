/*
 * Reads the log4net file and reports its levels to the service in one DTO tagged with this
 * command's id. Loggers whose name contains an [id=N] tag become per-device entries, and other
 * loggers only produce a warning. The root level comes from the single root/level element. Any
 * failure while reading is recorded as an error on the DTO, which is sent either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using JallaBex.Device.API;
using JallaBex.Support;

namespace JallaBex.Device.Manager {
    public class ReadLoggingConfigurationCommand : LoggingConfigurationCommand {

        public ReadLoggingConfigurationCommand(IDeviceManagerService service, long id, long optlock) : base(service, id, optlock) {}

        public override bool Execute() {
            try {
                SendConfiguration();
            } catch (Exception e) {
                logger.Error("Error executing command!", e);
            }
            return true;
        }

        private void SendConfiguration() {
            DeviceManagerLoggingConfigurationDto dto = new DeviceManagerLoggingConfigurationDto { CommandId = Id };
            try {
                XDocument configuration = LoadConfiguration();
                List<DeviceLoggingConfigurationDto> devices = new List<DeviceLoggingConfigurationDto>();
                // For a logger named "Door[id=42]", group 1 captures 42, which is parsed into
                // DeviceId.
                Regex pattern = new Regex(@"\[id=(\d+)\]");
                foreach (XElement logger in configuration.Root.XPathSelectElements("./logger")) {
                    String name = logger.Attribute("name").Value;
                    Match match = pattern.Match(name);
                    if (match.Success) {
                        devices.Add(new DeviceLoggingConfigurationDto {
                            DeviceId = long.Parse(match.Groups[1].Value),
                            Level = LoggingConfigurationCommand.GetLevel(logger.Element("level"))
                        });
                    } else {
                        // The this prefix is needed because the loop variable logger shadows the
                        // field.
                        this.logger.WarnFormat("Unknown logger! (name={0})", name);
                    }
                }
                // Single throws when there is no root level element or more than one, so the error
                // DTO is sent with Devices still null.
                dto.RootLevel = LoggingConfigurationCommand.GetLevel(configuration.Root.XPathSelectElements("./root/level").Single());
                dto.Devices = devices;
            } catch (Exception e) {
                logger.Error("Error reading logging configuration!", e);
                dto.AddError("errormessage.unknown.error");
            }
            service.SendCommandEvent(dto);
        }

    }

}
