/*
 * Parses a text description such as "cc 2 7" into a MIDI message pattern with a per-byte mask,
 * then tests incoming messages against it by comparing only the masked bits. Fields that were not
 * given stay unmasked and match anything. Healthy records whether parsing succeeded, and MidiType
 * and Descriptor turn the pattern back into readable text.
 */
using System;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal class MidiTrigger
    {
        internal byte[]? Data;
        internal byte[]? Bitmask;

        internal readonly bool Healthy;

        /// <summary>
        /// A byte whose mask is zero is skipped, so a trigger with only a type matches any channel
        /// and data. For "cc 2 7", the first two bytes must equal 0xB1 and 7, and the third is
        /// ignored.
        /// </summary>
        public bool Equals(byte[] input)
        {
            if (Data == null)
            {
                return false;
            }

            if ((Data[0] & Bitmask[0]) != (input[0] & Bitmask[0]))
            {
                    return false;
            }
        
            if (Bitmask[1] != 0)
            {
                if (input.Length < 2)
                {
                    return false;
                }
                if ((Data[1] & Bitmask[1]) != (input[1] & Bitmask[1]))
                {
                    return false;
                }
            }

            if (Bitmask[2] != 0)
            {
                if (input.Length < 3)
                {
                    return false;
                }
                if ((Data[2] & Bitmask[2]) != (input[2] & Bitmask[2]))
                {
                    return false;
                }
            }
            return true;
        }

        public MidiTrigger(string constructor)
        {
            Healthy = true;

            //Set up defaults
            Bitmask = new byte[3] { 0xF0, 0x00, 0x00 };
            // Arguments are separated by spaces: a type, then optional channel, data1 and data2.
            // None, or more than four, leaves the trigger unhealthy with Data null.
            System.Collections.Generic.List<string> args = Utils.DivideCommand(constructor, " ", false);
            if (args.Count < 1 || args.Count > 4)
            {
                Healthy = false;
                return;
            }
            
            string type = args[0].ToLower();
            // Type matching is by substring in this order, so "control" is taken as CC before the
            // "on" test can see it.
            if (type.Contains("cc") || type.Contains("control"))
            {
                Data = new byte[3] { 0xB0, 0x00, 0x00 };
            }
            else if (type.Contains("pgm") || type.Contains("program"))
            {
                // Program change has only two bytes, so a data2 argument leaves it unhealthy.
                Data = new byte[2] { 0xC0, 0x00 };
            }
            else if (type.Contains("on"))
            {
                Data = new byte[3] { 0x90, 0x00, 0x00 };
            }
            else if (type.Contains("off"))
            {
                Data = new byte[3] { 0x80, 0x00, 0x00 };
            }
            else
            {
                Healthy = false;
                return;
            }

            if (args.Count >= 2)
            {
                // Channels 1 to 16 are stored as 0 to 15 in the low nibble, and the mask widens to
                // require that exact channel; for example, channel 2 turns 0xB0 into 0xB1.
                if (Int32.TryParse(args[1], out int channel) && channel > 0 && channel <= 16)
                {
                    byte chan = (byte)(channel - 1);
                    Data[0] = (byte)((Data[0] & 0xF0) | (chan & 0x0F));
                    Bitmask[0] |= 0x0F;
                }
                else
                {
                    Healthy = false;
                    return;
                }
            }

            if (args.Count >= 3)
            {
                // Data bytes accept only 0 to 127, and a value that is given must then match
                // exactly.
                if (Int32.TryParse(args[2], out int data1) && data1 >= 0 && data1 < 128)
                {
                    Data[1] = (byte)data1;
                    Bitmask[1] |= 0xFF;
                }
                else
                {
                    Healthy = false;
                    return;
                }
            }

            if (args.Count == 4)
            {
                if (Int32.TryParse(args[3], out int data2) && data2 >= 0 && data2 < 128 && Data.Length == 3)
                {
                    Data[2] = (byte)data2;
                    Bitmask[2] |= 0xFF;
                }
                else
                {
                    Healthy = false;
                    return;
                }
            }
             
            return;
        }

        internal string MidiType
        {
            get
            {
                // Data is null when the argument count or the type was rejected.
                if (Data == null)
                    return "Broken";

                return (Data[0] & 0xF0) switch
                {
                    0x80 => "Note Off",
                    0x90 => "Note On",
                    0xB0 => "CC",
                    0xC0 => "Pgm",
                    _ => "Broken",
                };
            }
        }

        internal int MidiChannel => (Data[0] & 0x0F) + 1;

        internal string Descriptor
        {
            get
            {
                string descriptor = MidiType;
                // Only fields that were given appear, so "cc 2 7" reads "CC ch2 7" and a bare "on"
                // reads "Note On".
                if ((Bitmask[0] & 0x0F) != 0)
                {
                    descriptor += " ch" + MidiChannel.ToString();
                }
                if (Bitmask[1] != 0)
                {
                    descriptor += " " + Data[1].ToString();
                }
                if (Bitmask[2] != 0)
                {
                    descriptor += " " + Data[2].ToString();
                }
                return descriptor;
            }
        }

    }
}
