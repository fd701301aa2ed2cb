// Stand-in for MiniRpcLib, the game's mod networking library, which is not on this machine. This process
// is the host: a call to the server runs here, with the local user as sender, while NetworkServer.active;
// a call to a client runs here when that client is the local user. A call bound for another process is
// kept in SentElsewhere, in the order sent.
using System.Collections.Generic;
using System.Linq;
using MiniRpcLib.Action;
using RoR2;
using UnityEngine.Networking;

namespace MiniRpcLib
{
    public enum Target { Server, Client }

    public static class MiniRpc
    {
        public static readonly List<(NetworkUser target, object argument)> SentElsewhere = new List<(NetworkUser, object)>();

        public static MiniRpcInstance CreateInstance(string modGuid) => new MiniRpcInstance();
    }

    public class MiniRpcInstance
    {
        public IRpcAction<T> RegisterAction<T>(Target target, System.Action<NetworkUser, T> action) => new RpcAction<T>(target, action);

        class RpcAction<T> : IRpcAction<T>
        {
            readonly Target destination;
            readonly System.Action<NetworkUser, T> action;

            public RpcAction(Target target, System.Action<NetworkUser, T> action)
            {
                destination = target;
                this.action = action;
            }

            public void Invoke(T argument, NetworkUser target = null)
            {
                var local = NetworkUser.readOnlyInstancesList.FirstOrDefault(user => user.isLocalPlayer);
                if (destination == Target.Server ? NetworkServer.active : target == local)
                    action(local, argument);
                else
                    MiniRpc.SentElsewhere.Add((target, argument));
            }
        }
    }
}

namespace MiniRpcLib.Action
{
    public interface IRpcAction<T>
    {
        void Invoke(T argument, NetworkUser target = null);
    }
}
