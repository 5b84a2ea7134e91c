// Stand-in for Netcode's named messages (CustomMessagingManager, FastBufferWriter/Reader, NetworkDelivery):
// values are written as little-endian bytes and a message reaches the handler registered in this process.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        /// <summary>
        /// Only this member is defined in this stub; Netcode's NetworkDelivery also has Unreliable,
        /// UnreliableSequenced, Reliable and ReliableFragmentedSequenced.
        /// </summary>
        ReliableSequenced = 3
    }

    public struct FastBufferWriter : IDisposable
    {
        // Shared by copies of the struct, as the real writer shares its native buffer.
        private sealed class Buffer
        {
            public byte[] Bytes;
            public int Position;
            public int MaxSize;
        }

        private Buffer _buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            size = Math.Max(size, 0);
            // The allocator argument is ignored in this stub and the bytes live in a managed
            // array, where Netcode's writer allocates native memory with that allocator.
            _buffer = new Buffer { Bytes = new byte[size], MaxSize = Math.Max(maxSize, size) };
        }

        // Unmanaged values (ints, floats, bools, ulongs, enums, Vector3...) as their raw bytes.
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Reserve(size);
            MemoryMarshal.Write(_buffer.Bytes.AsSpan(_buffer.Position, size), in value);
            _buffer.Position += size;
        }

        public void Dispose()
        {
            if (_buffer != null)
            {
                _buffer.Bytes = null;
            }
        }

        // The bytes written so far.
        internal byte[] WrittenBytes()
        {
            if (_buffer?.Bytes == null)
            {
                throw new ObjectDisposedException(nameof(FastBufferWriter));
            }
            return _buffer.Bytes.AsSpan(0, _buffer.Position).ToArray();
        }

        // Grows the buffer up to its maximum size, as the real writer does.
        private void Reserve(int size)
        {
            if (_buffer?.Bytes == null)
            {
                throw new ObjectDisposedException(nameof(FastBufferWriter));
            }
            int needed = _buffer.Position + size;
            if (needed <= _buffer.Bytes.Length)
            {
                return;
            }
            if (needed > _buffer.MaxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            int grown = Math.Min(_buffer.MaxSize, Math.Max(needed, _buffer.Bytes.Length * 2));
            Array.Resize(ref _buffer.Bytes, grown);
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Buffer
        {
            public byte[] Bytes;
            public int Position;
        }

        private readonly Buffer _buffer;

        internal FastBufferReader(byte[] bytes)
        {
            _buffer = new Buffer { Bytes = bytes };
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (_buffer.Position + size > _buffer.Bytes.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            value = MemoryMarshal.Read<T>(_buffer.Bytes.AsSpan(_buffer.Position, size));
            _buffer.Position += size;
        }

        public void Dispose()
        {
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        // Only the local client is connected here, so only a message to it arrives anywhere.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The networkDelivery argument is ignored in this stub; Netcode uses it to choose how
            // the message is sent through the transport.
            if (clientId == _manager.LocalClientId)
            {
                Deliver(messageName, messageStream);
            }
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // Neither the delivery mode nor the connected client list is used in this stub: only
            // this process's handler, if one is registered, gets the message.
            Deliver(messageName, messageStream);
        }

        // Host side (tests): a named message from another client arrives, as the transport hands it on.
        public void ReceiveNamedMessage(string messageName, ulong senderClientId, FastBufferWriter messageStream)
        {
            byte[] bytes = messageStream.WrittenBytes();
            if (_manager.IsConnectedClient && _handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                handler(senderClientId, new FastBufferReader(bytes));
            }
        }

        private void Deliver(string messageName, FastBufferWriter messageStream)
        {
            byte[] bytes = messageStream.WrittenBytes();
            if (_manager.IsConnectedClient && _handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                handler(_manager.LocalClientId, new FastBufferReader(bytes));
            }
        }
    }
}
