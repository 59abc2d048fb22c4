/*
 * Holds the dotted message codes shared by device events, device errors and login checks. It also
 * turns any code into localized text. GetMessage converts a code into a resource key with
 * BaseResourceManager.ConvertKey. It then formats the matching Strings resource with the given
 * arguments. When no resource exists, it logs a warning and falls back to the generic
 * unknown-error string. Contains is an extension that tests a list of ErrorResponse for a code.
 * ErrorResponse, ErrorResponseException and MessageCodeDto all get their text through GetMessage.
 */
using JallaBex.Device.Manager.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using JallaBex.Resources;

namespace JallaBex.API
{
    public static class MessageCode
    {
        /// <summary>
        /// Codes for locker entries in the device event log, covering state changes, failed
        /// actions, rejected requests and control channel connection changes.
        /// </summary>
        public const string DeviceEventLogLockerClosed = "device.event.log.locker.closed";
        public const string DeviceEventLogLockerOpened = "device.event.log.locker.opened";
        public const string DeviceEventLogLockerActionFailedOpen = "device.event.log.locker.action.failed.open";
        public const string DeviceEventLogLockerActionFailedClose = "device.event.log.locker.action.failed.close";
        public const string DeviceEventLogLockerActionFailedDelete = "device.event.log.locker.action.failed.delete";
        public const string DeviceEventLogLockerActionFailedEnable = "device.event.log.locker.action.failed.enable";
        public const string DeviceEventLogLockerActionFailedDisable = "device.event.log.locker.action.failed.disable";
        public const string DeviceEventLogLockerActionFailedAlarmCancel = "device.event.log.locker.action.failed.alarm.cancel";
        public const string DeviceEventLogLockerActionFailedAlarmQuit = "device.event.log.locker.action.failed.alarm.quit";
        public const string DeviceEventLogLockerActionFailedSolveConflict = "device.event.log.locker.action.failed.solve.conflict";
        public const string DeviceEventLogLockerActionFailedLatestActionsRetrieve = "device.event.log.locker.action.failed.latest.actions.retrieve";
        public const string DeviceEventLogLockerActionFailedMaintenanceStateEnable = "device.event.log.locker.action.failed.maintenance.state.enable";
        public const string DeviceEventLogLockerActionFailedMaintenanceStateDisable = "device.event.log.locker.action.failed.maintenance.state.disable";
        public const string DeviceEventLogLockerActionFailedReservedStateEnable = "device.event.log.locker.action.failed.reserved.state.enable";
        public const string DeviceEventLogLockerActionFailedReservedStateDisable = "device.event.log.locker.action.failed.reserved.state.disable";
        public const string DeviceEventLogLockerControlChannelConnectionChanged = "device.event.log.locker.control.channel.connection.changed";
        public const string DeviceEventLogLockerRejectedClose = "device.event.log.locker.rejected.close";
        public const string DeviceEventLogLockerRejectedOpen = "device.event.log.locker.rejected.open";
        /// <summary>
        /// Code for an entrance check that needs confirmation, under the message prefix.
        /// </summary>
        public const string EntranceCheckConfirmationRequired = "message.entrance.check.confirmation.required";
        /// <summary>
        /// Device and device manager error codes, mostly under the errormessage prefix.
        /// </summary>
        public const string ErrormessageDeviceCommunicationError = "errormessage.device.communication.error";
        public const string ErrormessageDeviceConcurrentUsage = "errormessage.device.concurrent.usage";
        public const string ErrormessageDeviceInvalidCardNumber = "errormessage.device.invalid.card.number";
        public const string ErrormessageDeviceInvalidConfiguration = "errormessage.device.invalid.configuration";
        public const string ErrormessageDeviceInvalidLockerInfo = "errormessage.device.invalid.locker.info";
        public const string ErrormessageDeviceLockerNotUsed = "errormessage.device.locker.not.used";
        public const string ErrormessageDeviceManagerLogsEmpty = "errormessage.device.manager.logs.empty";
        public const string ErrormessageDeviceManagerServiceStarting = "errormessage.device.manager.service.starting";
        public const string ErrormessageDeviceManagerServiceStartingUnknownError = "errormessage.device.manager.service.starting.unknown.error";
        public const string ErrormessageDeviceManagerFileSizeLimitExceeded = "errormessage.device.manager.file.size.limit.exceeded";
        public const string ErrormessageDeviceReadConfigurationFailed = "errormessage.device.read.configuration.failed";
        public const string ErrorMessageDeviceReadEidFailed = "error.message.device.read.eid.failed";
        public const string ErrormessageDeviceUnknownError = "errormessage.device.unknown.error";
        public const string ErrormessageDeviceErrorCode = "errormessage.device.error.code";
        public const string ErrormessageOperationNotSupported = "errormessage.operation.not.supported";
        public const string ErrormessageUnknownError = "errormessage.unknown.error";
        /// <summary>
        /// Login codes for tenants. BaseService treats TenantNotExists and TenantInactive as
        /// unauthorized; TenantLocked is not checked there.
        /// </summary>
        public const string TenantNotExists = "login.tenant.not.exists";
        public const string TenantInactive = "login.tenant.inactive";
        public const string TenantLocked = "login.tenant.locked";

        /// <summary>
        /// Used only to warn about codes that have no string resource.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(MessageCode));

        /// <summary>
        /// Extension method that is true when any error in the sequence has exactly this code. The
        /// comparison is ordinal string equality. An empty sequence gives false, and a null
        /// sequence makes Any throw ArgumentNullException.
        /// </summary>
        public static bool Contains(this IEnumerable<ErrorResponse> errors, string code)
        {
            return errors.Any(error => error.Code == code);
        }

        public static string GetMessage(string code, params object[] args)
        {
            // The code is not used directly as a resource name; ConvertKey maps it to the key for
            // the Strings resources.
            string key = BaseResourceManager.ConvertKey(code);
            string value = null;
            // Lookup and formatting with args happen in one call. The out value is only relied on
            // when the call returns true.
            if (!BaseResourceManager<Strings>.TryGetString(key, out value, args))
            {
                // The warning names the converted key, not the original code.
                logger.WarnFormat("Unknown String ressource (key={0})", key);
                // Fallback text is the plain unknown-error resource, and the args are not applied
                // to it.
                value = Strings.ErrormessageUnknownError;
            }

            return value;
        }
    }
}
