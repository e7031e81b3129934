/*
 * Shared fields of outgoing commands: text, transport, line endings, encoded bytes, validity flag
 * and target node.
 */
namespace Wintermute
{
	internal abstract class BaseUDPCommand
    {
        public string Command;
        public bool Tcp;
        public int AddCr;

        public byte[] Packet;
        public bool WellFormatted;
        public NetworkNode Node;
    }
}
