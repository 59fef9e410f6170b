using System.Net.Sockets;
using System.Text;

/// <summary>
/// Per-connection state for an asynchronous receive: the socket, a fixed 1024-byte buffer and the
/// text collected so far.
/// </summary>
public class CommunicationStateObject
{
    // Client  socket.
    public Socket workSocket = null;
    // Size of receive buffer.
    public const int BufferSize = 1024;
    // Receive buffer.
    public byte[] buffer = new byte[BufferSize];
    // Received data string.
    public StringBuilder sb = new StringBuilder();
}
