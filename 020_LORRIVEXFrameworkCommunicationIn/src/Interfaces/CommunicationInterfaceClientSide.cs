using LORRIVEX.Framework.Communication;
using LORRIVEX.Logging;
using System;
using System.Timers;

namespace LORRIVEX.Framework.CommunicationInterfaces.Services.Interfaces
{
    /// <summary>
    /// Client side <see cref="CommunicationInterfaceBase"/> implementation.
    /// </summary>
    public class CommunicationInterfaceClientSide : CommunicationInterfaceBase
    {
        /// <summary>
        /// Created once on the first Start and reused by every later Start and reconnect, so its Id
        /// stays the same across reconnects.
        /// </summary>
        private CommunicationHandler _client;
        private Timer _timer;

        /// <summary>
        /// Constructs new <see cref="CommunicationInterfaceClientSide"/> object.
        /// </summary>
        /// <param name="configuration">Configuration for this communication interface.</param>
        public CommunicationInterfaceClientSide(ICommunicationConfiguration configuration)
        {
            Configuration = configuration;
            // Interval is in milliseconds, so a lost connection is retried every 30 seconds; the
            // timer is started only after a disconnect.
            _timer = new Timer(30000);
            _timer.Elapsed += OnReconnectTimerElapsed;
        }

        /// <summary>
        /// Starts a new communication interface with client side.
        /// </summary>
        public override void Start()
        {
            base.Start();
            if (_client == null)
            {
                //create a icommunication object
                ICommunication iCommunication =
                    ICommunicationFactory.GetICommunication(Configuration);
                //create communication handler
                _client = new CommunicationHandler(iCommunication);
                _client.Id = Guid.NewGuid();
            }

            // Frame settings are reapplied on every Start, even for a reused handler, so
            // configuration changes take effect on restart.
            _client.StartOfFrame = LORRIVEX.Utils.Functions.GetByteArrayFromHexString(Configuration.StartOfFrame);
            _client.EndOfFrame = LORRIVEX.Utils.Functions.GetByteArrayFromHexString(Configuration.EndOfFrame);
            _client.CommandProtocol = Configuration.CommandProtocol;
            _client.EndOfNotificationFrame = LORRIVEX.Utils.Functions.GetByteArrayFromHexString(Configuration.EndOfNotificationFrame);
            // Each new connection begins logged out.
            _client.IsLoggedIn = false;
            _client.Encoding = Configuration.Encoding;
            _client.InterfaceName = Configuration.InterfaceName;

            //Once handler is started it will connects client
            StartClient(_client);
            // Connect comes after StartClient so the handler is registered before any connect
            // event arrives.
            _client.Connect();
        }

        /// <summary>
        /// Stops the client and communication interface.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            if (_client != null)
            {
                //stop communication handler,
                //once handler is stopped it will disconnects client also
                _client.Disconnect();
                // Raised directly so base bookkeeping runs on a deliberate stop; the reconnect
                // timer it starts is stopped again right after.
                OnClientDisconnected(_client);
                _timer.Stop();
            }
        }

        /// <summary>
        /// Calls base class <see cref="OnClientConnected"/> method.
        /// </summary>
        /// <param name="client">Communication handler client instance to connect.</param>
        protected override void OnClientConnected(CommunicationHandler client)
        {
            // Stops retries once a connection is up; Stop on an idle timer has no effect.
            _timer.Stop();
            base.OnClientConnected(client);
        }

        /// <summary>
        /// Calls base class <see cref="OnClientDisconnected"/> method.
        /// </summary>
        /// <param name="client">Communication handler client instance to disconnect.</param>
        protected override void OnClientDisconnected(CommunicationHandler client)
        {
            base.OnClientDisconnected(client);
            //start to reconnect after discon
            _timer.Start();
        }

        /// <summary>
        /// Base reconnect timer elapsed handler.
        /// Tries to reconnect to remote server.
        /// </summary>
        protected virtual void OnReconnectTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Relies on _client having been created by Start; the timer only starts from a
            // disconnect of that client.
            StartClient(_client);
            _client.Connect();
        }
    }
}
