/*
 * Carries a socket and its 256-byte receive buffer from one asynchronous read callback to the
 * next.
 */
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    public class StateObject
    {
        public Socket? workSocket;

        public const int BufferSize = 256;

        public byte[] buffer = new byte[BufferSize];

        public StringBuilder sb = new();
    }
}
