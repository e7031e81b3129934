/*
 * Encodes a space-separated command as an OSC message sent over UDP. The first token is the
 * address, and each later token becomes an int, else a float, else a string argument, so "7" is an
 * int and "7.5" a float. The address, type tag and strings are each null-terminated and padded to
 * a multiple of four bytes. If the first token has no leading slash, the command is marked not
 * well formatted and gets no packet.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace Wintermute
{
	[SupportedOSPlatform("windows")]
	internal class OscCommand : BaseUDPCommand
    {
        public OscCommand(string command, NetworkNode tonode)
        {
            Command = command;
            this.Node = tonode;
            WellFormatted = true;
            Tcp = false;
            AddCr = 0;
            string tags = ",";

            byte[] workpacket = new byte[2048];
            List<string> com = Utils.DivideCommand(command, " ", false);
            int addresslength = com[0].Length;
            // This always adds one to four bytes, so "/foo" (4 bytes) takes 8, which leaves room
            // for the terminating zero.
            addresslength += 4 - addresslength % 4;
            // The tag string is a comma plus one letter per argument, which is com.Count
            // characters. Two arguments give ",xx", padded to 4.
            int taglength = com.Count;
            taglength += 4 - taglength % 4;
            // Arguments are written after the address and tag regions. The tag letters are filled
            // in at the end, once all are known.
            int length = addresslength + taglength;
            if (com[0][..1] == "/")
            {
                Encoding.ASCII.GetBytes(com[0]).CopyTo(workpacket, 0);
                if (com.Count > 1)
                {
                    for (int i = 1; i < com.Count; i++)
                    {
                        if (int.TryParse(com[i], out int intR))
                        {
                            tags += "i";
                            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(workpacket.AsSpan(length, 4), intR);
                            length += 4;
                        }
                        else if (float.TryParse(com[i], out float floatR))
                        {
                            tags += "f";
                            System.Buffers.Binary.BinaryPrimitives.WriteSingleBigEndian(workpacket.AsSpan(length, 4), floatR);
                            length += 4;
                        }
                        else
                        {
                            tags += "s";
                            // Non-word characters are removed first, so "a-b" is sent as "ab".
                            string s = Regex.Replace(com[i], @"\W", "");
                            Encoding.ASCII.GetBytes(s).CopyTo(workpacket, length);
                            length += s.Length;
                            length += 4 - s.Length % 4;
                        }
                    }
                }
                Packet = new byte[length];
                Array.Copy(workpacket, Packet, length);
                // Tags are written into the zero-filled region reserved after the address, and its
                // trailing zeros serve as the terminator.
                Encoding.ASCII.GetBytes(tags).CopyTo(Packet, addresslength);
            }
            else
            {
                WellFormatted = false;
            }
        }
    }
}
