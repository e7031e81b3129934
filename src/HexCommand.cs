/*
 * Builds a raw byte packet from space-separated hex byte text, taking the transport from the
 * target node.
 */
using System.Runtime.Versioning;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class HexCommand : BaseUDPCommand
    {
        public HexCommand(string command, NetworkNode tonode)
        {
            Command = command;
            this.Node = tonode;
            WellFormatted = true;
            Tcp = tonode.Tcp;
            AddCr = 0;
            Packet = GetHex(command);
            if (Packet == null)
            {
                WellFormatted = false;
            }
        }
        /// <summary>
        /// Each token must parse as one hex byte, so "0A ff 10" gives three bytes. Any bad or
        /// too-large token, such as "100", makes the whole result null.
        /// </summary>
        private static byte[]? GetHex(string s)
        {
            List<string> h = Utils.DivideCommand(s, " ", false);
            byte[] r = new byte[h.Count];
            try
            {
                for (int i = 0; i < h.Count; i++)
                {
                    r[i] = byte.Parse(h[i], System.Globalization.NumberStyles.HexNumber);
                }
                return r;
            }
            catch
            {
                return null;
            }
        }
    }
}
