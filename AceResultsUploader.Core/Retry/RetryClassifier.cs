using System.Net;

namespace AceResultsUploader.Core.Retry
{
    /// <summary>
    /// Temporary failures may be retried automatically; Permanent ones wait for the user to retry.
    /// </summary>
    public enum ErrorKind
    {
        Temporary,
        Permanent,
    }

    /// <summary>
    /// Pure logic — no I/O, no JSON. Decides whether a failure should be
    /// auto-retried (temporary) or only retryable by the user (permanent).
    /// Reviewers should be able to read these rules off this file in 10 seconds.
    /// </summary>
    public static class RetryClassifier
    {
        public static ErrorKind ClassifyHttpStatus(HttpStatusCode status)
        {
            // Casting keeps undefined status numbers intact, so the range checks below still apply
            // to codes the enum does not name.
            var code = (int)status;

            // 5xx server errors + a few transient 4xx (408 timeout, 429 rate-limit)
            // are worth retrying — they're not the uploader's fault.
            if (code >= 500 && code <= 599) return ErrorKind.Temporary;
            if (code is 408 or 429) return ErrorKind.Temporary;

            // 4xx auth/validation problems can't be fixed by retrying.
            // The user definitely needs to take some action (re-pair, contact admin).
            if (code is 400 or 401 or 403 or 404) return ErrorKind.Permanent;

            // Anything else we don't understand — play it safe and require user action.
            return ErrorKind.Permanent;
        }

        /// <summary>
        /// Every exception is treated as Temporary, whatever its type, so this never yields
        /// Permanent.
        /// </summary>
        public static ErrorKind ClassifyException(Exception ex)
        {
            // Network errors, DNS failures, timeouts, and the like.
            // Always worth retrying — the next cycle might succeed.
            return ErrorKind.Temporary;
        }

        /// <summary>
        /// Takes no input because a local parse or hash failure is always Permanent.
        /// </summary>
        public static ErrorKind ClassifyLocalParseFailure()
        {
            // Local JSON parse / hash failure. Always needs a human to look at it.
            return ErrorKind.Permanent;
        }
    }
}
