// Stand-in for Unity Netcode, which can't be had here: the network manager's state, set by whoever
// plays the game, named messages (each one sent is kept, and Deliver hands an incoming one to its
// handler as the network does on the receiving PC) and the byte buffers they travel in.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced = 1,
    }

    public sealed class NetworkManager
    {
        /// <summary>The host's own client id.</summary>
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton;

        public bool IsListening;
        public bool IsServer;
        public bool IsConnectedClient;
        public CustomMessagingManager CustomMessagingManager;
        public IReadOnlyList<ulong> ConnectedClientsIds = new List<ulong>();
    }

    public sealed class CustomMessagingManager
    {
        private readonly Dictionary<string, Action<ulong, FastBufferReader>> _handlers =
            new Dictionary<string, Action<ulong, FastBufferReader>>();

        /// <summary>Every message this PC sent, in order.</summary>
        public readonly List<(string Name, ulong ClientId, byte[] Bytes)> Sent = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, Action<ulong, FastBufferReader> handler)
            => _handlers[name] = handler;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
            => Sent.Add((name, clientId, messageStream.ToArray()));

        /// <summary>A message that reached this PC: handed to the handler registered for its
        /// name, if any.</summary>
        public void Deliver(string name, ulong senderClientId, byte[] bytes)
        {
            if (_handlers.TryGetValue(name, out var handler))
                handler(senderClientId, new FastBufferReader(bytes));
        }
    }

    /// <summary>Reads little-endian values; reading past the end throws.</summary>
    public sealed class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        public FastBufferReader(byte[] data) { _data = data; }

        public void ReadValueSafe(out int value)
        {
            Check(sizeof(int));
            value = BitConverter.ToInt32(_data, _position);
            _position += sizeof(int);
        }

        public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0)
        {
            Check(bytesToRead);
            Array.Copy(_data, _position, value, offset, bytesToRead);
            _position += bytesToRead;
        }

        private void Check(int bytes)
        {
            if (_position + bytes > _data.Length)
                throw new OverflowException("Reading past the end of the buffer");
        }
    }

    /// <summary>Writes little-endian values into a buffer of a fixed size; writing past it
    /// throws.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        public FastBufferWriter(int size, Allocator allocator) { _data = new byte[size]; }

        public void WriteValueSafe(int value) => WriteBytesSafe(BitConverter.GetBytes(value));

        public void WriteBytesSafe(byte[] value)
        {
            if (_position + value.Length > _data.Length)
                throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(value, 0, _data, _position, value.Length);
            _position += value.Length;
        }

        internal byte[] ToArray() => _data.AsSpan(0, _position).ToArray();

        public void Dispose() { }
    }
}
