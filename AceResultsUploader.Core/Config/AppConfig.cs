namespace AceResultsUploader.Core.Config
{
    /// <summary>
    /// User-facing configuration. Persisted as JSON at %APPDATA%\ACEResultsUploader\config.json.
    /// </summary>
    public sealed class AppConfig
    {
        /// <summary>Path to the ACE result-json plugin's destination directory.</summary>
        public string? ResultsFolder { get; set; }

        /// <summary>Install token saved by Settings.</summary>
        public string? InstallToken { get; set; }

        /// <summary>User id paired with this install token. Informational; the upload token is the source of truth.</summary>
        public string? UserId { get; set; }

        /// <summary>Display name shown by the leaderboard / device pairing UI.</summary>
        public string? DeviceName { get; set; }

        /// <summary>Optional override of the public API base URL — defaults to the deployed worker.</summary>
        public string ApiBaseUrl { get; set; } = "https://results-import.example";

        /// <summary>Landing/leaderboard URL — shown in the UI so the driver and leader can verify the same page.</summary>
        public string LeaderboardUrl { get; set; } = "https://leaderboard.example";

        /// <summary>Whether the app should launch on login.</summary>
        public bool StartWithWindows { get; set; } = true;

        /// <summary>
        /// Both token and user id must be non-blank; whitespace-only counts as missing.
        /// </summary>
        public bool IsEnrolled => !string.IsNullOrWhiteSpace(InstallToken) && !string.IsNullOrWhiteSpace(UserId);
        /// <summary>
        /// Configured also needs a results folder, though its existence is not checked here.
        /// </summary>
        public bool IsConfigured => IsEnrolled && !string.IsNullOrWhiteSpace(ResultsFolder);
    }
}
