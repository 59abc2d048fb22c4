using LORRIVEX.Framework.Communication;
using LORRIVEX.Framework.Communication.Tcp;
using LORRIVEX.Logging;
using System;

namespace LORRIVEX.Framework.CommunicationInterfaces.Services.Interfaces
{
    /// <summary>
    /// Server side <see cref="CommunicationInterfaceBase"/> implementation.
    /// </summary>
    public class CommunicationInterfaceServerSide : CommunicationInterfaceBase
    {
        /// <summary>
        /// Created and subscribed on Start; released on Stop so a later Start creates and starts
        /// a new listener.
        /// </summary>
        private TcpComListener _server;

        /// <summary>
        ///  Constructs new <see cref="CommunicationInterfaceServerSide"/> object.
        /// </summary>
        /// <param name="configuration">Configuration for this communication interface.</param>
        public CommunicationInterfaceServerSide(ICommunicationConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Starts a new communication interface with server side.
        /// </summary>
        public override void Start()
        {
            base.Start();
            if (_server == null)
            {
                //create server icommunication
                _server = new TcpComListener(Configuration.PortNumber);
                // Subscribed before StartListen so no incoming connection is missed.
                _server.ClientConnected += OnClientConnect;
                //start listening
                _server.StartListen();
            }
        }

        /// <summary>
        /// Stops server.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            if (_server != null)
            {
                //stops listening
                _server.StopListen();
                _server.ClientConnected -= OnClientConnect;
                _server = null;
            }
        }

        /// <summary>
        /// Disconnects client by Guid.
        /// </summary>
        /// <param name="clientId"> Client ID to disconnect.</param>
        public void DisconnectClient(Guid clientId)
        {
            CommunicationHandler client;
            // Only clients known to the base class can be stopped; unknown Ids are logged rather
            // than thrown.
            if (ConnectedClients.TryGetValue(clientId, out client))
            {
                StopClient(client);
            }
            else
            {
                ApplicationLogger.LogError("Client with Id " + clientId + " can't be disconnected because it can't be found.");
            }
        }

        /// <summary>
        /// Creates framework for the connected clients.
        /// </summary>
        private void OnClientConnect(object sender, ClientConnectedEventArgs e)
        {
            // Every accepted socket gets its own handler and a fresh Guid, so the same remote peer
            // reconnecting is tracked as a new client.
            CommunicationHandler clientHandler = new CommunicationHandler(e.ConnectedClient);
            clientHandler.StartOfFrame = LORRIVEX.Utils.Functions.GetByteArrayFromHexString(Configuration.StartOfFrame);
            clientHandler.EndOfFrame = LORRIVEX.Utils.Functions.GetByteArrayFromHexString(Configuration.EndOfFrame);
            clientHandler.Id = Guid.NewGuid();
            clientHandler.CommandProtocol = Configuration.CommandProtocol;
            clientHandler.EndOfNotificationFrame = LORRIVEX.Utils.Functions.GetByteArrayFromHexString(Configuration.EndOfNotificationFrame);
            clientHandler.IsLoggedIn = false;
            clientHandler.Encoding = Configuration.Encoding;
            clientHandler.InterfaceName = Configuration.InterfaceName;
            // Hooked before StartClient so a peer dropping right away is still removed from the
            // connected set.
            clientHandler.Disconnected += clientHandler_Disconnected;


            StartClient(clientHandler);
            // StartClient runs first so the handler is active before listeners learn of the
            // connection.
            OnClientConnected(clientHandler);
        }

        private void clientHandler_Disconnected(CommunicationHandler client)
        {
            StopClient(client);
        }
    }
}
