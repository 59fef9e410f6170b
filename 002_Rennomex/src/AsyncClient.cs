/*
 * Keeps a TCP connection to the server named in config.cfg, and writes that file with this
 * machine's IPv4 address and port 2020 when it is missing. Socket callbacks run on background
 * threads. Received text is cut into messages at an "<EOF>" marker, parsed as JSON and queued as
 * actions, and Update runs those actions on the main thread, where Subject notifies the observers.
 * A socket error or a closed connection releases the socket and queues a coroutine that connects
 * again after five seconds, starting a local server first when allowed.
 */
using SharpConfig;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

public class AsyncClient : MonoBehaviour
{
    public static AsyncClient instance;

    [Header("Settings")]
    public bool launchServerIfCantConnect;

    [Header("Debug")]
    public bool debugWhenNotify;
    public bool debugOnStartUp;

    /// <summary>
    /// Both static flags read the instance, so they throw NullReferenceException until Awake has
    /// set it; GenericSubject reads one on every call.
    /// </summary>
    public static bool _debugWhenNotify { get { return instance.debugWhenNotify; } }
    public static bool _debugOnStartUp { get { return instance.debugOnStartUp; } }

    [SerializeField] private int _port;
    [SerializeField] private string _ipAddress;
    private Socket clientSocket;
    public Configuration cfg = new Configuration();

    /// <summary>
    /// Filled from socket threads and drained in Update; every access locks the queue itself.
    /// </summary>
    public static readonly Queue<Action> ExecuteOnMainThread = new Queue<Action>();
    private StateObserver _stateObserver;
    public GenericSubject Subject;

    void Awake()
    {
        instance = this;

        if (!System.IO.File.Exists("config.cfg"))
        {
            Debug.Log("SERVER: Setting up default config");
            SetupCleanCFG();
        }
        cfg = Configuration.LoadFromFile("config.cfg");

        _port = cfg["Connection"]["Port"].IntValue;
        _ipAddress = cfg["Connection"]["IPAddress"].StringValue;

        // Subject must exist before StateObserver is built, because its constructor attaches to
        // it.
        Subject = new GenericSubject();
        _stateObserver = new StateObserver(this);
    }

    void Start()
    {
        StartClient();
    }

    public void SaveConfig()
    {
        cfg.SaveToFile("config.cfg");
    }

    string GetIP()
    {
        // Picks the first IPv4 address of this host; index 0 throws IndexOutOfRangeException when
        // the host has none.
        return Array.FindAll(Dns.GetHostEntry(Dns.GetHostName()).AddressList,
             a => a.AddressFamily == AddressFamily.InterNetwork)[0].ToString();
    }

    void SetupCleanCFG()
    {
        cfg["Connection"]["IPAddress"].StringValue = GetIP();
        cfg["Connection"]["Port"].IntValue = 2020;

        SaveConfig();
    }

    void Update()
    {
        // The lock is held while actions run. Monitor locks are re-entrant, so an action that
        // enqueues more work on this thread succeeds and the loop runs that work in the same
        // frame, while socket threads wait.
        lock (ExecuteOnMainThread) while (ExecuteOnMainThread.Count > 0) ExecuteOnMainThread.Dequeue().Invoke();
    }

    void OnApplicationQuit()
    {
        if (clientSocket != null) ReleaseSocket(clientSocket);
    }

    void StartClient()
    {
        Connect();
    }

    private void Connect()
    {
        try
        {
            // Parse failures and socket errors end in HandleException, so a bad address is retried
            // every five seconds unless Reconnect switches to a local server.
            IPAddress iPAddress = IPAddress.Parse(_ipAddress);
            IPEndPoint remoteEndPoint = new IPEndPoint(iPAddress, _port);
            clientSocket = new Socket(iPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            if (_debugOnStartUp) Debug.LogFormat("SERVER: Connecting to {0}", remoteEndPoint);
            clientSocket.BeginConnect(remoteEndPoint, ConnectCallback, clientSocket);
        }
        catch (Exception e)
        {
            HandleException(e);
        }
    }

    private void ConnectCallback(IAsyncResult ar)
    {
        try
        {
            var client = (Socket)ar.AsyncState;
            client.EndConnect(ar);
            Debug.LogFormat("SERVER: Socket connected to {0}", client.RemoteEndPoint);
            Receive(client);
        }
        catch (Exception e)
        {
            HandleException(e);
        }
    }

    void Send(Socket client, string data)
    {
        byte[] byteData = Encoding.UTF8.GetBytes(data + "<EOF>");
        client.BeginSend(byteData, 0, byteData.Length, 0, SendCallback, client);
    }

    void SendCallback(IAsyncResult ar)
    {
        try
        {
            var client = (Socket)ar.AsyncState;
            int bytesSent = client.EndSend(ar);

            // A completed send starts a new receive loop with a fresh StateObject.
            Receive(client);
        }
        catch (Exception e)
        {
            HandleException(e);
        }
    }

    void Receive(Socket client)
    {
        try
        {
            // Each receive loop owns one StateObject; its buffer, text and decoder carry over
            // between reads of that loop.
            var state = new StateObject();
            state.workSocket = client;

            client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, ReceiveCallback, state);
        }
        catch (Exception e)
        {
            HandleException(e);
        }
    }

    void ReceiveCallback(IAsyncResult ar)
    {
        try
        {
            string content = string.Empty;

            var state = (StateObject)ar.AsyncState;
            var client = state.workSocket;

            int bytesRead = client.EndReceive(ar);
            if (bytesRead > 0)
            {
                // The decoder keeps the bytes of a character split between two reads.
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytesRead)];
                state.sb.Append(chars, 0, state.decoder.GetChars(state.buffer, 0, bytesRead, chars, 0));
                content = state.sb.ToString();
                // Each message up to a marker is processed on its own; the text after the last
                // marker stays in the state for the next read.
                if (content.IndexOf("<EOF>", StringComparison.Ordinal) > -1)
                {
                    // For "A<EOF>B<EOF>C" the split gives A, B and C: A and B are processed and C
                    // is kept. Text ending in the marker leaves an empty last element, which
                    // clears the buffer.
                    string[] messages = content.Split(new[] { "<EOF>" }, StringSplitOptions.None);
                    for (int i = 0; i < messages.Length - 1; i++)
                    {
                        if (_debugOnStartUp) Debug.LogFormat("SERVER: Response received : {0}", messages[i]);
                        ProcessContent(messages[i]);
                    }
                    state.sb.Clear().Append(messages[messages.Length - 1]);
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, ReceiveCallback, state);
                }
                else
                {
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, ReceiveCallback, state);
                }
            }
            // A zero-byte read means the server closed the connection: reconnect as after an error.
            else HandleException(new SocketException((int)SocketError.ConnectionReset));
        }
        catch (Exception e)
        {
            HandleException(e);
        }
    }

    /// <summary>
    /// Only the "type" field picks the observer category; "state" is passed on as raw JSON text.
    /// </summary>
    public void ProcessContent(string content)
    {
        JSONNode json = JSON.Parse(content);
        var category = json["type"].Value;
        var message = json["state"].ToString();
        // category and message are captured now, but Notify runs later in Update, so observers run
        // on the main thread.
        lock (ExecuteOnMainThread) ExecuteOnMainThread.Enqueue(() => Subject.Notify(category, message));
    }

    private void ReleaseSocket(Socket socket)
    {
        try
        {
            // Any exception here, including one for a null socket, is caught and only logged when
            // debugOnStartUp is set.
            socket.Shutdown(SocketShutdown.Both);
            socket.Close();
        }
        catch (Exception e)
        {
            if (_debugOnStartUp) Debug.Log("SERVER: " + e.Message);
        }
    }

    private void HandleException(Exception e)
    {
        if (_debugOnStartUp) Debug.LogWarning("SERVER: " + e.Message);
        ReleaseSocket(clientSocket);
        // StartCoroutine is Unity API, so the retry is queued for the main thread instead of being
        // started from the socket thread.
        lock (ExecuteOnMainThread) ExecuteOnMainThread.Enqueue(() => StartCoroutine(Reconnect(5)));
    }

    IEnumerator Reconnect(float seconds)
    {
        yield return new WaitForSecondsRealtime(seconds);
        Debug.LogError("SERVER: Trying to reconnect");

        // Without a launched server and with the flag on, a local server is started and the target
        // becomes this machine's IPv4 address and port 2020; the config file is left unchanged.
        if (!Launch_Server.serverLaunched && launchServerIfCantConnect)
        {
            Launch_Server.StartServer();
            _ipAddress = GetIP();
            _port = 2020;
        }

        Connect();
    }
}

/// <summary>
/// Holds the per-loop receive state: a 1024-byte buffer, the text collected so far and the UTF-8
/// decoder.
/// </summary>
public class StateObject
{
    public Socket workSocket;
    public const int BufferSize = 1024;
    public byte[] buffer = new byte[BufferSize];
    public StringBuilder sb = new StringBuilder();
    public Decoder decoder = Encoding.UTF8.GetDecoder();
}
