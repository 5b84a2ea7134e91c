// Stand-in for Netcode's NetworkVariable<T>: keeps its value and fires OnValueChanged when it changes.
// In one process the server's write is what every peer reads, so nothing is sent.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    public abstract class NetworkVariableBase
    {
        internal readonly NetworkVariableReadPermission ReadPerm;
        internal readonly NetworkVariableWritePermission WritePerm;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        private T _value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            _value = value;
        }

        public virtual T Value
        {
            get => _value;
            set
            {
                // This stub never checks WritePerm, so any peer may set the value; Netcode refuses
                // a write from a peer without write permission.
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
