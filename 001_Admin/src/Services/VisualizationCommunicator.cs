using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Admin.Services
{
    /// <summary>
    /// Accepts display clients over TCP and pushes UTF-8 text messages to them, each ending in
    /// "&lt;EOF&gt;". Listening starts only when a state manager is registered.
    /// </summary>
    public class VisualizationCommunicator : IVisualizationCommunicator
    {
        // The port the visualization clients connect to.
        private const int Port = 2020;

        /// <summary>
        /// Static, so every instance shares the logger of the most recently constructed one.
        /// </summary>
        private static ILogger _logger;
        private IStateManager _stateManager;

        // Connected clients with the time they connected.
        private IList<Tuple<string, Socket>> _clients = new List<Tuple<string, Socket>>();
        // Sockets whose send failed in SendCallback; the next broadcast releases and drops them.
        private ConcurrentQueue<Socket> _failedSockets = new ConcurrentQueue<Socket>();

        /// <summary>
        /// The constructor does not open the socket. Initialize runs from RegisterStateManager, so
        /// a state is always available before the first client is accepted.
        /// </summary>
        public VisualizationCommunicator(ILogger<VisualizationCommunicator> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Binds to the first IPv4 address the host name resolves to, not to all interfaces. If no
        /// IPv4 address exists, indexing [0] throws, and the catch below only logs a warning, so
        /// the app keeps running without a listener.
        /// </summary>
        private void Initialize()
        {
            _logger.LogInformation("Initializing communicator");
            try
            {
                IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress[] ipAddresses = Array.FindAll(ipHostInfo.AddressList,
                            a => a.AddressFamily == AddressFamily.InterNetwork);
                IPAddress ipAddress = ipAddresses[0];
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, Port);

                // Create a TCP/IP socket.
                Socket listener = new Socket(ipAddress.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);

                listener.Bind(localEndPoint);
                // The backlog of 4 caps pending connections that have not yet been accepted, not
                // the total number of clients.
                listener.Listen(4);
                _logger.LogInformation(string.Format("Listening on {0}", localEndPoint));

                // Start accepting clients.
                listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e.Message);
            }
        }

        /// <summary>
        /// Removes a client when BeginSend throws synchronously, or when a send to it failed later in
        /// SendCallback.
        /// </summary>
        public void SendMessageToAll(string message)
        {
            List<Tuple<string, Socket>> failedClients = new List<Tuple<string, Socket>>();
            // The list is locked, as AcceptCallback adds to it and sends the full state on a
            // thread-pool thread.
            lock (_clients)
            {
                while (_failedSockets.TryDequeue(out Socket failed))
                {
                    ReleaseSocket(failed);
                    _clients.Remove(_clients.FirstOrDefault(client => client.Item2 == failed));
                }

                // With no clients the method returns before logging, so idle broadcasts leave no
                // trace.
                if (_clients.Count == 0)
                    return;

                _logger.LogInformation(string.Format("Sending \"{0}\" to everyone ({1} client(s)).", message, _clients.Count));
                foreach (Tuple<string, Socket> client in _clients)
                {
                    try
                    {
                        Send(client.Item2, message);
                    }
                    catch (Exception e)
                    {
                        failedClients.Add(client);
                        _logger.LogWarning(e.Message);
                    }
                }

                // Drop the clients that could not be reached.
                foreach (Tuple<string, Socket> client in failedClients)
                {
                    ReleaseSocket(client.Item2);
                    _clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Must be called exactly once. Each call binds the port again, and a second bind on the
        /// same port fails and is only logged.
        /// </summary>
        public void RegisterStateManager(IStateManager stateManager)
        {
            _stateManager = stateManager;
            Initialize();
        }

        /// <summary>
        /// Each accept re-arms the next one at the end, also when this client's accept or first send
        /// fails.
        /// </summary>
        private void AcceptCallback(IAsyncResult ar)
        {
            // Get the socket that handles the client request.
            Socket listener = (Socket)ar.AsyncState;
            try
            {
                Socket handler = listener.EndAccept(ar);

                // The first tuple item is the connect time in universal sortable format, for example
                // "2020-01-01 12:00:00Z". It is used only for logging.
                lock (_clients)
                {
                    _clients.Add(new Tuple<string, Socket>(DateTime.UtcNow.ToString("u"), handler));
                    string clientList = "[" + string.Join(",", _clients.Select(tuple => tuple.Item1 + ";" + tuple.Item2.RemoteEndPoint)) + "]";
                    _logger.LogInformation("New client connected, added to list: " + clientList);

                    // Send the current state to the new client, before a broadcast can reach it.
                    Send(handler, _stateManager.GetState().ToString());
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e.Message);
            }

            // Wait for the next client.
            listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
        }

        /// <summary>
        /// Reads chunks until the accumulated text contains "&lt;EOF&gt;". A zero-byte read means
        /// the peer closed, and then no new receive is issued. Nothing in this project starts
        /// this loop.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            String content = String.Empty;

            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            CommunicationStateObject state = (CommunicationStateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            // Read data from the client socket.
            int bytesRead = handler.EndReceive(ar);
            if (bytesRead > 0)
            {
                // There might be more data, so store the data received so far.
                state.sb.Append(Encoding.UTF8.GetString(state.buffer, 0, bytesRead));

                content = state.sb.ToString();
                if (content.IndexOf("<EOF>") > -1)
                {
                    // All the data has been read from the client.
                    _logger.LogInformation(string.Format("Read {0} bytes from socket. Data: {1}", content.Length, content));

                    string body = String.Concat(Enumerable.Repeat("Lorum ipsum dolor sit amet. ", 200));
                    Send(handler, "I received this from you: " + content + "; " + body);
                    return;
                }

                // Not all data received. Get more.
                handler.BeginReceive(state.buffer, 0, CommunicationStateObject.BufferSize, 0,
                    new AsyncCallback(ReceiveCallback), state);
            }
        }

        /// <summary>
        /// The terminator is appended here, so callers pass the bare payload. The whole encoded
        /// string goes in a single BeginSend call.
        /// </summary>
        private void Send(Socket handler, string data)
        {
            // Convert the string data to byte data using UTF8 encoding.
            byte[] byteData = Encoding.UTF8.GetBytes(data + "<EOF>");

            // Begin sending the data to the client.
            handler.BeginSend(byteData, 0, byteData.Length, 0,
                new AsyncCallback(SendCallback), handler);
        }

        private void SendCallback(IAsyncResult ar)
        {
            // Retrieve the socket from the state object.
            Socket handler = (Socket)ar.AsyncState;
            try
            {
                // Complete sending the data to the client.
                handler.EndSend(ar);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e.Message);
                _failedSockets.Enqueue(handler);
            }
        }

        /// <summary>
        /// Shutdown throws on a socket that is already disconnected; that is only logged, and the
        /// socket is closed all the same.
        /// </summary>
        private void ReleaseSocket(Socket socket)
        {
            try
            {
                // The "$" is a literal character in the output; it is not part of the format
                // placeholder.
                _logger.LogInformation(string.Format("Releasing socket ${0}", socket));
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e.Message);
            }
            finally
            {
                socket.Close();
            }
        }
    }
}
