// Stand-in for the StreamDeckSharp and OpenMacroBoard.SDK packages, which the registry here does
// not serve, and for the Stream Deck device behind them. It offers one virtual deck of 15 keys
// (5 by 3, 72 by 72 pixels) in a small window of its own: a key shows the image last set on it,
// pressing a key with the mouse raises KeyStateChanged down and letting go raises it up, and
// closing the window disconnects the deck. Only the members that Wintermute calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using OpenMacroBoard.SDK;

namespace OpenMacroBoard.SDK
{
    public class KeyBitmap
    {
        internal readonly Bitmap Image;

        private KeyBitmap(Bitmap image)
        {
            Image = image;
        }

        public static KeyBitmapFactory Create { get; } = new();

        public class KeyBitmapFactory
        {
            public KeyBitmap FromBitmap(Bitmap bitmap) => new(new Bitmap(bitmap));
        }
    }

    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(int key, bool isDown)
        {
            Key = key;
            IsDown = isDown;
        }

        public int Key { get; }
        public bool IsDown { get; }
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(bool newConnectionState)
        {
            NewConnectionState = newConnectionState;
        }

        public bool NewConnectionState { get; }
    }

    public interface IMacroBoard : IDisposable
    {
        bool IsConnected { get; }
        IReadOnlyList<Rectangle> Keys { get; }
        event EventHandler<KeyEventArgs> KeyStateChanged;
        event EventHandler<ConnectionEventArgs> ConnectionStateChanged;
        void SetKeyBitmap(int keyId, KeyBitmap bitmapData);
    }
}

namespace StreamDeckSharp
{
    public interface IStreamDeckRefHandle
    {
        string DevicePath { get; }
        string DeviceName { get; }
    }

    public static class StreamDeck
    {
        private class VirtualDeckHandle : IStreamDeckRefHandle
        {
            public string DevicePath => "virtual-deck-0";
            public string DeviceName => "Virtual Stream Deck";
        }

        public static IEnumerable<IStreamDeckRefHandle> EnumerateDevices()
        {
            yield return new VirtualDeckHandle();
        }

        /// <summary>
        /// Opens the deck's window on the calling thread, which must run a message loop.
        /// </summary>
        public static IMacroBoard OpenDevice(string devicePath)
        {
            VirtualDeck deck = new(devicePath);
            deck.Show();
            return deck;
        }
    }

    internal class VirtualDeck : Form, IMacroBoard
    {
        private const int Columns = 5, Rows = 3, KeySize = 72, Gap = 8;
        private readonly List<PictureBox> keyBoxes = new();
        private readonly List<Rectangle> keys = new();

        public VirtualDeck(string devicePath)
        {
            Text = "Stream Deck (virtual) " + devicePath;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            BackColor = Color.Black;
            ClientSize = new Size(Columns * (KeySize + Gap) + Gap, Rows * (KeySize + Gap) + Gap);
            for (int i = 0; i < Columns * Rows; i++)
            {
                Rectangle r = new(Gap + i % Columns * (KeySize + Gap), Gap + i / Columns * (KeySize + Gap), KeySize, KeySize);
                int key = i;
                PictureBox box = new() { Bounds = r, BackColor = Color.DimGray, Name = "key" + i };
                box.MouseDown += (s, e) => KeyStateChanged?.Invoke(this, new OpenMacroBoard.SDK.KeyEventArgs(key, true));
                box.MouseUp += (s, e) => KeyStateChanged?.Invoke(this, new OpenMacroBoard.SDK.KeyEventArgs(key, false));
                keys.Add(r);
                keyBoxes.Add(box);
                Controls.Add(box);
            }
            FormClosed += (s, e) => ConnectionStateChanged?.Invoke(this, new ConnectionEventArgs(false));
        }

        public bool IsConnected => !IsDisposed;

        public IReadOnlyList<Rectangle> Keys => keys;

        public event EventHandler<OpenMacroBoard.SDK.KeyEventArgs>? KeyStateChanged;

        public event EventHandler<ConnectionEventArgs>? ConnectionStateChanged;

        public void SetKeyBitmap(int keyId, KeyBitmap bitmapData)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetKeyBitmap(keyId, bitmapData)));
                return;
            }
            keyBoxes[keyId].Image = bitmapData.Image;
        }
    }
}
