/*
 * Exchanges serialized commands with connected clients, each represented by a CommunicationHandler
 * and kept in a dictionary keyed by client Id. Outgoing traffic goes through SendCommand, and
 * SendRequest builds on it: it registers a RequestContext under the request Id, sends, then blocks
 * until a worker matches an incoming response by its RequestId or the timeout runs out. Incoming
 * bytes raised by a handler's CommandDetected event go into one of two queues, and a semaphore is
 * released for each item. Start launches worker tasks that wait on those semaphores, then decode,
 * decrypt and deserialize each item and route it to response matching, notification handlers or
 * request handlers whose replies are sent back. A derived type must set Configuration before Start
 * or any send, and adds clients through StartClient.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORRIVEX.Framework.CommunicationInterfaces.Exceptions;
using LORRIVEX.Framework.Exceptions;
using LORRIVEX.Logging;

namespace LORRIVEX.Framework.CommunicationInterfaces.Services.Interfaces
{
    /// <summary>
    /// Abstract base; derived types supply Configuration and bring clients in through StartClient,
    /// after which all sending, receiving and dispatch run here.
    /// </summary>
    public abstract class CommunicationInterfaceBase : ICommunicationInterface
    {
        #region Constructor

        protected CommunicationInterfaceBase()
        {
        }
        #endregion

        #region Members

        /// <summary>
        /// Guards the client dictionary and serializes every send. Monitor locks are reentrant, so
        /// BroadcastCommand can call SendCommand while it already holds this lock.
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// Guards add, remove and response matching on the synchronization matrix, which are done
        /// by different threads.
        /// </summary>
        private readonly object _synchronizationMatrixLock = new object();
        /// <summary>
        /// Maps a pending request Id to its RequestContext. An entry exists from just before the
        /// request is sent until SendRequest's finally block removes it.
        /// </summary>
        private Dictionary<Guid, RequestContext> _synchronizationMatrix = new Dictionary<Guid, RequestContext>();
        private Dictionary<Guid, CommunicationHandler> _connectedClients = new Dictionary<Guid, CommunicationHandler>();
        /// <summary>
        /// Counts queued request and response payloads. It starts at 0, so workers block until
        /// OnCommandDetected releases one slot per enqueued item.
        /// </summary>
        private SemaphoreSlim _syncSemaphore = new SemaphoreSlim(0, Int32.MaxValue);
        private SemaphoreSlim _syncNotificationSemaphore = new SemaphoreSlim(0, Int32.MaxValue);
        /// <summary>
        /// Each item pairs the sending client's Id with the raw received bytes.
        /// </summary>
        private ConcurrentQueue<Tuple<Guid, List<byte>>> _queue = new ConcurrentQueue<Tuple<Guid, List<byte>>>();
        private ConcurrentQueue<Tuple<Guid, List<byte>>> _notificationQueue = new ConcurrentQueue<Tuple<Guid, List<byte>>>();
        /// <summary>
        /// Holds one handler per caption or type name; registering the same key twice makes
        /// Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, RequestHandlerDelegate> _requestHandlers = new Dictionary<string, RequestHandlerDelegate>();
        /// <summary>
        /// Unlike request handlers, several notification handlers may share one caption, and they
        /// run in registration order.
        /// </summary>
        private Dictionary<string, List<NotificationHandlerDelegate>> _notificationHandlers = new Dictionary<string, List<NotificationHandlerDelegate>>();

        /// <summary>
        /// Copied from the source in Start and checked by every worker loop.
        /// </summary>
        private CancellationToken _cancelToken;
        /// <summary>
        /// Stop cancels this source and sets it to null, so a later Start creates a fresh one
        /// instead of reusing a cancelled token.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        private bool _disposed;

        #endregion

        #region Events

        public event Action<ICommunicationInterface, Guid> ClientConnected;
        public event Action<ICommunicationInterface, Guid> ClientDisconnected;
        public event Action<ICommunicationInterface, Guid, IInterfaceCommand> NotificationReceived;
        /// <summary>
        /// The subscriber's return value becomes the reply sent back to the requesting client when
        /// no registered handler marked the request handled.
        /// </summary>
        public event Func<ICommunicationInterface, Guid, IInterfaceCommand, IInterfaceCommand> RequestReceived;

        /// <summary>
        /// Raised from SendRequest when a reply to a non-login request turns out to be a login
        /// command.
        /// </summary>
        public event Action<ICommunicationInterface, IInterfaceCommand> ClientLoginProcess;

        public event CommunicationEventHandler CommandSent;
        public event CommunicationEventHandler CommandReceived;

        #endregion

        #region Public Methods

        public ICommunicationConfiguration Configuration { get; protected set; }

        /// <summary>
        /// Replacing the dictionary through this setter changes the client set seen by every method
        /// here, including the locked ones.
        /// </summary>
        protected Dictionary<Guid, CommunicationHandler> ConnectedClients { get { return _connectedClients; } set { _connectedClients = value; } }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sends a command to the first connected client.
        /// </summary>
        /// <param name="command">The command to be sent.</param>
        public void SendCommand(IInterfaceCommand command)
        {
            // Guid.Empty makes the other overload pick the first registered handler.
            SendCommand(command, Guid.Empty);
        }

        public bool ContainsClient(Guid clientId)
        {
            // Reads the dictionary without taking _syncLock.
            return _connectedClients.ContainsKey(clientId);
        }

        /// <summary>
        /// Sends the command to a specific client. If empty Guid selected the client uses the first client it is able to find.
        /// </summary>
        /// <param name="command">Command to be sent.</param>
        /// <param name="clientId">Client ID.</param>
        public void SendCommand(IInterfaceCommand command, Guid clientId)
        {
            // A command whose caption the configuration does not support is neither sent nor
            // reported as an error. CommandNotSupportedResponse is let through so that refusal
            // replies can still go out.
            if (Configuration.IsCommandSupported(command.Caption) ||
                command.GetType() == typeof(CommandNotSupportedResponse))
            {
                lock (_syncLock)
                {
                    ICommunicationHandler commHandler;
                    if (clientId == Guid.Empty)
                    {
                        // Picks whichever handler the dictionary enumerates first, or null when no
                        // client is registered.
                        commHandler = GetFirstCommunicationHandler();
                    }
                    else
                    {
                        // An Id that is not in the dictionary makes the indexer throw
                        // KeyNotFoundException.
                        commHandler = _connectedClients[clientId];
                    }
                    if (commHandler != null)
                    {
                        commHandler.Send(command, Configuration.Serializer);        
                        // Auditing runs only after Send returns, so a send that throws is not
                        // logged as outgoing.
                        LogAudit(true, command);
                        if (CommandSent != null)
                        {
                            CommandSent(this, new CommunicationEventArgs() { Command = command });
                        }
                    }
                    else
                    {
                        // With Guid.Empty this is reached when no client is registered.
                        throw new CommunicationInterfaceCouldNotSendCommandException(1102007, "Could not find a client to send the command to.");
                    }
                }
            }
        }

        public ICommunicationHandler GetFirstCommunicationHandler()
        {
            // Returns null when the dictionary is empty, which SendCommand turns into its
            // could-not-send exception.
            return _connectedClients.Values.FirstOrDefault();
        }

        public void BroadcastCommand(IInterfaceCommand command)
        {
            BroadcastCommand(command, Guid.Empty);
        }

        public void BroadcastCommand(IInterfaceCommand command, Guid clientToExclude)
        {
            lock (_syncLock)
            {
                // Iterates over a copied list, so the loop does not enumerate the live dictionary.
                foreach (var client in _connectedClients.Values.ToList())
                {
                    // With Guid.Empty no client is excluded unless one actually carries that Id.
                    if (client.Id != clientToExclude)
                    {
                        try
                        {
                            // Each client is sent to in its own try block. Unsupported commands
                            // are skipped quietly and other failures are logged, so one bad client
                            // does not stop the rest.
                            this.SendCommand(command, client.Id);
                        }
                        catch (CommunicationInterfaceCommandNotSupportedException)
                        {
                            //ignore this
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError("", ex);
                        }
                    }
                }
            }
        }

        public void BroadcastCommand(IInterfaceCommand command, List<Guid> clientsToSendTo)
        {
            lock (_syncLock)
            {
                foreach (var client in _connectedClients.Values.ToList())
                {
                    // Ids in the list that have no registered client are simply never matched.
                    if (clientsToSendTo.Contains(client.Id))
                    {
                        try
                        {
                            this.SendCommand(command, client.Id);
                        }
                        catch (CommunicationInterfaceCommandNotSupportedException)
                        {
                            //ignore this
                        }
                        catch (Exception ex)
                        {
                            ApplicationLogger.LogError("", ex);
                        }
                    }
                }
            }
        }

        public T SendRequest<T>(IInterfaceCommand request) where T : IInterfaceCommand
        {
            return SendRequest<T>(request, Guid.Empty);
        }

        /// <summary>
        /// The timeout is in milliseconds. For example, with ResponseTimeout 5000 and CustomTimeout
        /// 2000, Override gives 2000 and MaxOut gives 5000. A CustomTimeout of 0 or less, or any
        /// other strategy, keeps 5000.
        /// </summary>
        public T SendRequest<T>(IInterfaceCommand request, Guid clientId) where T : IInterfaceCommand
        {
            T returnCommand = default(T);
            try
            {
                int timeOut = Configuration.ResponseTimeout;
                if (request.CustomTimeout > 0)
                {
                    switch (request.CustomTimeoutStrategy)
                    {
                        case CustomTimeoutStrategy.Override:
                            timeOut = request.CustomTimeout;
                            break;
                        case CustomTimeoutStrategy.MaxOut:
                            timeOut = Math.Max(request.CustomTimeout, Configuration.ResponseTimeout);
                            break;
                    }
                }
                // The context is registered before the send so that a fast reply can already find
                // it in OnCommandReceived. A second pending request with the same Id makes Add
                // throw.
                CreateSynchronizationRequest(request.Id, timeOut);
                SendCommand(request, clientId);
                // Blocks until the response is set or the timeout elapses. The wait result is
                // ignored; a null Response is what signals the timeout.
                _synchronizationMatrix[request.Id].Wait();

                var response = _synchronizationMatrix[request.Id].Response;

                if (response == null)
                {
                    throw new CommunicationInterfaceTimeoutException(1101001, request.Caption);
                }

                //intercept login commands from client
                if (response.IsLoginCommand && request.IsLoginCommand == false)
                {
                    OnClientLoginProcess(response);

                    //wait for real response
                    RemoveSynchronizationRequest(request.Id);
                    CreateSynchronizationRequest(request.Id, timeOut);
                    SendCommand(request, clientId);
                    _synchronizationMatrix[request.Id].Wait();

                    response = _synchronizationMatrix[request.Id].Response;

                    if (response == null)
                    {
                        
                        throw new CommunicationInterfaceTimeoutException(1101001, request.Caption);
                    }
                    // The type must match T exactly, so a subclass of T fails. On this second
                    // round a CommandNotSupportedResponse also ends up as the type-mismatch
                    // BusinessException.
                    if (typeof(T) == response.GetType())
                    {
                        returnCommand = (T)response;
                    }
                    else
                    {
                        throw new BusinessException(1102009, "Command type mismatch. Please check if you are performing the login.");
                    }
                }
                else
                {
                    if (typeof(T) == response.GetType())
                    {
                        returnCommand = (T)response;
                    }
                    else if (typeof(CommandNotSupportedResponse) == response.GetType())
                    {
                        // A peer that rejects the caption answers with
                        // CommandNotSupportedResponse, and that answer is turned into this
                        // exception for the caller.
                        throw new CommunicationInterfaceCommandNotSupportedException(((CommandNotSupportedResponse)response).CommandName);
                    }
                    else
                    {
                        throw new BusinessException(1102009, "Command type mismatch. Please check if you are performing the login.");
                    }
                }
            }
            finally
            {
                // Removes the context on every path, whether the call succeeds, times out or
                // throws.
                RemoveSynchronizationRequest(request.Id);
            }

            return returnCommand;
        }


        /// <summary>
        /// Starts the listening loop.
        /// </summary>
        public virtual void Start()
        {
            // An existing source is reused; after Stop it is null, so a new one is made.
            if (_tokenSource == null)
            {
                _tokenSource = new CancellationTokenSource();
            }
            
            _cancelToken = _tokenSource.Token;

            // Starts ParallelProcessGrade request workers plus one notification worker; for
            // example, a grade of 3 gives four tasks. The token passed to StartNew only keeps a
            // task from starting if cancellation already happened, and a running loop checks the
            // token itself.
            for (int i = 0; i < Configuration.ParallelProcessGrade; i++)
            {
                Task.Factory.StartNew(() => Communicate(false), _cancelToken);
            }
            Task.Factory.StartNew(() => Communicate(true), _cancelToken);
        }

        /// <summary>
        /// Stops the listening loop and disconnects from all current connected clients.
        /// </summary>
        public virtual void Stop()
        {
            if (_connectedClients != null)
            {
                // Iterates over a copy because StopClient removes each client from the dictionary.
                foreach (var connection in _connectedClients.Values.ToArray())
                {
                    this.StopClient(connection);
                }
                _connectedClients.Clear();
                if (_tokenSource != null)
                {
                    // Cancelling alone does not wake workers that are blocked on the semaphores,
                    // which is why the releases follow.
                    _tokenSource.Cancel();
                    _tokenSource = null;    
                }

                //If exception on semaphore.Release, it's due to semaphore counter reachs max value
                _syncSemaphore.Release(this.Configuration.ParallelProcessGrade + 1); //So that the waiting threads free
                _syncNotificationSemaphore.Release(1); //So that the waiting threads free
            }
        }

        public void RegisterRequestHandler<TCommand>(RequestHandlerDelegate requestHandler) where TCommand : IInterfaceCommand
        {
            // The key is the type's short Name, and OnRequestReceived matches it against the
            // incoming command's Caption.
            _requestHandlers.Add(typeof(TCommand).Name, requestHandler);
        }

        public void RegisterRequestHandler(string commandCaption, RequestHandlerDelegate requestHandler)
        {
            _requestHandlers.Add(commandCaption, requestHandler);
        }
        
        public void RegisterNotificationHandler<TNotification>(NotificationHandlerDelegate notificationHandler) where TNotification : IInterfaceCommand
        {
            // The list for a name is created on first registration, and later handlers are
            // appended to it.
            if (_notificationHandlers.ContainsKey(typeof(TNotification).Name))
            {
                _notificationHandlers[typeof(TNotification).Name].Add(notificationHandler);
            }
            else
            {
                _notificationHandlers.Add(typeof(TNotification).Name, new List<NotificationHandlerDelegate>());
                _notificationHandlers[typeof(TNotification).Name].Add(notificationHandler);
            }
        }

        /// <summary>
        /// Registers the delegate that logs in clients on the server side.
        /// </summary>
        /// <param name="loginHandler"></param>
        public void RegisterServerLoginHandler(LoginServerHandlerDelegate loginHandler)
        {
            // Stored for OnRequestReceived, which needs it whenever a login must be processed.
            _loginDelegate = loginHandler;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Tracks one pending request: a receiving worker writes Response and then calls Set, which
        /// releases the thread blocked in Wait.
        /// </summary>
        protected class RequestContext
        {
            public RequestContext(int timeout)
            {
                this.Timeout = timeout;
                Semaphore = new AutoResetEvent(false);
            }

            /// <summary>
            /// Waits until the counter is greater than 0.
            /// </summary>
            public void Wait()
            {
                // Timeout is in milliseconds and -1 waits indefinitely. An AutoResetEvent stays
                // signaled until a waiter passes, so a response that arrives before Wait is called
                // is not lost.
                Semaphore.WaitOne(Timeout);
            }

            /// <summary>
            /// Sets the counter as 1, releasing the thread from the Wait() instruction.
            /// </summary>
            public void Set()
            {
                Semaphore.Set();
            }

            private AutoResetEvent Semaphore { get; set; }

            public IInterfaceCommand Response { get; set; }

            public int Timeout { get; set; }
        }

        /// <summary>
        /// Only registers the client and hooks its events; a derived type can override this to do
        /// more.
        /// </summary>
        protected virtual void StartClient(CommunicationHandler client)
        {
            RegisterClient(client);
        }

        protected virtual void StopClient(CommunicationHandler client)
        {
            // The events are detached and the client removed before Disconnect. A Disconnected
            // event raised during Disconnect therefore no longer reaches this instance's handler.
            UnregisterClientEvents(client);
            client.Disconnect();
        }

        protected virtual void OnClientConnected(CommunicationHandler client)
        {
            if (ClientConnected != null)
            {
                ClientConnected(this, client.Id);
            }
        }
        protected virtual void OnClientDisconnected(CommunicationHandler client)
        {
            if (ClientDisconnected != null)
            {
                ClientDisconnected(this, client.Id);
            }
        }

        /// <summary>
        /// Triggered when a command has been detected. Adds it to a queue to be processed.
        /// </summary>
        /// <param name="client">The client from which the command came.</param>
        /// <param name="isNotification"></param>
        /// <param name="command">The full data.</param>
        protected virtual void OnCommandDetected(CommunicationHandler client, bool isNotification, List<Byte> command)
        {
            // Notifications go to their own queue, which is served by the single notification
            // worker, so they are handled one at a time in arrival order. Requests and responses
            // are spread over the parallel workers.
            if (isNotification)
            {
                _notificationQueue.Enqueue(new Tuple<Guid, List<Byte>>(client.Id, command));
                _syncNotificationSemaphore.Release(1);
            }
            else
            {
                _queue.Enqueue(new Tuple<Guid, List<Byte>>(client.Id, command));
                // One release per enqueued item, so each item wakes exactly one worker.
                _syncSemaphore.Release(1);
            }
        }

        /// <summary>
        /// Registers a client in the dictionary, providing its ID as key.
        /// </summary>
        /// <param name="client">The client to be registered.</param>
        protected virtual void RegisterClient(CommunicationHandler client)
        {
            lock (_syncLock)
            {
                ApplicationLogger.LogDebug("Registering client " + client.ToString());

                // A client whose Id is already present is ignored, so its events are never
                // subscribed twice.
                if (!_connectedClients.ContainsKey(client.Id))
                {
                    _connectedClients.Add(client.Id, client);
                    client.Connected += this.OnClientConnected;
                    client.Disconnected += this.OnClientDisconnected;
                    client.CommandDetected += this.OnCommandDetected;
                }
            }
        }

        /// <summary>
        /// Unsets all events registered for the client.
        /// </summary>
        /// <param name="client">The client whose events will be unset.</param>
        protected virtual void UnregisterClientEvents(CommunicationHandler client)
        {
            lock (_syncLock)
            {
                ApplicationLogger.LogDebug("Unregistering client " + client.ToString());

                client.Connected -= this.OnClientConnected;
                client.Disconnected -= this.OnClientDisconnected;
                client.CommandDetected -= this.OnCommandDetected;
                // Removal happens inside the same lock as the unsubscription, so the dictionary
                // and the event wiring change together.
                _connectedClients.Remove(client.Id);
            }
        }

        /// <summary>
        /// Triggered when a command is received. Checks whether it's a response to a Send() method or a request to this listener.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="clientId"></param>
        protected virtual void OnCommandReceived(IInterfaceCommand command, Guid clientId)
        {
            // An unsupported caption throws, and ProcessReceivedData catches that and replies with
            // CommandNotSupportedResponse.
            if (Configuration.IsCommandSupported(command.Caption))
            {
                if (command.IsNotification)
                {
                    OnNotificationReceived(command, clientId);
                }
                else if (command.IsResponse)
                {
                    lock (_synchronizationMatrixLock)
                    {
                        // A response with no pending entry is dropped, for example one that
                        // arrives after its request timed out and was removed.
                        if (_synchronizationMatrix.ContainsKey(command.RequestId))
                        {
                            _synchronizationMatrix[command.RequestId].Response = command;
                            _synchronizationMatrix[command.RequestId].Set();
                        }
                    }
                }
                else
                {     
                    // The reply built by the handlers is sent back to the client that made the
                    // request.
                    SendCommand(OnRequestReceived(command, clientId), clientId);
                }

                // Raised after dispatch for notifications, responses and requests alike.
                if (CommandReceived != null)
                {
                    CommandReceived(this, new CommunicationEventArgs() { Command = command });
                }
            }
            else
            {
                throw new CommunicationInterfaceCommandNotSupportedException(command.Caption);
            }
        }

        protected virtual void OnNotificationReceived(IInterfaceCommand command, Guid clientId)
        {
            // The flag is passed by reference through every handler in order, and its final value
            // decides whether NotificationReceived is raised.
            bool handled = false;
            if (_notificationHandlers.ContainsKey(command.Caption))
            {
                foreach (var notificationHandler in _notificationHandlers[command.Caption])
                {
                    notificationHandler(command, clientId, ref handled);
                }
            }

            if (!handled)
            {
                if (NotificationReceived != null)
                {
                    NotificationReceived(this, clientId, command);
                }
            }

        }

        protected virtual IInterfaceCommand OnRequestReceived(IInterfaceCommand command, Guid clientId)
        {
            bool handled = false;
            IInterfaceCommand response = null;
            // && binds tighter than ||. The login path is taken when login is required and the
            // client is not yet logged in, or when the command is itself a login command, even for
            // a client that is already logged in.
            if (Configuration.MustLogin && !_connectedClients[clientId].IsLoggedIn || command.IsLoginCommand)
            {
                if (_loginDelegate != null)
                {
                    if (!string.IsNullOrWhiteSpace(Configuration.PasswordSalt))
                    {
                        // When a salt is configured, it is passed through LORRIVEXDecrypt and
                        // prefixed to the configured password before the delegate is called.
                        response = _loginDelegate(command, _connectedClients[clientId],
                            (Configuration.PasswordSalt.LORRIVEXDecrypt()) + Configuration.Password);
                    }
                    else
                    {
                        response = _loginDelegate(command, _connectedClients[clientId], Configuration.Password);
                    }

                }
                else
                {
                    throw new Exception("The server must register a login delegate in order to log in clients");
                }

            }
            else
            {
                if (_requestHandlers.ContainsKey(command.Caption))
                {
                    // A handler can return a response yet leave handled false. In that case a
                    // RequestReceived subscriber's return value replaces it.
                    response = _requestHandlers[command.Caption](command, clientId, ref handled);
                }

                if (!handled)
                {
                    if (RequestReceived != null)
                    {
                        response = RequestReceived(this, clientId, command);
                    }
                }

                if (response != null)
                {
                    // Stamping the request Id lets the requester's SendRequest match this reply.
                    // Replies from the login path are not stamped here.
                    response.RequestId = command.Id;
                }
            }

            return response;
        }

        protected virtual void OnClientLoginProcess(IInterfaceCommand command)
        {
            if (ClientLoginProcess != null)
            {
                ClientLoginProcess(this, command);
            }
        }


        /// <summary>
        /// Interprets, deserializes and performs necessary actions based on the received data from a communication handler.
        /// </summary>
        protected virtual void ProcessReceivedData(bool isNotification)
        {
            IInterfaceCommand command = null;
            string data = "";
            Tuple<Guid, List<Byte>> item;
            if (isNotification)
            {
                // Keeps retrying until an item is taken or the queue reports empty. A failed
                // TryDequeue leaves item null, so an empty queue leads to no work.
                while (!_notificationQueue.TryDequeue(out item))
                {
                    if (_notificationQueue.Count == 0)
                    {
                        break;
                    }
                }
            }
            else
            {
                while (!_queue.TryDequeue(out item))
                {
                    if (_queue.Count == 0)
                    {
                        break;
                    }
                }
            }

            if (item != null)
            {
                // Bytes are decoded with the configured encoding, then decrypted when the sending
                // client has an EncryptionPassword.
                data = Configuration.Encoding.GetString(item.Item2.ToArray());
                // The client is looked up again here. If it was removed after its data was queued,
                // the indexer throws and Communicate logs the error.
                if (!string.IsNullOrEmpty(_connectedClients[item.Item1].EncryptionPassword))
                {
                    data = data.LORRIVEXAuthenticationDecrypt(_connectedClients[item.Item1].EncryptionPassword);
                }

                // An empty decoded string is skipped without deserializing.
                if (data != "")
                {
                    try
                    {
                        command = Configuration.Serializer.Deserialize(data);
                        command.SourceAddress = _connectedClients[item.Item1].DisplayAddress;
                        LogAudit(false, command);
                        OnCommandReceived(command, item.Item1);
                        

                    }
                    catch (CommunicationInterfaceCommandNotSupportedException ex)
                    {
                        // command is still null if deserialization itself threw, and then the
                        // reply carries Guid.Empty as RequestId. Exceptions other than
                        // not-supported propagate to Communicate's log.
                        Guid requestId = command != null ? command.Id : Guid.Empty;
                        var response = new CommandNotSupportedResponse();
                        response.CommandName = ex.CommandName;
                        response.RequestId = requestId;
                        response.Id = Guid.NewGuid();
                        SendCommand(response, item.Item1);
                    }
                }
            }
        }

        private void LogAudit(bool isOutgoing, IInterfaceCommand command)
        {
            var sb = new StringBuilder();
            // Auditing needs both the interface and the command to opt in.
            if (Configuration.IsAuditInterface && command.IsAuditCommand)
            {

                if (isOutgoing)
                {
                    sb.Append("[O]");
                }
                else
                {
                    sb.Append("[I]");
                }

                // Compression is turned off on both the command and the serializer so the logged
                // text is plain. Both settings are restored in finally even if Serialize throws.
                var previousCompressContent = command.CompressContent;
                var previousCompressDuringSerialize = Configuration.Serializer.CompressDuringSerialize;
                try
                {
                    command.CompressContent = false;
                    Configuration.Serializer.CompressDuringSerialize = false;
                    sb.Append(Configuration.Serializer.Serialize(command));
                    ApplicationLogger.LogInformation("interfaceaudit", sb.ToString());
                }
                finally
                {
                    command.CompressContent = previousCompressContent;
                    Configuration.Serializer.CompressDuringSerialize = previousCompressDuringSerialize;
                }
            }
        }

        /// <summary>
        /// Worker loop: each semaphore slot lets one queued item be processed. Exceptions are
        /// logged and the loop keeps going until cancellation.
        /// </summary>
        private void Communicate(bool isNotification)
        {
            while (!_cancelToken.IsCancellationRequested)
            {
                try
                {
                    if (isNotification)
                    {
                        // The wait takes no token, so only a Release, such as the ones in Stop,
                        // can wake a worker after cancellation.
                        _syncNotificationSemaphore.Wait();
                    }
                    else
                    {
                        _syncSemaphore.Wait();
                    }

                    ProcessReceivedData(isNotification);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogError("Communication error.", ex);
                }
            }

        }

        private void CreateSynchronizationRequest(Guid commandId, int timeout)
        {
            lock(_synchronizationMatrixLock)
            {
                // Dictionary.Add throws if a context for this Id is already pending.
                _synchronizationMatrix.Add(commandId, new RequestContext(timeout));
            }
        }

        private void RemoveSynchronizationRequest(Guid commandId)
        {
            lock (_synchronizationMatrixLock)
            {
                // Removing an Id that is absent is a no-op, so SendRequest's retry path and its
                // finally block can both call this.
                if (_synchronizationMatrix.ContainsKey(commandId))
                {
                    _synchronizationMatrix.Remove(commandId);
                }
            }
        }



        /// <summary>
        /// Set by RegisterServerLoginHandler. While it is null, any request that needs login
        /// processing throws.
        /// </summary>
        private LoginServerHandlerDelegate _loginDelegate;

        /// <summary>
        /// Releases the token source and both semaphores when called from Dispose. It does not stop
        /// the workers or disconnect clients; Stop does that.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    if (_tokenSource != null)
                    {
                        _tokenSource.Dispose();
                    }
                    if (_syncSemaphore != null)
                    {
                        _syncSemaphore.Dispose();
                    }
                    if (_syncNotificationSemaphore != null)
                    {
                        _syncNotificationSemaphore.Dispose();
                    }
                }
            }
        }
        #endregion
    }
}
