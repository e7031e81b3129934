/*
 * Wraps one opened Stream Deck. The constructor opens the device by path. Only if it is connected
 * does it record the key count and subscribe to key and connection events. Key events are shifted
 * by KeyOffset, which Deck.Init sets, into a global index into Deck.StreamdeckNodes. There the
 * press state is stored and the node's key-down or key-up macro is started. CompareTo orders decks
 * by device path, so global key numbers stay stable across runs.
 */
using OpenMacroBoard.SDK;
using StreamDeckSharp;
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    class DeckInstance : IComparable<DeckInstance>
    {
        internal readonly IStreamDeckRefHandle Ref;
        internal IMacroBoard? deck;
        internal bool Attached;
        /// <summary>
        /// Static, so it is shared by every instance and holds the name of the last connected deck
        /// opened.
        /// </summary>
        internal static string? DeviceName;
        internal int KeyCount;
        internal int KeyOffset;
        internal DeckInstance(IStreamDeckRefHandle _ref)
        {
            Ref = _ref;
            deck = StreamDeck.OpenDevice(Ref.DevicePath);
            Attached = deck.IsConnected;
            if (Attached)
            {
                DeviceName = Ref.DeviceName;
                // A deck that is not connected keeps KeyCount 0, so it takes no key numbers in
                // Deck.Init.
                KeyCount = deck.Keys.Count;
                deck.KeyStateChanged += DeckHandleKeys;
                deck.ConnectionStateChanged += DeckHandleConnection;
            }
            else LogChannel.AddSystemLog("StreamDeck Init Failed", 0, "Deck");
        }
        private void DeckHandleKeys(object? e, OpenMacroBoard.SDK.KeyEventArgs k)
        {
            // Needs Deck.Init to have set KeyOffset and built StreamdeckNodes before any key event
            // arrives.
            int key = k.Key + KeyOffset;
            Deck.StreamdeckNodes[key].KeyDown = k.IsDown;
            if (k.IsDown && Deck.StreamdeckNodes[key].KeyDownMacro != null) Deck.StreamdeckNodes[key].KeyDownMacro?.Start();
            else if (!k.IsDown && Deck.StreamdeckNodes[key].KeyUpMacro != null) Deck.StreamdeckNodes[key].KeyUpMacro?.Start();
        }
        /// <summary>
        /// Feeds Deck.Attached, which needs every instance connected.
        /// </summary>
        void DeckHandleConnection(object? e, ConnectionEventArgs c) { Attached = c.NewConnectionState; }
        internal void Dispose() { deck?.Dispose(); }

        public int CompareTo(DeckInstance? other) // This method allows more than 1 StreamDeck to be present in the system
        {
            return Ref.DevicePath.CompareTo(other.Ref.DevicePath);
        }
    }
}
