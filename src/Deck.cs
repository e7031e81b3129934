/*
 * Joins every attached Stream Deck into one flat range of key numbers. Init opens each device as a
 * DeckInstance, sorts them by device path, gives each a starting offset equal to the key count of
 * the decks before it, and then builds one StreamdeckNode per key. SetKey draws text centred on a
 * 72x72 bitmap in a named colour, caches that bitmap by text and colour, and sends it to the deck
 * whose offset range holds the key. Init must run before SetKey, Attached or Dispose, because they
 * all use the instance list that Init creates.
 */
using OpenMacroBoard.SDK;
using StreamDeckSharp;
using System.Drawing;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal static class Deck
    {
        /// <summary>
        /// The same 72x72 box as the bitmap drawn in SetKey, so keyformat centres text on the whole
        /// key face.
        /// </summary>
        private static readonly RectangleF keybox = new(0, 0, 72, 72);
        private static readonly StringFormat keyformat = new() { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Center };
        private static readonly Font smallFont = new(FontFamily.GenericMonospace, 12);
        private static readonly Font mediumFont = new(FontFamily.GenericMonospace, 18);
        private static readonly Font largeFont = new(FontFamily.GenericMonospace, 36);
        /// <summary>
        /// Keyed by drawn text plus the upper-cased colour name, as "Go:RED". Entries are never
        /// removed, so each text and colour pair is drawn only once.
        /// </summary>
        private static readonly Dictionary<string, KeyBitmap> renderedKeys = new();

        /// <summary>
        /// Indexed by global key number. DeckInstance event handlers reach a node by adding their
        /// deck's KeyOffset to the local key.
        /// </summary>
        internal static StreamdeckNode[] StreamdeckNodes;
        /// <summary>
        /// Maps the text passed to SetKey to the text actually drawn on the key.
        /// </summary>
        internal static Dictionary<string, string> AliasedKeys = new();

        private static List<DeckInstance> Instances;
        private static int TotalKeys;

        internal static void BuildDeckVirtualNodes()       // Populate array
        {
            StreamdeckNodes = new StreamdeckNode[TotalKeys];
            for (int i = 0; i < TotalKeys; i++)
            {
                StreamdeckNodes[i] = new StreamdeckNode(i);
                // TryAdd leaves any node already registered under the same lower-cased name in
                // place.
                Node.ShowNodes.TryAdd(StreamdeckNodes[i].Name.ToLower(),StreamdeckNodes[i]);
            }
        }
        internal static bool Init()
        {
            try
            {
                Instances = new List<DeckInstance>();
                // Returns with Instances empty, so Attached reads false and Dispose does nothing.
                if (!StreamDeck.EnumerateDevices().Any()) return false;         // If no decks attached, don't even bother trying
                foreach (IStreamDeckRefHandle reference in StreamDeck.EnumerateDevices()) Instances.Add(new DeckInstance(reference));
                // Sort by device path
                Instances.Sort();
                // 1st deck starts at 0
                // 2nd deck starts after 1st ends
                // 3rd deck starts after 2nd ends
                // etc
                TotalKeys = 0;
                // For example, decks of 15 and 32 keys get offsets 0 and 15, and TotalKeys becomes
                // 47.
                foreach (DeckInstance instance in Instances)
                {
                    instance.KeyOffset = TotalKeys;
                    TotalKeys += instance.KeyCount;
                }
                BuildDeckVirtualNodes();
                return true;
            }
            catch
            {
                // Any exception while opening or numbering decks is logged and reported as a false
                // return.
                LogChannel.AddSystemLog("StreamDeck Init Failed", 0, "Deck");
                return false;
            }
        }
        internal static void Dispose()
        {
            foreach (DeckInstance deck in Instances) deck.Dispose();
        }
        internal static bool SetKey(int key, string text, string colour)
        {
            try
            {
                // First, get the color from its english name, if invalid we don't set it
                Color keyColour = Color.FromName(colour);
                // Color.FromName gives a zero ARGB value for a name it doesn't know. Such colours
                // are rejected, as are keys at or past TotalKeys.
                if (keyColour.ToArgb() == 0 || key >= TotalKeys) return false;

                // Test if alias
                if (AliasedKeys.TryGetValue(text, out string? value)) text = value;

                // Next see if we have this render cached
                string renderKey = text + ":" + colour.ToUpper();
                if (!renderedKeys.TryGetValue(renderKey, out KeyBitmap? keyBitmap))
                {
                    using Bitmap bmp = new(72, 72, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using Graphics g = Graphics.FromImage(bmp);
                    g.Clear(Color.FromName(colour));
                    // Font size depends on text length: one character uses 36pt, two to four use
                    // 18pt, and longer text uses 12pt. So "OK" is drawn at 18pt.
                    if (text.Length <= 1) g.DrawString(text, largeFont, Brushes.Black, keybox, keyformat);
                    else if (text.Length <= 4) g.DrawString(text, mediumFont, Brushes.Black, keybox, keyformat);
                    else g.DrawString(text, smallFont, Brushes.Black, keybox, keyformat);

                    keyBitmap = KeyBitmap.Create.FromBitmap(bmp);
                    renderedKeys.Add(renderKey, keyBitmap);
                }
                // Tell the deck instance holding this key to update it
                int offset = 0;
                foreach (DeckInstance deck in Instances)
                {
                    // With decks of 15 and 32 keys, key 20 misses the first range (0 to 14).
                    // Offset then becomes 15, and 20 falls in 15 to 46, so the second deck gets
                    // local key 5.
                    if (key >= offset && key < (offset + deck.KeyCount))
                        deck.deck.SetKeyBitmap(key - offset, keyBitmap);
                    offset += deck.KeyCount;
                }
                return true;
            }
            catch
            {
                LogChannel.AddSystemLog("Error setting deck key " + key.ToString(), 0, "Deck");
                return false;
            }
        }
        internal static bool Attached
        {
            get
            {
                // True only when at least one deck was found and every deck last reported itself
                // connected.
                bool attached = Instances.Count > 0;
                foreach (DeckInstance instance in Instances) attached &= instance.Attached;
                return attached;
            }
        }
    }
}
