using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Bank2Excel
{
    public class FreeVersionUsageStatus
    {
        public bool IsAllowed { get; set; }
        public int RemainingCount { get; set; }
        public int DailyLimit { get; set; }
    }

    /// <summary>
    /// The free version converts 2 new PDFs a day. Today's date and the PDFs counted today are kept
    /// in a small JSON file under the user's local application data, so the count lasts between
    /// runs and starts again on the next local calendar day.
    /// </summary>
    public class FreeVersionUsageTracker
    {
        private const int DailyLimit = 2;

        private readonly string usageFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bank2Excel",
            "free-usage.json");

        public bool IsUsageLimitEnforced => true;

        public FreeVersionUsageStatus GetStatus()
        {
            return BuildStatus(LoadTodayUsage(), alreadyConverted: false);
        }

        /// <summary>
        /// A PDF already converted today is always allowed again; a new one only while fewer than
        /// the daily limit were converted. Nothing is recorded here.
        /// </summary>
        public FreeVersionUsageStatus CheckAllowance(string pdfPath)
        {
            var usage = LoadTodayUsage();
            return BuildStatus(usage, usage.Paths.Contains(Path.GetFullPath(pdfPath)));
        }

        /// <summary>
        /// Counts a new PDF once for today and saves; a PDF already counted today is not counted
        /// again.
        /// </summary>
        public FreeVersionUsageStatus RecordSuccessfulConversion(string pdfPath)
        {
            var usage = LoadTodayUsage();
            if (usage.Paths.Add(Path.GetFullPath(pdfPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(usageFilePath)!);
                File.WriteAllText(usageFilePath, JsonSerializer.Serialize(usage));
            }

            return BuildStatus(usage, alreadyConverted: false);
        }

        private static FreeVersionUsageStatus BuildStatus(UsageRecord usage, bool alreadyConverted)
        {
            return new FreeVersionUsageStatus
            {
                IsAllowed = alreadyConverted || usage.Paths.Count < DailyLimit,
                RemainingCount = Math.Max(0, DailyLimit - usage.Paths.Count),
                DailyLimit = DailyLimit
            };
        }

        /// <summary>
        /// A missing file, or one saved on another day, means nothing was converted today.
        /// </summary>
        private UsageRecord LoadTodayUsage()
        {
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (File.Exists(usageFilePath))
            {
                var saved = JsonSerializer.Deserialize<UsageRecord>(File.ReadAllText(usageFilePath));
                if (saved != null && saved.Date == today)
                    return new UsageRecord { Date = today, Paths = new HashSet<string>(saved.Paths, StringComparer.OrdinalIgnoreCase) };
            }

            return new UsageRecord { Date = today };
        }

        private class UsageRecord
        {
            public string Date { get; set; } = "";
            public HashSet<string> Paths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
