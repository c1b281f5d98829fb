using System;
using System.IO;
using SocialSystem.Core.Guilds;

namespace SocialSystem.Server
{
    /// <summary>
    /// Keeps the persisted guild book in step with what is running on the server: loads the file
    /// once at boot, and writes it back at most once per <c>SaveDelaySeconds</c> when something
    /// has changed. Saving only on change means an idle dedicated server writes nothing at all.
    /// </summary>
    public sealed class GuildStore
    {
        /// <summary>
        /// Measured in the same clock as the `now` passed to MarkDirty and SaveIfDue. With a first
        /// change at 10.0 the write is due at 15.0.
        /// </summary>
        public const float SaveDelaySeconds = 5f;

        /// <summary>The file and this many numbered backups are kept.</summary>
        public const int KeptBackups = 3;

        private readonly string _directory;
        private readonly long _worldUid;

        private bool _dirty;
        private float _dirtySince;

        public GuildBook Book { get; private set; } = new GuildBook();

        public GuildStore(string directory, string worldName, long worldUid)
        {
            _directory = directory;
            _worldUid = worldUid;
            FilePath = Path.Combine(directory, worldName + ".guilds");
        }

        public string FilePath { get; }

        /// <summary>
        /// True once an attempt to load the file has been made and did not fail.
        ///
        /// A false value means <c>Book</c> is still an empty book and nothing else is right: loading
        /// failed, or nobody has loaded it yet. Saving in that state would overwrite a file that may
        /// only have failed to open this once, which is how a guild book is lost. Every save is
        /// refused until this is set.
        /// </summary>
        public bool Loaded { get; private set; }

        /// <summary>Why loading failed, when the file existed but could not be read.</summary>
        public string LoadError { get; private set; }

        /// <summary>The backup the book is running on now, when a newer version was unreadable.</summary>
        public string RestoredFrom { get; private set; }

        /// <summary>
        /// Why the last save failed, when it did. Cleared again by the next successful save.
        /// </summary>
        public string LastSaveError { get; private set; }

        /// <summary>
        /// Reads the book from disk. A file from another world is set aside rather than loaded: the
        /// guild ids in it would resolve to nothing, and the first save would delete it.
        ///
        /// When the current file will not read, the first backup is tried, so a power cut while
        /// writing the book costs the changes since the last write rather than everything.
        /// </summary>
        public bool Load()
        {
            Loaded = false;
            LoadError = null;
            RestoredFrom = null;
            Book = new GuildBook();

            // A missing file with a `.tmp` beside it means a save stopped after writing the
            // flushed temporary copy but before moving it into place, so that copy is newer than
            // `.1` and is tried first.
            string path = File.Exists(FilePath) ? FilePath : FirstExisting(FilePath + ".tmp", FilePath + ".1");
            if (path == null)
            {
                Loaded = true;
                return true;
            }

            try
            {
                if (!TryRead(path, out GuildBook book, out long storedUid))
                {
                    // A torn `.tmp` with neither the file nor a backup is a first save that never
                    // finished: nothing was kept yet, so the book starts empty.
                    if (path == FilePath + ".tmp" && !File.Exists(FilePath + ".1"))
                    {
                        Loaded = true;
                        return true;
                    }

                    // After the first choice fails, only the first backup is read. Older backups
                    // are never loaded here.
                    path = FirstExisting(FilePath + ".1");
                    if (path == null || !TryRead(path, out book, out storedUid))
                    {
                        throw new InvalidDataException("no readable version of the guild file");
                    }
                }

                // On a mismatch the files are moved aside and Book stays empty, but Loaded is
                // still set, so the next save starts a fresh book for this world.
                if (storedUid != _worldUid)
                {
                    // Kept, not deleted: both worlds can come back and the guilds go with the file.
                    KeepOtherWorld(storedUid);
                }
                else
                {
                    Book = book;
                    // Stays null when the main file itself was read.
                    RestoredFrom = path == FilePath ? null : path;
                }

                Loaded = true;
                return true;
            }
            catch (Exception exception) when (exception is InvalidDataException || exception is IOException || exception is UnauthorizedAccessException)
            {
                // Not Loaded, so every save is refused: writing now would replace the one thing that
                // was here with a file holding nothing but new guilds. Starting up without guilds is
                // the least bad of the options, and what it says is why it could not read.
                LoadError = exception.Message;
                // Loaded stays false and Book is the empty book made above. An IOException while
                // opening a file ends up here directly, without the backup being tried.
                return false;
            }
        }

        /// <summary>Starts the save clock if it is not already running, and remembers when.</summary>
        public void MarkDirty(float now)
        {
            // Only the first change sets the time, so a steady stream of changes still saves every
            // SaveDelaySeconds instead of postponing forever.
            if (!_dirty)
            {
                _dirty = true;
                _dirtySince = now;
            }
        }

        /// <summary>
        /// Writes the book back once <c>SaveDelaySeconds</c> have passed since the first unsaved change,
        /// so a burst of changes becomes one write. The delay restarts when a write fails, so a full
        /// disk is retried every few seconds rather than on every tick.
        /// </summary>
        public void SaveIfDue(float now)
        {
            // Save also returns false while not Loaded, so an unloaded store keeps resetting the
            // clock and never writes.
            if (_dirty && now - _dirtySince >= SaveDelaySeconds && !Save())
            {
                _dirtySince = now;
            }
        }

        /// <summary>
        /// Writes the book and leaves it dirty when that fails, so a later tick tries again. A guild
        /// changed since the last successful write is not lost just because the disk was full.
        /// </summary>
        public bool Save()
        {
            // Not loaded is not an empty book, it is a book nobody has looked at.
            if (!Loaded)
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(_directory);

                // Written beside the file and then moved over it, so a crash mid-write cannot leave
                // the only copy truncated halfway through.
                string temporary = FilePath + ".tmp";
                using (FileStream stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    GuildFile.Write(stream, Book, _worldUid);
                    // Flushed through to disk before the move, so the file that replaces the book
                    // is complete.
                    stream.Flush(true);
                }

                // Shifts the existing book and its backups down one, the last copy taking out the oldest.
                for (int number = KeptBackups; number >= 1; number--)
                {
                    string source = number == 1 ? FilePath : FilePath + "." + (number - 1);
                    string destination = FilePath + "." + number;
                    if (File.Exists(source))
                    {
                        // Deleted first because Move will not overwrite.
                        File.Delete(destination);
                        File.Move(source, destination);
                    }
                }

                // The book itself was moved to `.1` by the loop above, so nothing stands at
                // FilePath and this Move cannot collide.
                File.Move(temporary, FilePath);

                _dirty = false;
                LastSaveError = null;
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // The dirty time is left as it was. SaveIfDue is what restarts the delay after a
                // failure.
                _dirty = true;
                LastSaveError = exception.Message;
                return false;
            }
        }

        /// <summary>False when the file could not be parsed; a clean other-world book is not an error and reads true.</summary>
        private static bool TryRead(string path, out GuildBook book, out long worldUid)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    book = GuildFile.Read(stream, out worldUid);
                    return true;
                }
            }
            catch (InvalidDataException)
            {
                // Only parse failures are caught. I/O errors go up to Load and skip the backup
                // attempt.
                book = null;
                worldUid = 0;
                return false;
            }
        }

        /// <summary>
        /// Sets the file aside under a name that says whose it is. Both worlds can come back, and
        /// deleting either file would take its guilds with it.
        /// </summary>
        private void KeepOtherWorld(long storedUid)
        {
            // These suffixes are listed by hand for three backups. A change to KeptBackups needs
            // the same change here.
            foreach (string suffix in new[] { "", ".1", ".2", ".3", ".tmp" })
            {
                string path = FilePath + suffix;
                if (File.Exists(path))
                {
                    // FreeName keeps an earlier set-aside copy from the same world from being
                    // overwritten.
                    File.Move(path, FreeName(path + ".uid" + storedUid));
                }
            }
        }

        private static string FirstExisting(params string[] paths)
        {
            foreach (string path in paths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        private static string FreeName(string path)
        {
            string candidate = path;
            int suffix = 2;
            while (File.Exists(candidate))
            {
                // When "x.uid5" is taken this tries "x.uid5_2", then "x.uid5_3", and so on.
                candidate = path + "_" + suffix++;
            }

            return candidate;
        }
    }
}
