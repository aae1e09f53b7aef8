/*
 * Pins the fixed rules the uploader depends on: the retry delay steps, which HTTP statuses count
 * as temporary, how a queue id is made from a path, when a file counts as readable, and how the
 * results folder is found and checked.
 */
using System.Net;
using AceResultsUploader.Core.Files;
using AceResultsUploader.Core.Models;
using AceResultsUploader.Core.Retry;

namespace AceResultsUploader.Tests;

public class RulesTests
{
    /// <summary>
    /// A count at or below 0 gives the first 5 s step, then 15 s, 1 min, 5 min and 30 min, and from
    /// 5 attempts on it stays at the one-hour cap.
    /// </summary>
    [Theory]
    [InlineData(-1, 5)]
    [InlineData(0, 5)]
    [InlineData(1, 15)]
    [InlineData(2, 60)]
    [InlineData(3, 300)]
    [InlineData(4, 1800)]
    [InlineData(5, 3600)]
    [InlineData(40, 3600)]
    public void BackoffSteps(int attemptsAlreadyMade, int seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), BackoffCalculator.DelayFor(attemptsAlreadyMade));
    }

    /// <summary>
    /// Any 5xx, 408 and 429 are worth retrying; other 4xx codes and 600, which lies outside 5xx,
    /// are permanent.
    /// </summary>
    [Theory]
    [InlineData(500, ErrorKind.Temporary)]
    [InlineData(599, ErrorKind.Temporary)]
    [InlineData(408, ErrorKind.Temporary)]
    [InlineData(429, ErrorKind.Temporary)]
    [InlineData(400, ErrorKind.Permanent)]
    [InlineData(404, ErrorKind.Permanent)]
    [InlineData(418, ErrorKind.Permanent)]
    [InlineData(600, ErrorKind.Permanent)]
    public void HttpStatusClassification(int status, ErrorKind kind)
    {
        Assert.Equal(kind, RetryClassifier.ClassifyHttpStatus((HttpStatusCode)status));
    }

    [Fact]
    public void QueueIdFoldsSlashesAndCase()
    {
        // The id ignores surrounding spaces, letter case and the slash direction, and is 24
        // lowercase hex characters.
        var id = QueueItem.MakeId("C:/Results/Race.json");

        Assert.Equal(id, QueueItem.MakeId(@" c:\results\race.JSON "));
        Assert.Matches("^[0-9a-f]{24}$", id);
        Assert.NotEqual(id, QueueItem.MakeId("C:/Results/Race2.json"));
    }

    [Fact]
    public async Task StabilityCheckerReadsWrittenFilesAndGivesNullForMissingOnes()
    {
        var path = Path.Combine(Temp.Dir(), "race.json");
        // Short waits keep the test fast; the exact meaning of the arguments does not matter to
        // this check.
        var checker = new FileStabilityChecker(TimeSpan.FromMilliseconds(10), 2, TimeSpan.FromMilliseconds(10));

        // A file that does not exist gives null rather than an exception.
        Assert.Null(await checker.WaitAndReadAsync(path));
        File.WriteAllText(path, "{\"laps\":3}");
        Assert.Equal("{\"laps\":3}", await checker.WaitAndReadAsync(path));
    }

    [Fact]
    public void LocatorTakesTheFirstExistingCandidate()
    {
        var profile = Temp.Dir();
        var locator = new ResultsFolderLocator(profile);
        var candidates = locator.CandidatePaths();
        Assert.Null(locator.TryLocate());

        // Index 2 is created first, but index 1 wins once it exists, so order in the candidate
        // list beats creation order.
        Directory.CreateDirectory(candidates[2]);
        Directory.CreateDirectory(candidates[1]);
        Assert.Equal(candidates[1], locator.TryLocate());
        Directory.CreateDirectory(candidates[0]);
        // Candidate 0 is Saved Games/ACE/results under the profile, and it wins over the others
        // once created.
        Assert.Equal(Path.Combine(profile, "Saved Games", "ACE", "results"), locator.TryLocate());
    }

    [Fact]
    public void ResultsFolderNeedsAJsonFile()
    {
        var folder = Temp.Dir();
        var locator = new ResultsFolderLocator(folder);

        // A missing folder fails, a folder with only a .txt file fails, and one .json file is
        // enough.
        Assert.False(locator.LooksLikeResultsFolder(Path.Combine(folder, "missing")));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
        Assert.False(locator.LooksLikeResultsFolder(folder));
        File.WriteAllText(Path.Combine(folder, "race.json"), "{}");
        Assert.True(locator.LooksLikeResultsFolder(folder));
    }
}
