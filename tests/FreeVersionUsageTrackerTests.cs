using Xunit;

namespace Bank2Excel.Tests;

public class FreeVersionUsageTrackerTests
{
    public FreeVersionUsageTrackerTests()
    {
        // The usage file lives under the local application data folder, pointed here at a new
        // temporary one so the user's own count is never touched.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("bank2excel-usage").FullName);
    }

    [Fact]
    public void AllowsTwoNewPdfsADayAndAgainAPdfAlreadyConverted()
    {
        var tracker = new FreeVersionUsageTracker();
        Assert.True(tracker.IsUsageLimitEnforced);
        Assert.Equal(2, tracker.GetStatus().RemainingCount);

        Assert.True(tracker.CheckAllowance("/statements/enero.pdf").IsAllowed);
        Assert.Equal(1, tracker.RecordSuccessfulConversion("/statements/enero.pdf").RemainingCount);
        Assert.Equal(1, tracker.RecordSuccessfulConversion("/statements/enero.pdf").RemainingCount);
        Assert.Equal(0, tracker.RecordSuccessfulConversion("/statements/febrero.pdf").RemainingCount);

        // A new tracker reads the same count back, as the next run of the program would.
        var nextRun = new FreeVersionUsageTracker();
        var third = nextRun.CheckAllowance("/statements/marzo.pdf");
        Assert.False(third.IsAllowed);
        Assert.Equal(0, third.RemainingCount);
        Assert.Equal(2, third.DailyLimit);
        Assert.True(nextRun.CheckAllowance("/statements/enero.pdf").IsAllowed);
        Assert.False(nextRun.GetStatus().IsAllowed);
    }

    [Fact]
    public void CountStartsAgainOnTheNextDay()
    {
        var usageFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bank2Excel", "free-usage.json");
        Directory.CreateDirectory(Path.GetDirectoryName(usageFile)!);
        var yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
        File.WriteAllText(usageFile, $"{{\"Date\":\"{yesterday}\",\"Paths\":[\"/statements/enero.pdf\",\"/statements/febrero.pdf\"]}}");

        var status = new FreeVersionUsageTracker().CheckAllowance("/statements/marzo.pdf");

        Assert.True(status.IsAllowed);
        Assert.Equal(2, status.RemainingCount);
    }
}
