// Stands in for Jotunn.Managers.SynchronizationManager: whether the local player is an admin, and the event of a config synced from a server (this machine is the server, so nothing comes).
using System;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        // Raised when a server's synced settings have come; a server itself gets none.
        public static event EventHandler OnConfigurationSynchronized;

        public bool PlayerIsAdmin
        {
            get
            {
                var net = ZNet.instance;
                return net != null && net.IsServer();
            }
        }
    }
}
