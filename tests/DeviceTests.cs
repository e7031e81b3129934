/*
 * Drives MIDI and Stream Deck commands. MIDI ports are opened on the port named loopback, so what
 * the program sends comes back in. A MidiListener on that input queues each message's bytes, and
 * Next drains the queue until a message matches. Deck tests find the Stream Deck window among the
 * open forms and press its key PictureBoxes by raising their protected mouse methods. They then
 * check key images, logged macro messages and cues sent to the master.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using Commons.Music.Midi;
using Xunit;

namespace Wintermute.Tests
{
    /// <summary>MIDI and Stream Deck commands, through the loopback port and the virtual deck.</summary>
    public class DeviceTests
    {
        /// <summary>Listens on the loopback input, as a device on the far end of the cable.</summary>
        private sealed class MidiListener : IDisposable
        {
            /// <summary>
            /// .Result blocks until the input is open, so the listener is ready once construction
            /// returns.
            /// </summary>
            private readonly IMidiInput input = MidiAccessManager.Default.OpenInputAsync("loopback").Result;
            internal readonly ConcurrentQueue<byte[]> Messages = new();

            internal MidiListener()
            {
                // The handler may run on another thread, hence the concurrent queue.
                input.MessageReceived += (s, e) => Messages.Enqueue(e.Data);
            }

            /// <summary>
            /// Takes one message per poll and keeps it in found. Messages that fail the match are
            /// dropped, and the test fails after WaitFor's five seconds.
            /// </summary>
            internal byte[] Next(Func<byte[], bool> match)
            {
                byte[]? found = null;
                Assert.True(App.WaitFor(() => Messages.TryDequeue(out byte[]? m) && match(found = m)));
                return found!;
            }

            public void Dispose() => input.Dispose();
        }

        [Fact]
        public void MidiNoteStartsMidiInMacro()
        {
            App.Run("midi_list:");
            // The port list in the log includes loopback - Loopback.
            App.Run("midi_list: in");
            App.Run("midi_open: loopback");
            App.Run("midi_openin: keys|loopback");
            // The trigger on 1 60 is met by the note sent below on channel 1, note 60, which runs
            // the go macro's message.
            App.Run("midi_macrocreate: keys|go|on 1 60");
            App.Run("midi_macroadd: keys|go::message: hello");

            App.Run("midi_noteon: 1|60|100");

            Assert.True(App.Logged("User Message : hello"));
            Assert.Contains("loopback - Loopback", App.Log);
        }

        [Fact]
        public void MidiMessagesArriveAsBytes()
        {
            App.Run("midi_open: bytesout|loopback");
            using MidiListener device = new();

            App.Run("midi_noteon: bytesout|2|61|101");
            // Quarter frames (status F1) are skipped, since a timer attached to a loopback port
            // can send them. Worked: channel 2 gives status 0x90 plus 1, which is 0x91, followed
            // by note and velocity.
            Assert.Equal(new byte[] { 0x91, 61, 101 }, device.Next(m => m[0] != 0xF1));
            App.Run("midi_noteoff: bytesout|2|61|0");
            // Note off is 0x80 plus the same channel offset, which is 0x81.
            Assert.Equal(new byte[] { 0x81, 61, 0 }, device.Next(m => m[0] != 0xF1));
            App.Run("midi_sysex: bytesout|F0 7D 01 F7");
            // A system exclusive string goes out byte for byte.
            Assert.Equal(new byte[] { 0xF0, 0x7D, 0x01, 0xF7 }, device.Next(m => m[0] != 0xF1));
            App.Run("midi_lxmsc: bytesout|go|1.5|2");
            // Cue 1.5 and list 2 travel as ASCII with a zero byte between them, inside F0 and F7.
            // go is command byte 1 here, and all_off is 8 below.
            Assert.Equal(new byte[] { 0xF0, 0x7F, 1, 2, 1, 1, (byte)'1', (byte)'.', (byte)'5', 0, (byte)'2', 0xF7 }, device.Next(m => m[0] != 0xF1));
            App.Run("midi_lxmsc: bytesout|all_off|1|2");
            Assert.Equal(new byte[] { 0xF0, 0x7F, 1, 2, 1, 8, 0xF7 }, device.Next(m => m[0] != 0xF1));
        }

        [Fact]
        public void BadMidiMessagesAreRefused()
        {
            App.Run("midi_open: refuseout|loopback");

            App.Run("midi_sysex: refuseout|F0 80 F7 F7");
            App.Run("midi_lxmsc: refuseout|jump|1|2");
            // Channel 17 is beyond MIDI's sixteen channels, so it is refused.
            App.Run("midi_noteon: refuseout|17|60|100");
            // refuseout is an output port, so no input node is found for the macro.
            App.Run("midi_macrocreate: refuseout|bad|on 1 60");
            App.Run("midi_openin: nowhere|no such port");
            App.Run("midi_openin: wiggler|loopback");
            App.Run("midi_macrocreate: wiggler|go|wiggle 1");
            App.Run("midi_macrocreate: wiggler|p2|pgm 1 5 7");

            Assert.True(App.Logged("Error in SYSEX command - refuseout|F0 80 F7 F7"));
            Assert.Contains("Error in LX MSC command - refuseout|jump|1|2", App.Log);
            Assert.Contains("Error in Note on command - refuseout|17|60|100", App.Log);
            Assert.Contains("Couldn't find Midi in node to create Macro", App.Log);
            Assert.Contains("Midi In Port failed to open - no such port", App.Log);
            Assert.Contains("Bad midi trigger constructor - wiggle 1", App.Log);
            Assert.Contains("Bad midi trigger constructor - pgm 1 5 7", App.Log);
        }

        [Fact]
        public void AttachedTimerSendsQuarterFrames()
        {
            App.Run("midi_open: MtcPort|loopback");
            App.Run("midi_attachtimer: MtcPort|flow");
            using MidiListener device = new();

            App.Run("timer_start:");
            // A quarter frame's second byte carries the piece number in its high nibble. The first
            // frame taken is piece 0, and the next seven must run 1 to 7 in order.
            byte first = device.Next(m => m[0] == 0xF1 && m[1] >> 4 == 0)[1];
            byte[] pieces = Enumerable.Range(1, 7).Select(i => device.Next(m => m[0] == 0xF1)[1]).ToArray();
            // Stopped so the timer stops sending quarter frames into later tests.
            App.Run("timer_stop:");

            Assert.Equal(Enumerable.Range(1, 7), pieces.Select(b => b >> 4));
            Assert.Equal(0, first >> 4);
            Assert.Contains("flow will output MTC to MtcPort", App.Log);
        }

        /// <summary>
        /// The deck's window is the open form whose title starts with Stream Deck, read on the UI
        /// thread.
        /// </summary>
        private static Form DeckWindow => App.OnUi(() => Application.OpenForms.Cast<Form>().First(f => f.Text.StartsWith("Stream Deck")));

        /// <summary>
        /// Keys are PictureBoxes named key0, key1 and so on, placed directly on that form.
        /// </summary>
        private static PictureBox Key(int key) => (PictureBox)DeckWindow.Controls.Find("key" + key, false)[0];

        /// <summary>
        /// The pixel at (2, 2) is taken as the key's fill colour.
        /// </summary>
        private static Color KeyColour(int key) => App.OnUi(() => ((Bitmap)Key(key).Image).GetPixel(2, 2));

        /// <summary>
        /// A left button down and then up, so both the down and the up macros run.
        /// </summary>
        private static void Press(int key)
        {
            App.Raise(Key(key), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            App.Raise(Key(key), "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
        }

        [Fact]
        public void DeckKeysAreDrawnWithLabelsAndAliases()
        {
            // stopkey becomes a key name. Key 4 uses it, and key 5 uses the STOP label directly.
            App.Run("deck_makekey: stopkey|STOP");

            App.Run("deck_setkey: 3|GO|Green");
            App.Run("deck_setkey: 4|stopkey|Red");
            App.Run("deck_setkey: 5|STOP|Red");
            // Keys run from 0 to 14, so 15 is refused; the last assert expects nodes key 00 to key
            // 14.
            App.Run("deck_setkey: 15|GO|Green");

            Assert.True(App.WaitFor(() => App.OnUi(() => Key(3).Image != null && Key(4).Image != null)));
            Assert.Equal(Color.Green.ToArgb(), KeyColour(3).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), KeyColour(4).ToArgb());
            // Alias and label drawn in the same colour give one shared Image object.
            Assert.Same(App.OnUi(() => Key(5).Image), App.OnUi(() => Key(4).Image));
            Assert.Contains("Failed to set deck key 15", App.Log);
            Assert.Equal(Enumerable.Range(0, 15).Select(i => "key " + i.ToString("00")), Node.ShowNodes.Values.OfType<StreamdeckNode>().Select(n => n.Name.ToLower()).OrderBy(n => n));
        }

        [Fact]
        public void KeyPressStartsTheKeysMacro()
        {
            using Peer master = new(53000);
            App.Run("new_master: 127.0.0.1");
            App.Run("deck_macroadd: 7|down::message: key seven down");
            App.Run("deck_macroadd: 7|up|0::message: key seven up");

            Press(7);

            Assert.True(App.Logged("User Message : key seven down"));
            Assert.True(App.Logged("User Message : key seven up"));
            // Pressing key 7 also sends the deckKey7_down cue to the master.
            Assert.Contains("/cue/deckKey7_down/start", master.ReceiveContaining("deckKey7_down"));

            // Clearing every key also drops the default cues.
            App.Run("deck_macroclear:");
            // After the clear, a press logs nothing. The later message and the pause give any
            // output time to arrive, and only the first press's down line may remain.
            Press(7);
            App.Run("message: after the clear");
            Assert.True(App.Logged("User Message : after the clear"));
            Thread.Sleep(300);
            Assert.Equal(1, System.Text.RegularExpressions.Regex.Matches(App.Log, "User Message : key seven down").Count);
        }

        [Fact]
        public void DeckMacroClearEmptiesOneKey()
        {
            App.Run("deck_macroadd: 8|down::message: key eight down");
            App.Run("deck_macroadd: 8|up::message: key eight up");
            // Only key 8's down macro is cleared; its up macro still runs.
            App.Run("deck_macroclear: 8|down");
            // Key 20 is outside the keys' range.
            App.Run("deck_macroadd: 20|down::message: no such key");

            Press(8);

            Assert.True(App.Logged("User Message : key eight up"));
            Thread.Sleep(300);
            Assert.DoesNotContain("User Message : key eight down", App.Log);
            Assert.Contains("Deck key not in range to add to macro", App.Log);
        }
    }
}
