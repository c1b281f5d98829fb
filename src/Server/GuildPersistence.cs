using BepInEx.Bootstrap;

namespace SocialSystem.Server
{
    // Loads and saves the host's guild book, kept in the SocialSystem folder of the save data.
    internal static class GuildPersistence
    {
        // Another guilds mod; when it is installed, these guilds stay switched off.
        private const string SmoothbrainGuildsGuid = "org.bepinex.plugins.guilds";

        public static GuildStore Current { get; private set; }

        // Only the host (singleplayer included) keeps a guild book.
        public static void Load()
        {
            // Null on clients that are not the host, so they never load or save guilds.
            World world = ZNet.GetWorldIfIsHost();
            if (world == null)
                return;

            // Checked before any file is opened. With the other add-on installed, Current stays
            // null and nothing is ever saved.
            if (Chainloader.PluginInfos.ContainsKey(SmoothbrainGuildsGuid))
            {
                Plugin.Log.LogWarning("Smoothbrain's Guilds is installed; SocialSystem's guilds are switched off.");
                return;
            }

            string dataDirectory = System.IO.Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "SocialSystem");
            GuildStore store = new GuildStore(dataDirectory, world.m_name, world.m_uid);
            if (store.Load())
                Plugin.Log.LogInfo($"Loaded {store.Book.Guilds.Count} guild(s) from {store.RestoredFrom ?? store.FilePath}.");
            else
                Plugin.Log.LogWarning($"Could not read the guild file {store.FilePath} ({store.LoadError}). Guilds are off until the next start, "
                    + "and the file is left untouched (the last versions are kept next to it as .1 to .3).");
            // Set even when loading failed.
            Current = store;
        }

        // Guilds are saved together with the world.
        public static void OnWorldSaveStarted()
        {
            if (Current == null)
                return;
            // The server's world-save step runs before the file is written.
            SocialServer.Instance.OnWorldSave();
            Save(Current);
        }

        public static void SaveIfDue(float now) => Current?.SaveIfDue(now);

        public static void Unload()
        {
            // Saved before Current is dropped. If guilds were never loaded, nothing happens.
            if (Current != null)
                Save(Current);
            Current = null;
        }

        // A failed write is logged like a failed load; a book that was never loaded has no error to tell.
        private static void Save(GuildStore store)
        {
            if (!store.Save() && store.LastSaveError != null)
                Plugin.Log.LogWarning($"Could not save the guild file {store.FilePath} ({store.LastSaveError}).");
        }
    }
}
