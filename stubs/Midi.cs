// Stand-in for the managed-midi package (namespace Commons.Music.Midi), which the registry here
// does not serve, and for the MIDI devices behind it. It offers one loopback port, listed as an
// input and as an output and named "Loopback": what is sent to an open output is raised, as a
// copy, on every open input. Only the members that Wintermute calls are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Commons.Music.Midi
{
    public enum MidiPortConnectionState
    {
        Open,
        Closed,
    }

    public interface IMidiPortDetails
    {
        string Id { get; }
        string Name { get; }
    }

    public interface IMidiPort : IDisposable
    {
        MidiPortConnectionState Connection { get; }
        Task CloseAsync();
    }

    public interface IMidiInput : IMidiPort
    {
        event EventHandler<MidiReceivedEventArgs> MessageReceived;
    }

    public interface IMidiOutput : IMidiPort
    {
        void Send(byte[] mevent, int offset, int length, long timestamp);
    }

    public interface IMidiAccess
    {
        IEnumerable<IMidiPortDetails> Inputs { get; }
        IEnumerable<IMidiPortDetails> Outputs { get; }
        Task<IMidiInput> OpenInputAsync(string portId);
        Task<IMidiOutput> OpenOutputAsync(string portId);
    }

    public class MidiReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    public static class MidiAccessManager
    {
        /// <summary>
        /// Default here is a loopback access with one port whose id is "loopback", unlike
        /// managed-midi, where Default reaches the platform's MIDI devices.
        /// </summary>
        public static IMidiAccess Default { get; } = new LoopbackAccess();
    }

    internal class LoopbackPortDetails : IMidiPortDetails
    {
        public string Id => "loopback";
        public string Name => "Loopback";
    }

    internal class LoopbackAccess : IMidiAccess
    {
        private static readonly IMidiPortDetails port = new LoopbackPortDetails();
        private readonly List<LoopbackInput> openInputs = new();

        public IEnumerable<IMidiPortDetails> Inputs => new[] { port };
        public IEnumerable<IMidiPortDetails> Outputs => new[] { port };

        public Task<IMidiInput> OpenInputAsync(string portId)
        {
            Check(portId);
            LoopbackInput input = new(this);
            lock (openInputs) openInputs.Add(input);
            return Task.FromResult<IMidiInput>(input);
        }

        public Task<IMidiOutput> OpenOutputAsync(string portId)
        {
            Check(portId);
            return Task.FromResult<IMidiOutput>(new LoopbackOutput(this));
        }

        private static void Check(string portId)
        {
            if (portId != port.Id) throw new ArgumentException("No MIDI port with id " + portId);
        }

        internal void Deliver(byte[] message)
        {
            LoopbackInput[] inputs;
            lock (openInputs) inputs = openInputs.ToArray();
            foreach (LoopbackInput input in inputs) input.Raise((byte[])message.Clone());
        }

        internal void Closed(LoopbackInput input)
        {
            lock (openInputs) openInputs.Remove(input);
        }
    }

    internal abstract class LoopbackPort : IMidiPort
    {
        protected readonly LoopbackAccess Access;

        protected LoopbackPort(LoopbackAccess access)
        {
            Access = access;
        }

        public MidiPortConnectionState Connection { get; private set; } = MidiPortConnectionState.Open;

        public virtual Task CloseAsync()
        {
            Connection = MidiPortConnectionState.Closed;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            CloseAsync();
        }
    }

    internal class LoopbackInput : LoopbackPort, IMidiInput
    {
        public LoopbackInput(LoopbackAccess access) : base(access)
        {
        }

        public event EventHandler<MidiReceivedEventArgs>? MessageReceived;

        internal void Raise(byte[] data)
        {
            MessageReceived?.Invoke(this, new MidiReceivedEventArgs { Data = data });
        }

        public override Task CloseAsync()
        {
            Access.Closed(this);
            return base.CloseAsync();
        }
    }

    internal class LoopbackOutput : LoopbackPort, IMidiOutput
    {
        public LoopbackOutput(LoopbackAccess access) : base(access)
        {
        }

        public void Send(byte[] mevent, int offset, int length, long timestamp)
        {
            if (Connection != MidiPortConnectionState.Open) throw new InvalidOperationException("MIDI output is closed");
            // The bytes are not sent to any device. A copy of them goes to each input that is open
            // on the same access.
            Access.Deliver(mevent.Skip(offset).Take(length).ToArray());
        }
    }
}
