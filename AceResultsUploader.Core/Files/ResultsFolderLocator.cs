namespace AceResultsUploader.Core.Files
{
    /// <summary>
    /// Detects the typical ACE / Assetto Corsa EVO results folder so first-run setup can
    /// pre-fill it. Pure logic — no WinForms, no UI. Locator is given an optional
    /// userProfileOverride so tests can drive it without touching the real filesystem.
    /// </summary>
    public sealed class ResultsFolderLocator
    {
        /// <summary>
        /// Defaults to the real user profile; tests pass a fake root with the two delegates.
        /// </summary>
        private readonly string _userProfile;
        private readonly Func<string, bool> _directoryExists;
        private readonly Func<string, IEnumerable<string>> _enumerateFiles;

        public ResultsFolderLocator(string? userProfileOverride = null,
                                     Func<string, bool>? directoryExists = null,
                                     Func<string, IEnumerable<string>>? enumerateFiles = null)
        {
            _userProfile = userProfileOverride
                ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _directoryExists = directoryExists ?? Directory.Exists;
            // Only *.json at the top level counts; subfolders are not searched.
            _enumerateFiles = enumerateFiles ?? (dir => Directory.EnumerateFiles(dir, "*.json"));
        }

        /// <summary>
        /// Known candidate results folders in priority order. ACE saves to Saved Games/ACE/results
        /// on modern installs; older versions used Saved Games/Assetto Corsa EVO/results.
        /// </summary>
        public IReadOnlyList<string> CandidatePaths()
        {
            // Order is priority: the current ACE path first, then the two older EVO locations.
            return new[]
            {
                Path.Combine(_userProfile, "Saved Games", "ACE", "results"),
                Path.Combine(_userProfile, "Saved Games", "Assetto Corsa EVO", "results"),
                Path.Combine(_userProfile, "Documents", "Assetto Corsa EVO", "results"),
            };
        }

        /// <summary>First candidate that exists.</summary>
        public string? TryLocate()
        {
            // Existence alone decides; an empty folder still wins over a later candidate with
            // files.
            return CandidatePaths().FirstOrDefault(_directoryExists);
        }

        public bool LooksLikeResultsFolder(string path)
        {
            if (!_directoryExists(path)) return false;

            // Contains at least one JSON file — strong signal this is the ACE results dir,
            // and not just an empty Saved Games/ACE folder.
            try
            {
                // Any() stops at the first match, so large folders are not fully listed.
                return _enumerateFiles(path).Any();
            }
            catch (IOException)
            {
                // Read errors count as "not a results folder" instead of surfacing to the caller.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // Permission issues — caller falls back to manual entry.
                return false;
            }
        }
    }
}
