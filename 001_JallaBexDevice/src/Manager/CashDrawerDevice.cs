/*
 * Reports a cash drawer's open and closed states to the server, tagged with the reason and user
 * recorded by the most recent OpenCashDrawer command. Derived devices raise state changes through
 * OnCashDrawerOpened and OnCashDrawerClosed. Start subscribes this class's own handlers to those
 * events, Close removes them, and each handler sends a state request. The reason and user are
 * shared fields, reset to TimedOut and null after each opening is reported.
 */
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Events;
using System;
using System.Runtime.Serialization;
using JallaBex.Support;

namespace JallaBex.Device.Manager
{
    public abstract class CashDrawerDevice : ClientDevice, ICashDrawerDevice
    {
        private CashDrawerOpeningReason openingReason;
        private long? userId;

        #region Konstruktor

        public CashDrawerDevice(IDeviceManagerService deviceManagerService, ISettingsService settingsService, EventBroker eventBroker, IO.BaseClient client, long id, string name, int requestTimeout)
            : base(deviceManagerService, settingsService, eventBroker, client, id, name, requestTimeout)
        {
        }

        #endregion Konstruktor

        #region Events

        public event EventHandler CashDrawerOpened;

        public event EventHandler CashDrawerClosed;

        protected void OnCashDrawerOpened()
        {
            logger.Debug("Cash drawer opened!");

            CashDrawerOpened.Raise(this, EventArgs.Empty);
        }

        protected void OnCashDrawerClosed()
        {
            logger.Debug("Cash drawer closed!");

            CashDrawerClosed.Raise(this, EventArgs.Empty);
        }

        #endregion Events

        #region Methoden

        protected override void Start(bool reconnect)
        {
            Reset();

            // Subscribed after Reset, so the first reported opening sees the default values. Close
            // must remove these handlers, or each reconnect would add another pair.
            CashDrawerOpened += CashDrawer_Opened;
            CashDrawerClosed += CashDrawer_Closed;
        }

        protected override void Close(bool reconnect)
        {
            CashDrawerOpened -= CashDrawer_Opened;
            CashDrawerClosed -= CashDrawer_Closed;

            base.Close(reconnect);
        }

        /// <summary>
        /// Only records the reason and user for the next Opened report; nothing here moves the
        /// drawer.
        /// </summary>
        public virtual void OpenCashDrawer(OpenCashDrawerCommand command)
        {
            openingReason = command.Reason;
            userId = command.UserId;
        }

        private async void CashDrawer_Opened(object sender, EventArgs e)
        {
            var reason = openingReason;
            var user = userId;

            // The values are copied before the reset, so this report keeps the command's values
            // while a later opening without a command falls back to the defaults.
            Reset();

            // The reason and user come from the last OpenCashDrawer, or TimedOut and null if none
            // was given.
            await SendEventAsync(new CashDrawerStateRequestDto() { State = CashDrawerState.Open, Reason = reason, UserId = user },
                (errors) => errors.ForEach((error) => logger.Error(error.Message))
            );
        }

        private async void CashDrawer_Closed(object sender, EventArgs e)
        {
            // Reads the fields after the Opened handler has reset them. With command reason R and
            // user 7, the open report carries R and 7 and the close report carries TimedOut and
            // null, unless another OpenCashDrawer came in between.
            await SendEventAsync(new CashDrawerStateRequestDto() { State = CashDrawerState.Closed, Reason = openingReason, UserId = userId },
                (errors) => errors.ForEach((error) => logger.Error(error.Message))
            );
        }

        private void Reset()
        {
            openingReason = CashDrawerOpeningReason.TimedOut;
            userId = null;
        }

        [DataContract]
        private class CashDrawerStateRequestDto : DeviceEventDto
        {
            [DataMember(Name = "state")]
            public CashDrawerState State { get; set; }

            [DataMember(Name = "reason")]
            public CashDrawerOpeningReason Reason { get; set; }

            [DataMember(Name = "userId")]
            public long? UserId { get; set; }

            public override string Url => "/rest-api/device/cashdrawer/state";
        }
        #endregion Methoden
    }
}
