// Stand-in for Unity Netcode's named messages (the package is not available here): FastBufferWriter and
// FastBufferReader write and read real bytes; a named message sent to this machine (the host, the only
// client) reaches the handler registered here at once, reading a copy of the bytes that were written.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        sealed class Buffer
        {
            public byte[] Data;
            public int Length;
            public int MaxSize;
        }

        readonly Buffer buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            // The allocator is ignored: the bytes live in a managed array, so Dispose frees
            // nothing, where the package's writer holds native memory that Dispose releases.
            buffer = new Buffer { Data = new byte[Math.Max(size, 0)], MaxSize = Math.Max(size, maxSize) };
        }

        internal byte[] ToArray() { var a = new byte[buffer.Length]; Array.Copy(buffer.Data, a, buffer.Length); return a; }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int n = sizeof(T);
            if (buffer.Length + n > buffer.MaxSize) throw new OverflowException("Writing past the end of the buffer");
            if (buffer.Length + n > buffer.Data.Length) Array.Resize(ref buffer.Data, Math.Min(buffer.MaxSize, Math.Max(buffer.Length + n, buffer.Data.Length * 2)));
            T v = value;
            MemoryMarshal.Write(new Span<byte>(buffer.Data, buffer.Length, n), ref v);
            buffer.Length += n;
        }

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        sealed class Cursor
        {
            public byte[] Data;
            public int Position;
        }

        readonly Cursor cursor;

        internal FastBufferReader(byte[] data) { cursor = new Cursor { Data = data }; }

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int n = sizeof(T);
            if (cursor.Position + n > cursor.Data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(cursor.Data, cursor.Position, n));
            cursor.Position += n;
        }

        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        /// <summary>Every named message sent (false) and handled (true), for a host program that counts them.</summary>
        public static event Action<string, bool> MessageSeen;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => SendNamedMessage(messageName, manager.ConnectedClientsIds, messageStream, networkDelivery);

        /// <summary>
        /// The delivery mode is ignored here, where the package hands it to the transport to choose
        /// the channel.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            MessageSeen?.Invoke(messageName, false);
            if (clientId == manager.LocalClientId) Deliver(messageName, messageStream);
        }

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            MessageSeen?.Invoke(messageName, false);
            foreach (var id in clientIds)
                if (id == manager.LocalClientId) { Deliver(messageName, messageStream); return; }
        }

        // The only other end is this machine: its handler reads the bytes as a receiver would.
        void Deliver(string name, FastBufferWriter stream)
        {
            if (!handlers.TryGetValue(name, out var handler)) return;
            MessageSeen?.Invoke(name, true);
            handler(manager.LocalClientId, new FastBufferReader(stream.ToArray()));
        }
    }
}
