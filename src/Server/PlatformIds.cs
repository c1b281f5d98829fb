/*
 * Builds the id strings used for players: from a peer's socket host name, tagged as a Steam id
 * under the Steamworks backend, from the local platform user for the host, and prefixed names for
 * virtual characters.
 */
namespace SocialSystem.Server
{
    internal static class PlatformIds
    {
        public static string Of(ZNetPeer peer)
        {
            string name = peer.m_socket.GetHostName();
            Splatform.PlatformUserID id = ZNet.m_onlineBackend == OnlineBackendType.Steamworks
                ? new Splatform.PlatformUserID(new Splatform.Platform("Steam"), name)
                : new Splatform.PlatformUserID(name);
            return id.ToString();
        }

        /// <summary>
        /// Empty when no distribution platform or local user is available.
        /// </summary>
        public static string OfHost() => Splatform.PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID.ToString() ?? string.Empty;

        public static string OfVirtual(string name) => "Virtual_" + name;
    }
}
