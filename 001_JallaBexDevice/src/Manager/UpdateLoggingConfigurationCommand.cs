using log4net;
using log4net.Repository.Hierarchy;
using JallaBex.Device.API;
using JallaBex.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace JallaBex.Device.Manager;

public class UpdateLoggingConfigurationCommand : LoggingConfigurationCommand {

    private readonly DeviceManagerLoggingConfigurationDto configuration;

    public UpdateLoggingConfigurationCommand(IDeviceManagerService service, DeviceManagerCommandDto command) : base(service, command.Id, command.Optlock) {
        configuration = CreateConfiguration(command);
    }

    /// <summary>
    /// Execute always returns true, and failures reach the caller only through the errors in the
    /// sent result.
    /// </summary>
    public override bool Execute() {
        try {
            UpdateConfiguration();
        }
        catch (Exception exception) {
            logger.Error("Error executing command!", exception);
        }
        return true;
    }

    private void UpdateConfiguration() {
        var result = new DeviceManagerLoggingConfigurationDto { CommandId = Id };

        try {
            var document = LoadConfiguration();
            var hierarchy = (Hierarchy)LogManager.GetRepository();

            // Single throws unless the file has exactly one root level element. In that case the
            // whole update fails and nothing is saved.
            SetLevel(document.Root.XPathSelectElements("./root/level").Single(), configuration.RootLevel);
            foreach (var element in document.Root.XPathSelectElements("./logger").ToList()) {
                RemoveLogger(hierarchy, element);
            }

            if (configuration.Devices != null) {
                // Devices are keyed by id, so a duplicate id here makes ToDictionary throw. The
                // outer catch then reports a general error and nothing is saved.
                var devices = service.GetDevices(false).ToDictionary(device => device.Id);
                foreach (var device in configuration.Devices) {
                    try {
                        // An id that no longer exists throws KeyNotFoundException. The catch below
                        // logs it and records an error for that device, and the remaining devices
                        // are still processed.
                        var config = devices[device.DeviceId];
                        AddLoggerWithRelated(document, config, device.Level);
                    }
                    catch (Exception exception) {
                        logger.Warn($"Error updating logging configuration for device! (id={device.DeviceId})", exception);
                        result.AddError("errormessage.unknown.error", device.DeviceId);
                    }
                }
            }

            // The document is saved even when some devices failed, so the entries that succeeded
            // still take effect.
            SaveConfiguration(document);
        }
        catch (Exception exception) {
            logger.Error("Error updating logging configuration!", exception);
            result.AddError("errormessage.unknown.error");
        }

        // The result event is sent on both paths. It carries a per-device error for each device
        // that failed and a general error if loading or saving failed.
        service.SendCommandEvent(result);
    }

    private static void AddLogger<T>(XDocument document, long id, string level) where T: IDevice {
        // The logger name is the type's full name minus its namespace and the following dot, plus
        // the device id. For a type Franke.Spectra in namespace JallaBex.Device with id 7, the
        // name is "Franke.Spectra[id=7]". That name must match the one the device class logs
        // under, or the level has no effect.
        var name = $"{typeof(T).FullName.Substring(typeof(T).Namespace.Length + 1)}[id={id}]";

        var element = new XElement("logger", new XAttribute("name", name));
        element.Add(SetLevel(new XElement("level"), level));

        document.Root.Add(element);
    }

    private static DeviceManagerLoggingConfigurationDto CreateConfiguration(DeviceManagerCommandDto command) {
        var value = command.GetValue<string>("rootLevel");

        var devices = command.GetValue<List<DeviceLoggingConfigurationDto>>("devices");
        return new DeviceManagerLoggingConfigurationDto {
            Devices = devices != null ? devices.Where(config => config.Level != value).ToList() : null,
            RootLevel = value
        };
    }

    private static void RemoveLogger(Hierarchy hierarchy, XElement element) {
        var name = element.Attribute("name").Value;

        // Hierarchy.Exists returns the live logger only if it was already created. Clearing its
        // level makes it inherit from its parent again, so a device whose entry is dropped stops
        // logging at its old level without a restart.
        if (hierarchy.Exists(name) is Logger logger) {
            logger.Level = null;
        }
        // Every existing logger element is dropped, so the saved file holds only the per-device
        // entries added in this run. A device left out of the list falls back to the root level.
        element.Remove();
    }

    private static void AddLogger(XDocument document, DeviceDto config, string level) {

        switch (config.Model) {
#if HOPT_SCHULER
            case DeviceModel.DDM882: AddLogger<Hopt.Schuler.DDM882>(document, config.Id, level); break;
#endif
            case DeviceModel.EREL: AddLogger<EREL>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXRelaxx: AddLogger<LORRIVEX.Relaxx>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXMaxxVend: AddLogger<LORRIVEX.GV6>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXAccess6100: AddLogger<LORRIVEX.DirectConnect.Access>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXVending6100Trugge: AddLogger<LORRIVEX.DirectConnect.Vending6100Trugge>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXVending6150: AddLogger<LORRIVEX.DirectConnect.Vending6100>(document, config.Id, level); break;
            case DeviceModel.G7Time: AddG7Time(document, config, level); break;
            case DeviceModel.LORRIVEXTime6100: AddLogger<LORRIVEX.DirectConnect.Time6100>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXTime6800: AddLogger<LORRIVEX.DirectConnect.Time6800>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXTime6802: AddLogger<LORRIVEX.DirectConnect.Time6802>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXTimeAxx: AddLogger<LORRIVEX.DirectConnect.TimeAxx>(document, config.Id, level); break;
            case DeviceModel.GigatekDT105: AddLogger<Gigatek.DT105>(document, config.Id, level); break;
            case DeviceModel.IDTronicInfo6000:
            case DeviceModel.IDTronicInfo6000_V2: AddLogger<IDTronic.Info6000>(document, config.Id, level); break;
            case DeviceModel.IvreaLettore: AddLogger<Ivrea.Lettore>(document, config.Id, level); break;
            case DeviceModel.PSTecControl: AddLogger<PSTec.Control>(document, config.Id, level); break;
            case DeviceModel.TMaxManager: AddLogger<TMax.Manager>(document, config.Id, level); break;
            case DeviceModel.TruggeIQ: AddLogger<Trugge.IQ>(document, config.Id, level); break;
            case DeviceModel.OnfitAccessUnit: AddLogger<Onfit.AccessUnit>(document, config.Id, level); break;
            case DeviceModel.SmartXChange: AddLogger<SimonsVoss.SmartXChange>(document, config.Id, level); break;

            // Any model not listed here is treated as a reader. A model that is neither a device
            // nor a reader ends in the "Unsupported device model" exception.
            default: AddReaderLogger(document, config, level); break;
        }
    }

    /// <summary>
    /// Models with a linked reader get a logger for the reader as well as for the device itself,
    /// both at the same level. A missing reader is skipped. Any other model goes on to AddLogger.
    /// </summary>
    private static void AddLoggerWithRelated(XDocument document, DeviceDto config, string level) {

        switch (config.Model) {
            case DeviceModel.FrankeSpectra: {
                if (config.RelatedReaderDevice != null) {
                    // The reader is added before the device. If the reader's model is unsupported,
                    // the exception skips the device's own entry too.
                    AddReaderLogger(document, config.RelatedReaderDevice, level);
                }
                AddLogger<Franke.Spectra>(document, config.Id, level);
                break;
            }

            case DeviceModel.AMI: {
                if (config.RelatedReaderDevice != null) {
                    AddReaderLogger(document, config.RelatedReaderDevice, level);
                }
                AddLogger<AUG.AMI>(document, config.Id, level);
                break;
            }

            case DeviceModel.GraposGrapiVit: {
                if (config.RelatedReaderDevice != null) {
                    AddReaderLogger(document, config.RelatedReaderDevice, level);
                }
                AddLogger<WMF.EProtokoll.Device>(document, config.Id, level);
                break;
            }

            case DeviceModel.WMF_PRESTO:
            case DeviceModel.WMF_1100:
            case DeviceModel.WMF_1200:
            case DeviceModel.WMF_1500: {
                if (config.RelatedReaderDevice != null) {
                    AddReaderLogger(document, config.RelatedReaderDevice, level);
                }
                AddLogger<WMF.EProtokoll.Device>(document, config.Id, level);
                break;
            }

            case DeviceModel.GenericHttpRelay: {
                if (config.RelatedReaderDevice != null) {
                    AddReaderLogger(document, config.RelatedReaderDevice, level);
                }
                AddLogger<HttpRelayDevice>(document, config.Id, level);
                break;
            }

            case DeviceModel.GenericSerialRelay: {
                if (config.RelatedReaderDevice != null) {
                    AddReaderLogger(document, config.RelatedReaderDevice, level);
                }
                AddGenericSerialRelay(document, config, level);
                break;
            }

            default: AddLogger(document, config, level); break;
        }
    }

    private static void AddReaderLogger(XDocument document, DeviceConfigDto config, string level) {

        switch (config.Model) {
            case DeviceModel.ACR122U: AddLogger<ACS.ACR122U>(document, config.Id, level); break;
            case DeviceModel.ACR1252U: AddLogger<ACS.ACR1252U>(document, config.Id, level); break;
            case DeviceModel.CherryST1044U: AddLogger<Cherry.ST1044U>(document, config.Id, level); break;
            case DeviceModel.CherryTC1200: AddLogger<Cherry.TC1200>(document, config.Id, level); break;
            case DeviceModel.CodeBlueDP8210BGD: AddLogger<CodeBlue.DP8210BGD>(document, config.Id, level); break;
            case DeviceModel.DatalogicMagellan1500: AddLogger<Datalogic.Magellan1500>(document, config.Id, level); break;
            case DeviceModel.DoorsecureBarMi: AddLogger<Doorsecure.BarMi>(document, config.Id, level); break;
            case DeviceModel.Elatec: AddElatec(document, config, level); break;
            case DeviceModel.FeigRW: AddLogger<FEIG.RW>(document, config.Id, level); break;
            case DeviceModel.FeigRWA: AddLogger<FEIG.RWA>(document, config.Id, level); break;
            case DeviceModel.FeigCPR:
            case DeviceModel.FeigMAX: AddLogger<FEIG.CPR>(document, config.Id, level); break;
            case DeviceModel.G7Access: AddG7Access(document, config, level); break;
            case DeviceModel.G7AdvancedAccess: AddLogger<LORRIVEX.G7.AdvancedAccess>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXAccess: AddLogger<LORRIVEX.DirectConnect.Access>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXWriter:
            case DeviceModel.LORRIVEXWriter5350F: AddLogger<LORRIVEX.DirectConnect.Writer>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXWriter5300:
            case DeviceModel.LORRIVEXWriter5305:
            case DeviceModel.LORRIVEXWriter5360:
            case DeviceModel.LORRIVEXWriter5361:
            case DeviceModel.Digitus500:
            case DeviceModel.DT_Writer: AddLogger<LORRIVEX.DirectConnect.Writer>(document, config.Id, level); break;
            case DeviceModel.LORRIVEXNetWriter: AddLogger<LORRIVEX.DirectConnect.NetWriter>(document, config.Id, level); break;
            case DeviceModel.Glancetron1290: AddLogger<Glancetron.JC1290>(document, config.Id, level); break;
            case DeviceModel.HIDOmnikey5427: AddLogger<HIDGlobal.Omnikey5427>(document, config.Id, level); break;
            case DeviceModel.HoneywellMS9520: AddLogger<Honeywell.MS9520>(document, config.Id, level); break;
            case DeviceModel.HoneywellMS7580: AddLogger<Honeywell.MS7580>(document, config.Id, level); break;
            case DeviceModel.HoneywellMS7680: AddLogger<Honeywell.MS7680>(document, config.Id, level); break;
            case DeviceModel.HoneywellMS7120: AddLogger<Honeywell.MS7120>(document, config.Id, level); break;
            case DeviceModel.HoneywellMS9540: AddLogger<Honeywell.MS9540>(document, config.Id, level); break;
            case DeviceModel.HoneywellVoyager1250: AddLogger<Honeywell.Voyager1250>(document, config.Id, level); break;
            case DeviceModel.HPEngageCEM60D: AddLogger<Newland.CM60>(document, config.Id, level); break;
            case DeviceModel.HPEngageHSNNL03: AddLogger<Newland.HR52>(document, config.Id, level); break;
            case DeviceModel.IDTronicLF: AddLogger<IDTronic.LF>(document, config.Id, level); break;
            case DeviceModel.NewlandHR52: AddLogger<Newland.HR52>(document, config.Id, level); break;
            case DeviceModel.NewlandFR40: AddLogger<Newland.FR40>(document, config.Id, level); break;
            case DeviceModel.PromagER750: AddLogger<Promag.ER750>(document, config.Id, level); break;
            case DeviceModel.PromagFL20: AddLogger<Promag.FL20>(document, config.Id, level); break;
            case DeviceModel.PromagGP20: AddLogger<Promag.GP20>(document, config.Id, level); break;
            case DeviceModel.PromagMF7: AddLogger<Promag.MF7>(document, config.Id, level); break;
            case DeviceModel.PromagPCR300: AddLogger<Promag.PCR300>(document, config.Id, level); break;
            case DeviceModel.PSTecReader: AddLogger<PSTec.Reader>(document, config.Id, level); break;
            case DeviceModel.RFIDeasPcProx: AddLogger<RFIDeas.pcProx>(document, config.Id, level); break;
            case DeviceModel.RogerPRT64MF: AddLogger<Roger.MF>(document, config.Id, level); break;
            case DeviceModel.RogerPRT64EM:
            case DeviceModel.RogerPR80: AddLogger<Roger.EM>(document, config.Id, level); break;
            case DeviceModel.TeratronikUCardEasy: AddLogger<Teratronik.UCardEasy>(document, config.Id, level); break;
            case DeviceModel.YokoEP8280: AddLogger<Yoko.EP8280>(document, config.Id, level); break;
            case DeviceModel.ZebraDS2208: AddLogger<Zebra.DS2208>(document, config.Id, level); break;
            case DeviceModel.ZebraSE4720: AddLogger<Zebra.SE4720>(document, config.Id, level); break;
            // This exception is caught per device in UpdateConfiguration, so it is reported as
            // that device's error.
            default: throw new Exception($"Unsupported device model '{config.Model}'");
        }
    }

    private static void AddG7Access(XDocument document, DeviceConfigDto config, string level) {
        // Compatibility mode logs under a different type, so the logger name has to follow the
        // flag. When the flag is absent it is treated as false.
        var compatibilityMode = config.TryGetValue("CompatibilityMode", false);
        if (compatibilityMode) {
            AddLogger<LORRIVEX.G7.Access.Compatibility>(document, config.Id, level);
        }
        else {
            AddLogger<LORRIVEX.G7.Access>(document, config.Id, level);
        }
    }

    private static void AddG7Time(XDocument document, DeviceDto config, string level) {
        var compatibilityMode = config.TryGetValue("CompatibilityMode", false);
        if (compatibilityMode) {
            AddLogger<LORRIVEX.G7.Time.Compatibility>(document, config.Id, level);
        }
        else {
            AddLogger<LORRIVEX.G7.Time>(document, config.Id, level);
        }
    }

    private static void AddElatec(XDocument document, DeviceConfigDto config, string level) {
        // When no protocol is stored, Standard is assumed.
        var protocol = config.TryGetValue("Protocol", Elatec.Protocol.Standard);
        switch (protocol) {
            case Elatec.Protocol.Standard: AddLogger<Elatec.Standard>(document, config.Id, level); break;
            case Elatec.Protocol.Simple: AddLogger<Elatec.Simple>(document, config.Id, level); break;
            default: throw new InvalidOperationException($"Invalid protocol for device (id={config.Id}, model={config.Model}, protocol={protocol})");
        }
    }

    private static void AddGenericSerialRelay(XDocument document, DeviceConfigDto config, string level) {
        // The relay type has no default here, so a missing or unknown value ends in the exception
        // below.
        var type = config.GetValue<string>("Type");
        switch (type) {
            case "DTR": AddLogger<SerialRelayDevice.DTR>(document, config.Id, level); break;
            case "RTS": AddLogger<SerialRelayDevice.RTS>(document, config.Id, level); break;
            default: throw new InvalidOperationException($"Invalid type for device (id={config.Id}, model={config.Model}, type={type})");
        }
    }
}
