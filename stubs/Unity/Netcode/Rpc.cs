// Stand-in for Netcode's RPC attributes and parameters: an RPC is a plain method call here, which is
// what a host sees, so the attributes only mark methods and the parameters carry the local client id (0).
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum SendTo
    {
        Owner,
        Server,
        NotServer,
        Everyone
    }

    public enum RpcInvokePermission
    {
        Everyone
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcInvokePermission InvokePermission;
        public bool RequireOwnership;

        public RpcAttribute(SendTo target)
        {
        }

        protected RpcAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : RpcAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : RpcAttribute
    {
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
}
