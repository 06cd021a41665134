/*
 * Exercises licensing, cleanup and shortcut parsing against real files in a temp folder that the
 * constructor creates and Dispose deletes. The licence tests write and read license.json directly
 * through LicenseStateData. That lets each test seed a trial start, a last-use stamp or a stored
 * key, then check what FolderSpaceLicenseManager makes of it. The cleanup tests scan real files
 * with FolderScanner, plan and delete through CleanupService, and check that CleanupService and
 * CleanupGuidanceService both refuse protected paths. The gesture tests only call
 * GlobalHotkeyService's two static normalisers.
 */
using System.Text.Json;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using FolderSpaceDetective.Stubs;
using Xunit;

namespace FolderSpaceDetective.Tests;

public sealed class LicenseAndCleanupTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, and each instance gets its own folder, so no two tests
    /// share a licence file or cleanup targets.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fsd-license-" + Guid.NewGuid().ToString("N"));

    public LicenseAndCleanupTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// The recursive delete also removes whatever a failing test left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes a state whose trial began (or, for the tamper cases, claims to begin) at the given
    /// offsets; every such state must leave the trial over.
    /// </summary>
    private void WriteState(double trialStartedDaysAgo, double lastSeenDaysAgo, string? key = null) =>
        File.WriteAllText(Path.Combine(_dir, "license.json"), JsonSerializer.Serialize(new LicenseStateData
        {
            TrialStartedUtc = DateTime.UtcNow.AddDays(-trialStartedDaysAgo),
            LastSeenUtc = DateTime.UtcNow.AddDays(-lastSeenDaysAgo),
            LicenseKey = key
        }));

    /// <summary>
    /// Reads back what the manager persisted. The null-forgiving operator assumes the file exists
    /// and parses.
    /// </summary>
    private LicenseStateData ReadState() =>
        JsonSerializer.Deserialize<LicenseStateData>(File.ReadAllText(Path.Combine(_dir, "license.json")))!;

    [Fact]
    public void FirstUseStartsTrialWithProThatALaterStartKeeps()
    {
        // The folder is empty, so there is no license.json yet. Building the manager starts a
        // trial and writes the file that ReadState then reads.
        var first = new FolderSpaceLicenseManager(_dir);
        Assert.Equal(LicenseEdition.Trial, first.CurrentStatus.Edition);
        Assert.Equal(CommercialConfig.TrialLengthDays, first.CurrentStatus.TrialDaysLeft);
        Assert.True(first.HasProFeatures);
        // Kept to prove that a second manager does not restart the trial.
        var started = ReadState().TrialStartedUtc;
        // RecordAppUse moves LastSeenUtc forward, which the last assertion compares against the
        // saved start.
        first.RecordAppUse();

        // A second manager over the same folder must reuse the stored start, so Pro stays on.
        Assert.True(new FolderSpaceLicenseManager(_dir).HasProFeatures);
        Assert.Equal(started, ReadState().TrialStartedUtc);
        Assert.True(ReadState().LastSeenUtc > started);
    }

    /// <summary>
    /// Each row gives day offsets back from now, and a negative offset puts the stamp in the
    /// future. In row 2 the last use lies 10 days ahead, so the clock now reads earlier than that
    /// use. In row 3 both stamps lie 30 days ahead.
    /// </summary>
    [Theory]
    [InlineData(15, 15)]   // the trial ran its length
    [InlineData(10, -10)]  // the clock was turned back below the last use
    [InlineData(-30, -30)] // stamps written in the future
    public void TrialPastItsLengthHasNoPro(double startedDaysAgo, double lastSeenDaysAgo)
    {
        WriteState(startedDaysAgo, lastSeenDaysAgo);
        // CurrentStatus and HasProFeatures are each read from a new manager, so both come from the
        // state on disk.
        var status = new FolderSpaceLicenseManager(_dir).CurrentStatus;
        Assert.Equal(LicenseEdition.Free, status.Edition);
        Assert.Equal(0, status.TrialDaysLeft);
        Assert.False(new FolderSpaceLicenseManager(_dir).HasProFeatures);
    }

    [Fact]
    public void UnreadableStateFileDoesNotStartANewTrial()
    {
        // Malformed JSON must count as an ended trial, not as a missing file that would start a
        // fresh one.
        File.WriteAllText(Path.Combine(_dir, "license.json"), "{ not json");
        Assert.False(new FolderSpaceLicenseManager(_dir).HasProFeatures);
    }

    [Fact]
    public async Task StoredKeyRefusedByTheServerGivesNoProAfterTheTrial()
    {
        // The trial started 40 days ago, so only the stored key could grant Pro.
        WriteState(40, 40, key: "stored-key");
        using var server = new LicenseServerStandIn();
        var manager = new FolderSpaceLicenseManager(_dir, server.BaseAddress);
        // A stored key alone does not unlock Pro; the status first asks for a server check.
        Assert.True(manager.CurrentStatus.NeedsOnlineValidation);

        var status = await manager.ValidateOnlineAsync();

        Assert.Equal(LicenseEdition.Free, status.Edition);
        Assert.Contains("refused", status.Message);
        Assert.False(manager.HasProFeatures);
        // A refusal must not record a validation time.
        Assert.Null(ReadState().LastValidatedUtc);
    }

    [Fact]
    public async Task UnreachableServerIsReportedNotTakenForARefusalOrAnAcceptance()
    {
        WriteState(40, 40, key: "stored-key");
        string address;
        // The server is disposed before the manager is built, so its address no longer answers.
        using (var server = new LicenseServerStandIn())
            address = server.BaseAddress;
        var manager = new FolderSpaceLicenseManager(_dir, address);

        var status = await manager.ValidateOnlineAsync();

        // An unreachable server gets its own message. The edition stays Free because the trial is
        // long over.
        Assert.Equal(LicenseEdition.Free, status.Edition);
        Assert.Contains("could not be reached", status.Message);
    }

    [Fact]
    public async Task PermanentDeleteTakesItemsInsideASelectedFolderWithIt_AndLeavesProtectedOnesAlone()
    {
        var file = Path.Combine(_dir, "old.bin");
        var folder = Path.Combine(_dir, "cache");
        File.WriteAllText(file, "x");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "inner.tmp"), "yy");
        // Ctrl+A in "All files and folders below here": the folder and everything in it.
        var selected = (await new FolderScanner().ScanAsync(_dir, null, null, false, default)).DescendantsAndSelf().Skip(1).ToList();
        // A filesystem root is added to the selection; Plan must move it to skipped with a reason
        // instead of planning it.
        selected.Add(new ScanNode { FullPath = "/", Name = "/", IsDirectory = true });

        // Worked total: the plan keeps cache (2 bytes, from inner.tmp) and old.bin (1 byte), 3 in
        // all. Had sub or inner.tmp stayed beside cache, their bytes would be counted twice.
        var (items, skipped) = CleanupService.Plan(selected);
        var result = await new CleanupService().DeletePermanentlyAsync(items);

        Assert.Equal(3, items.Sum(x => x.SizeBytes));
        Assert.Contains("root of a drive or volume", Assert.Single(skipped));
        Assert.Empty(result.Failed);
        Assert.Equal(new[] { folder, file }, result.Removed);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
    }

    /// <summary>
    /// Given as files, so a broken guard could not remove a folder tree. The cleanup guidance
    /// offers none of them for direct cleanup either, the temp folder itself included.
    /// </summary>
    public static TheoryData<string, string> Refused() => new()
    {
        { "/", "root of a drive or volume" },
        { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "user profile" },
        { Path.GetTempPath(), "temporary files" },
        { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SomeApp", "db.dat"), "application data" }
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task ProtectedOrManagedItemIsRefusedWithAReason(string path, string reason)
    {
        // The same node goes to both the deletion path and the guidance check, so each must refuse
        // it on its own.
        var node = new ScanNode { FullPath = path, Name = Path.GetFileName(path), SizeBytes = 1, FileCount = 1 };
        var result = await new CleanupService().DeletePermanentlyAsync(new[] { node });

        Assert.False(CleanupGuidanceService.CanDirectCleanup(node, out _));
        Assert.Empty(result.Removed);
        // Exactly one failure line per refused item, carrying the reason text listed in Refused.
        Assert.Contains(reason, Assert.Single(result.Failed));
    }

    [Fact]
    public async Task RecyclingWithoutARecycleBinFailsWithAMessage()
    {
        // On Windows a recycle could succeed and remove the file, so the test only runs elsewhere.
        if (OperatingSystem.IsWindows())
            return;
        var file = Path.Combine(_dir, "keep.bin");
        File.WriteAllText(file, "x");

        var result = await new CleanupService().RecycleAsync(new[] { new ScanNode { FullPath = file, Name = "keep.bin", SizeBytes = 1, FileCount = 1 } });

        Assert.Empty(result.Removed);
        Assert.Contains("Recycle Bin", Assert.Single(result.Failed));
        // A failed recycle must leave the file in place.
        Assert.True(File.Exists(file));
    }

    /// <summary>
    /// Worked rows: lowercase is recapitalised, spaces around parts are trimmed, Return becomes
    /// Enter, control becomes Ctrl and d1 becomes 1. The modifiers come out as Ctrl, Shift, Win
    /// whatever order they were typed in.
    /// </summary>
    [Theory]
    [InlineData("ctrl+alt+f", "Ctrl+Alt+F")]
    [InlineData(" alt + UP ", "Alt+Up")]
    [InlineData("Shift+Return", "Shift+Enter")]
    [InlineData("win+shift+control+d1", "Ctrl+Shift+Win+1")]
    public void GestureTextNormalisesToCanonicalForm(string text, string canonical)
    {
        // The global and local normalisers agree whenever the gesture has a modifier.
        Assert.True(GlobalHotkeyService.TryNormalizeGesture(text, out var normalized, out _));
        Assert.Equal(canonical, normalized);
        Assert.True(GlobalHotkeyService.TryNormalizeLocalGesture(text, out var local, out _));
        Assert.Equal(canonical, local);
    }

    [Fact]
    public void GestureWithoutModifierIsRefusedGloballyButAllowedLocally()
    {
        // A bare key is refused for a system-wide hotkey, with this exact message, but accepted as
        // an in-window shortcut.
        Assert.False(GlobalHotkeyService.TryNormalizeGesture("enter", out _, out var error));
        Assert.Equal("Add Ctrl, Alt, Shift or Win to this shortcut.", error);
        Assert.True(GlobalHotkeyService.TryNormalizeLocalGesture("enter", out var local, out _));
        Assert.Equal("Enter", local);
    }

    /// <summary>
    /// The rows cover empty text, modifiers with no key, two keys, an unknown key name, and a
    /// trailing plus with nothing after it.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+F+G")]
    [InlineData("Ctrl+Banana")]
    [InlineData("Ctrl+")]
    public void MalformedGestureIsRefusedWithAMessage(string text)
    {
        // Every refusal must come with a non-blank message to show the user.
        Assert.False(GlobalHotkeyService.TryNormalizeLocalGesture(text, out _, out var error));
        Assert.False(string.IsNullOrWhiteSpace(error));
    }
}
