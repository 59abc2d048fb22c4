/*
 * Implements locker-info reading for the Writer card device. The constructor keeps the beep,
 * locker-write and data-carrier settings and builds the open request. RegisterReceiver adds a
 * card-detected handler filtered by device id. ReadLockerInfo reads the locker data, reports it to
 * the backend, writes the data back if it changed, and then signals success or failure.
 */
using System;
using System.Drawing.Imaging;
using Newtonsoft.Json;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.IO;
using JallaBex.Device.IO.Pelnorex.DirectConnect;
using JallaBex.Device.IO.Pelnorex.Json;
using static JallaBex.Device.IO.PelnorexJsonClient;
using JallaBex.Events;
using JallaBex.Exceptions;
using JallaBex.Rest;
using JallaBex.Support;

namespace JallaBex.Device.Manager {
  public static partial class LORRIVEX {
    public static partial class DirectConnect {
			public partial class Writer : CR, ILockerInfoDevice {
        private readonly bool shouldBeep;
        private readonly bool writeLockerInfo;
				private readonly DeviceDataCarrierType? dataCarrierType;
				/// <summary>
				/// This is the same object that the base receives as segmentConfiguration.
				/// </summary>
				private readonly DeviceDataCarrierSegmentDto lockerSegmentConfiguration;

        public Writer(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, long id, string name, int requestTimeout, string model, string portName, string serialNumber, string siteKey, bool autoPolling, bool shouldBeep, DeviceDataCarrierSegmentDto segmentConfiguration, DeviceDataCarrierType? dataCarrierType, bool writeLockerInfo)
          : base(deviceManagerService, settingsService, eventBroker, id, name, requestTimeout, segmentConfiguration, siteKey) {
          this.shouldBeep = shouldBeep;
          this.writeLockerInfo = writeLockerInfo;
					this.dataCarrierType = dataCarrierType;
					this.lockerSegmentConfiguration = segmentConfiguration;
          OpenRequest = CreateOpenRequest(UniqueDeviceId, model, portName, serialNumber, autoPolling);
        }

        protected override void RegisterReceiver(string uniqueDeviceId) {
          base.RegisterReceiver(uniqueDeviceId);
          this.RegisterReceiver<CardDetectedNotification>(LORRIVEXWriter_CardDetected, e => e.UniqueDeviceId == uniqueDeviceId);
        }

        public void ReadLockerInfo(LockerInfoCommand command) {
          var dto = new ReadLockerInfoEventDto {
            CommandId = command.Id,
            CardNumber = command.CardNumber,
          };
          // Any exception during the read is logged and becomes null, so the preparation step
          // decides success.
          var lockerInfo = ((Try.Of(() => GetLockerInfo())).Handle<Exception>(ex => logger.Error("Error reading locking info!", ex)).Get(null));
          var isSuccess = PrepareReadLockerInfoEventDto(dto, lockerInfo);
          // Wait blocks until the post finishes, so its errors can clear isSuccess before the
          // checks below.
          SendEventAsync(dto, errors => {
            errors.ForEach(e => logger.Error(e.Message));
            isSuccess = false;
          }).Wait();
          // Returning here means a change is written back only after the read result was posted
          // without errors.
          if (!isSuccess) {
            SignalFailure();
            return;
          }
					// The data is written back only when it changed, and the outcome of the write
					// becomes the final result.
					if (lockerInfo != null && lockerInfo.IsDirty) {
            isSuccess = ((Try.Of(() => WriteLockerInfo(lockerInfo))).Handle<Exception>(ex => logger.Error("Error writing locker info!", ex)).TryRun());
					}
          if (isSuccess) {
            SignalSuccess();
            return;
          }
          SignalFailure();
        }
			}
		}
	}
}
