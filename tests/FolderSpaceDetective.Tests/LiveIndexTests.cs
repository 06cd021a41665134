/*
 * Exercises live upkeep of saved indexes. It covers IndexLiveMonitorService watching a real temp
 * folder, MutableIndexTree edits, IndexRefreshHandoffService, IndexServiceClient and
 * FastNtfsIndex. Most tests save a scan of an initially empty root into an IndexStore, configure a
 * monitor over it, and collect its IndexUpdated, CheckpointSaved or FullRefreshRequired events.
 * The events go into concurrent queues or completion sources because they arrive on other threads.
 * Journal answers come from named-pipe servers run through IndexServiceStandIn until Dispose
 * cancels _stop, while NoService yields a client whose pipe has no server. Waits poll up to a
 * fixed ceiling, except where a test must show that nothing happens.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using FolderSpaceDetective.Stubs;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using Xunit;

namespace FolderSpaceDetective.Tests;

public sealed class LiveIndexTests : IDisposable
{
    /// <summary>
    /// Upper bound for every polling wait and completion-source wait; a wait that reaches it fails
    /// the test.
    /// </summary>
    private static readonly TimeSpan EventWait = TimeSpan.FromSeconds(15);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fsd-live-" + Guid.NewGuid().ToString("N"));
    private readonly string _root;
    /// <summary>
    /// Cancelled in Dispose to stop the pipe servers that JournalService and the client test start.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    public LiveIndexTests()
    {
        // The watched root sits one level inside _dir. Tests can then build folders and link
        // targets outside it and still clean up with one delete.
        _root = Directory.CreateDirectory(Path.Combine(_dir, "root")).FullName;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Delete errors are ignored so that cleanup can never fail a test that passed.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Uses a fresh random pipe name that nothing serves, so every call through this client finds
    /// no service.
    /// </summary>
    private static IndexServiceClient NoService() => new("fsd-none-" + Guid.NewGuid().ToString("N"), 400);

    /// <summary>
    /// The stand-in's pipe server answering as a service on an NTFS volume whose journal 7 is at
    /// USN 200 and recorded the creation of one path since USN 100.
    /// </summary>
    private IndexServiceClient JournalService(string createdPath)
    {
        var pipe = "fsd-journal-" + Guid.NewGuid().ToString("N");
        // The result is discarded; the server keeps running in the background until _stop is
        // cancelled. Requests are dispatched on their Command property, and anything besides the
        // two handled commands gets an unsuccessful reply.
        _ = IndexServiceStandIn.ServeAsync(pipe, request => request.GetProperty("Command").GetString() switch
        {
            "CheckNtfs" => new IndexServiceResponse(true, "ok", Capability: new NtfsMonitorCapability(true, true, 7, 50, 200, "Journal available.")),
            "ReadJournal" => new IndexServiceResponse(true, "ok", Journal: new NtfsJournalReadResult(true, false, 200,
                new[] { new LiveFileChange(LiveFileChangeKind.Created, createdPath) }, "Replayed 1 change.")),
            _ => new IndexServiceResponse(false, "unsupported")
        }, _stop.Token);
        return new IndexServiceClient(pipe, 5000);
    }

    private async Task<(IndexStore Store, FolderScanner Scanner, IndexedFolderSettings Folder)> SavedIndexAsync()
    {
        var scanner = new FolderScanner();
        var store = new IndexStore(Path.Combine(_dir, "store"));
        // Unless a test wrote files first, the root is scanned and saved while empty, so the saved
        // index holds just the root row.
        await store.SaveAsync(await scanner.ScanAsync(_root, null, null, false, default));
        // MonitorChanges true is what makes ConfigureAsync watch this folder.
        return (store, scanner, new IndexedFolderSettings { Path = _root, MonitorChanges = true });
    }

    private static async Task<T> WaitForAsync<T>(ConcurrentQueue<T> seen, Func<T, bool> match, string what)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < EventWait)
        {
            // Enumerating a ConcurrentQueue works on a snapshot, so events enqueued during the
            // check are picked up on the next round.
            var hit = seen.FirstOrDefault(match);
            if (hit != null) return hit;
            await Task.Delay(50);
        }
        // The label names which expected event never came.
        throw new TimeoutException("No event: " + what);
    }

    /// <summary>
    /// The rows saved on disk, read by a store of their own so nothing in memory answers.
    /// </summary>
    private async Task<IReadOnlyList<ScanNode>> SavedRowsAsync()
        => (await new IndexStore(Path.Combine(_dir, "store")).LoadSearchCatalogAsync(_root))!.Items;

    /// <summary>
    /// The store gives null when it has no catalogue for the root. Mapping that to an empty array
    /// lets the negative assertions still run.
    /// </summary>
    private static async Task<IReadOnlyList<ScanNode>> SearchAsync(IndexStore store, string root, string query)
        => await store.SearchCatalogAsync(root, query, default, 50, false, null, null) ?? Array.Empty<ScanNode>();

    [Fact]
    public async Task LiveChanges_RaiseUpsertsAndDeletedPrefixes_AndReachTheCatalogue()
    {
        var (store, scanner, folder) = await SavedIndexAsync();
        // With NoService there is no journal, so every event here comes from the monitor's own
        // watching of the folder.
        using var monitor = new IndexLiveMonitorService(store, scanner, NoService());
        var updates = new ConcurrentQueue<LiveIndexUpdatedEventArgs>();
        monitor.IndexUpdated += (_, e) => updates.Enqueue(e);
        // No cleanup rules and no excluded paths.
        await monitor.ConfigureAsync(new[] { folder }, Array.Empty<CleanupRule>(), null, false);
        string a = Path.Combine(_root, "alpha.txt"), b = Path.Combine(_root, "bravo.txt");

        File.WriteAllText(a, "1");
        await WaitForAsync(updates, e => e.Upserts.Any(n => n.FullPath == a), "create");
        File.AppendAllText(a, "2345");
        // Size 5 is "1" plus "2345", so the upsert must carry the file's new length, not just
        // report that it exists.
        await WaitForAsync(updates, e => e.Upserts.Any(n => n.FullPath == a && n.SizeBytes == 5), "change");
        File.Move(a, b);
        // A rename shows up as an upsert for the new path and a deleted prefix for the old one,
        // possibly in different events. That is why the old path is checked over all collected
        // events.
        var renamed = await WaitForAsync(updates, e => e.Upserts.Any(n => n.FullPath == b), "rename");
        Assert.Contains(updates, e => e.DeletedPrefixes.Contains(a));
        Assert.Equal(_root, renamed.RootPath);
        // The search catalogue follows the rename without a rescan.
        Assert.Contains(await SearchAsync(store, _root, "bravo"), n => n.FullPath == b);
        Assert.DoesNotContain(await SearchAsync(store, _root, "alpha"), n => n.FullPath == a);

        File.Delete(b);
        // A deleted file arrives as a deleted prefix that names it.
        await WaitForAsync(updates, e => e.DeletedPrefixes.Contains(b), "delete");
        Assert.DoesNotContain(await SearchAsync(store, _root, "bravo"), n => n.FullPath == b);
    }

    [Fact]
    public async Task LiveFolder_IsScannedWithItsContents_AndExcludedOrUnmonitoredPathsAreSkipped()
    {
        var (store, scanner, folder) = await SavedIndexAsync();
        // Created after the saved scan and passed as an excluded path to ConfigureAsync.
        string skipped = Directory.CreateDirectory(Path.Combine(_root, "skipped")).FullName;
        using var monitor = new IndexLiveMonitorService(store, scanner, NoService());
        var updates = new ConcurrentQueue<LiveIndexUpdatedEventArgs>();
        monitor.IndexUpdated += (_, e) => updates.Enqueue(e);
        await monitor.ConfigureAsync(new[] { folder }, Array.Empty<CleanupRule>(), new[] { skipped }, false);

        // This write lands under the excluded folder and must raise nothing, which the final
        // assertion checks.
        File.WriteAllText(Path.Combine(skipped, "hidden.txt"), "x");
        string docs = Path.Combine(_dir, "docs");
        Directory.CreateDirectory(docs);
        File.WriteAllText(Path.Combine(docs, "inside.txt"), "12345");
        // The folder is built outside the root and moved in whole, so its contents raise no events
        // of their own and the monitor has to scan it.
        Directory.Move(docs, Path.Combine(_root, "docs"));
        docs = Path.Combine(_root, "docs");
        var added = await WaitForAsync(updates, e => e.Upserts.Any(n => n.FullPath == docs), "folder");
        var node = added.Upserts.Single(n => n.FullPath == docs);
        Assert.Equal("docs", node.Name);
        // The 5 bytes come from inside.txt, so the folder node carries its contents' total.
        Assert.Equal(5, node.SizeBytes);
        Assert.Contains(added.Upserts, n => n.FullPath == Path.Combine(docs, "inside.txt"));

        // A folder no longer monitored raises nothing more.
        await monitor.ConfigureAsync(new[] { new IndexedFolderSettings { Path = _root, MonitorChanges = false } }, Array.Empty<CleanupRule>(), null, false);
        // After reconfiguring, no event may name after.txt. The 600 ms wait is fixed because
        // nothing is expected to arrive.
        File.WriteAllText(Path.Combine(_root, "after.txt"), "x");
        await Task.Delay(600);
        Assert.DoesNotContain(updates, e => e.Upserts.Any(n => n.FullPath.StartsWith(skipped) || n.Name == "after.txt"));
    }

    [Fact]
    public async Task WithoutAJournalCheckpoint_LiveChangesStillReachTheSavedIndex()
    {
        string old = Path.Combine(_root, "old.txt"), added = Path.Combine(_root, "new.txt");
        // Written before the scan, so the saved index starts with the root and old.txt.
        File.WriteAllText(old, "x");
        var (store, scanner, folder) = await SavedIndexAsync();
        // A short checkpoint delay makes the monitor write its changes to disk soon after they
        // happen.
        using var monitor = new IndexLiveMonitorService(store, scanner, NoService()) { CheckpointDelay = TimeSpan.FromMilliseconds(200) };
        await monitor.ConfigureAsync(new[] { folder }, Array.Empty<CleanupRule>(), null, false);

        File.WriteAllText(added, "x");
        File.Delete(old);

        var clock = Stopwatch.StartNew();
        // Polls the rows on disk until old.txt is gone or the wait runs out.
        while (clock.Elapsed < EventWait && (await SavedRowsAsync()).Select(n => n.FullPath).Contains(old))
            await Task.Delay(100);
        // The exact list shows that both the deletion and the creation were saved, and nothing
        // else.
        Assert.Equal(new[] { _root, added }, (await SavedRowsAsync()).Select(n => n.FullPath));
    }

    [Fact]
    public async Task LiveDirectoryLink_IsNotFollowed()
    {
        var (store, scanner, folder) = await SavedIndexAsync();
        // The link target lies outside the watched root and holds a 5-byte file.
        string target = Directory.CreateDirectory(Path.Combine(_dir, "target")).FullName;
        File.WriteAllText(Path.Combine(target, "far.txt"), "12345");
        using var monitor = new IndexLiveMonitorService(store, scanner, NoService());
        var updates = new ConcurrentQueue<LiveIndexUpdatedEventArgs>();
        monitor.IndexUpdated += (_, e) => updates.Enqueue(e);
        await monitor.ConfigureAsync(new[] { folder }, Array.Empty<CleanupRule>(), null, false);

        string link = Directory.CreateSymbolicLink(Path.Combine(_root, "link"), target).FullName;
        string after = Path.Combine(_root, "after.txt");
        File.WriteAllText(after, "x");
        // after.txt is written after the link, so waiting for its upsert gives any events from the
        // link time to be collected first.
        await WaitForAsync(updates, e => e.Upserts.Any(n => n.FullPath == after), "file made after the link");

        Assert.DoesNotContain(updates, e => e.Upserts.Any(n => n.FullPath.StartsWith(link)));
        // Totals of 1 file and 1 byte are after.txt alone; following the link would have added
        // far.txt's 5 bytes.
        Assert.Equal((1L, 1L), ((await store.GetMutableRootAsync(_root))!.Root.FileCount, (await store.GetMutableRootAsync(_root))!.Root.SizeBytes));
    }

    [Fact]
    public async Task LiveTree_AFileThatGrowsOrIsReplacedByARename_KeepsSharesOrderAndTotals()
    {
        string a = Directory.CreateDirectory(Path.Combine(_root, "a")).FullName, b = Directory.CreateDirectory(Path.Combine(_root, "b")).FullName;
        string small = Path.Combine(a, "small.txt"), big = Path.Combine(a, "big.txt"), temp = Path.Combine(a, "big.tmp");
        File.WriteAllText(small, "1");
        File.WriteAllText(big, "22");
        File.WriteAllText(Path.Combine(b, "b.txt"), "4444");
        // The tree is built straight from a scan, with no monitor or store. At the start, a holds
        // small (1 byte) and big (2 bytes), and b holds b.txt (4 bytes).
        var tree = new MutableIndexTree(await new FolderScanner().ScanAsync(_root, null, null, false, default));
        var nodeA = tree.Find(a)!;

        File.WriteAllText(small, "1234567890");
        // Worked numbers: small grows to 10 bytes, so a holds 12 of the root's 16 bytes, which is
        // 75%, and small now comes before big.
        tree.UpsertFile(small, Array.Empty<CleanupRule>());
        Assert.Equal(75, nodeA.PercentOfParent);
        Assert.Equal(new[] { small, big }, nodeA.Children.Select(n => n.FullPath));

        // A save that writes a temporary copy and renames it over the file.
        File.WriteAllText(temp, "333");
        tree.UpsertFile(temp, Array.Empty<CleanupRule>());
        File.Move(temp, big, overwrite: true);
        // The rename replaces the existing big.txt node instead of adding a second one, and big's
        // old 2 bytes drop out. So a holds 10 + 3 = 13 bytes in 2 files, and the root holds 13 + 4
        // = 17 bytes in 3 files.
        tree.Rename(temp, big, Array.Empty<CleanupRule>());
        Assert.Equal(new[] { small, big }, nodeA.Children.Select(n => n.FullPath));
        Assert.Equal((13L, 2L), (nodeA.SizeBytes, nodeA.FileCount));
        Assert.Equal((17L, 3L), (tree.Root.SizeBytes, tree.Root.FileCount));
    }

    [Fact]
    public async Task OldMonitor_DoesNotSaveOverTheFreshIndexOfARescan()
    {
        var (store, scanner, folder) = await SavedIndexAsync();
        // The checkpoint delay is 1 s; later the test waits three times that long.
        using var monitor = new IndexLiveMonitorService(store, scanner, NoService()) { CheckpointDelay = TimeSpan.FromSeconds(1) };
        var updates = new ConcurrentQueue<LiveIndexUpdatedEventArgs>();
        monitor.IndexUpdated += (_, e) => updates.Enqueue(e);
        await monitor.ConfigureAsync(new[] { folder }, Array.Empty<CleanupRule>(), null, false);
        string live = Path.Combine(_root, "live.txt");
        File.WriteAllText(live, "x");
        // The monitor now has live.txt in its tree and would write it at its next checkpoint.
        await WaitForAsync(updates, e => e.Upserts.Any(n => n.FullPath == live), "create");

        // A rescan saves its tree (here one that leaves the file out) before the monitor restarts.
        await store.SaveAsync(await scanner.ScanAsync(_root, null, new[] { live }, false, default));
        // Loads the rescanned tree into the store's cache, where it must remain the cached
        // instance.
        var fresh = await store.GetMutableRootAsync(_root);
        // Long enough for the old monitor's checkpoint to come due.
        await Task.Delay(monitor.CheckpointDelay * 3);

        // Had the old monitor saved, live.txt would be back on disk.
        Assert.Equal(new[] { _root }, (await SavedRowsAsync()).Select(n => n.FullPath));
        Assert.True(store.TryGetCachedMutableRoot(_root, out var cached));
        // Same instance: the old monitor neither saved nor replaced the cached root.
        Assert.Same(fresh, cached);
    }

    [Fact]
    public async Task Checkpoint_BridgedByTheJournalIsSaved_AndAnUnbridgeableOneAsksForAFullRefresh()
    {
        var (store, scanner, folder) = await SavedIndexAsync();
        string late = Path.Combine(_root, "late.txt");
        // late.txt exists on disk but not in the saved index.
        File.WriteAllText(late, "made while the program was closed");
        // This checkpoint matches JournalService's journal 7, so the read from position 100 can
        // bridge the gap.
        folder.ChangeJournalId = 7;
        folder.LastJournalPosition = 100;

        var saved = new TaskCompletionSource<LiveIndexCheckpointSavedEventArgs>();
        var updates = new ConcurrentQueue<LiveIndexUpdatedEventArgs>();
        // The using block disposes this monitor before the offline one is set up over the same
        // store.
        using (var monitor = new IndexLiveMonitorService(store, scanner, JournalService(late)))
        {
            monitor.CheckpointSaved += (_, e) => saved.TrySetResult(e);
            monitor.IndexUpdated += (_, e) => updates.Enqueue(e);
            await monitor.ConfigureAsync(new[] { folder }, Array.Empty<CleanupRule>(), null, false);
            // WaitAsync fails the test if no checkpoint arrives within EventWait.
            var checkpoint = await saved.Task.WaitAsync(EventWait);
            Assert.Same(folder, checkpoint.Settings);
            // The checkpoint carries the journal id and the next USN taken from the service's
            // reply.
            Assert.Equal((7UL, 200L), (checkpoint.JournalId, checkpoint.NextUsn));
            // The replayed creation of late.txt was applied as an upsert.
            Assert.Contains(updates, e => e.Upserts.Any(n => n.FullPath == late));
        }

        // No index service and no NTFS journal on this volume: the gap cannot be bridged.
        var refresh = new TaskCompletionSource<LiveIndexMonitorStatusEventArgs>();
        using var offline = new IndexLiveMonitorService(store, scanner, NoService());
        offline.FullRefreshRequired += (_, e) => refresh.TrySetResult(e);
        bool offlineSaved = false;
        offline.CheckpointSaved += (_, _) => offlineSaved = true;
        // The same stale checkpoint, but NoService cannot read any journal to bridge it.
        var stale = new IndexedFolderSettings { Path = _root, MonitorChanges = true, ChangeJournalId = 7, LastJournalPosition = 100 };
        await offline.ConfigureAsync(new[] { stale }, Array.Empty<CleanupRule>(), null, false);
        var status = await refresh.Task.WaitAsync(EventWait);
        Assert.Equal(_root, status.RootPath);
        // The request asks for the repair to start at once.
        Assert.True(status.AutoRepairNow);
        // No checkpoint may be saved over a gap that was not bridged.
        Assert.False(offlineSaved);
    }

    [Fact]
    public async Task MonitoredFolderWithoutSavedIndex_AsksForAFullRefresh()
    {
        // An empty store: the monitored root has never been saved.
        using var monitor = new IndexLiveMonitorService(new IndexStore(Path.Combine(_dir, "store")), new FolderScanner(), NoService());
        var refresh = new TaskCompletionSource<LiveIndexMonitorStatusEventArgs>();
        monitor.FullRefreshRequired += (_, e) => refresh.TrySetResult(e);
        await monitor.ConfigureAsync(new[] { new IndexedFolderSettings { Path = _root, MonitorChanges = true } }, Array.Empty<CleanupRule>(), null, false);
        Assert.Equal(_root, (await refresh.Task.WaitAsync(EventWait)).RootPath);
    }

    [Fact]
    public async Task RescanHandoff_KeepsAChangeMadeDuringTheScan_OrSaysThereIsNoJournal()
    {
        var scanner = new FolderScanner();
        string late = Path.Combine(_root, "late.txt");
        // JournalService's reply always names late.txt as created since the captured position.
        var handoff = new IndexRefreshHandoffService(scanner, JournalService(late));
        // Captured before the scan starts, so the replay covers changes made while the scan ran.
        var checkpoint = await handoff.CaptureBeforeScanAsync(_root, default);
        var root = await scanner.ScanAsync(_root, null, null, false, default);
        // Written after the scan, so root lacks the file until the replay.
        File.WriteAllText(late, "written while the scan ran");
        var result = await handoff.ReplayAfterScanAsync(root, checkpoint, Array.Empty<CleanupRule>(), null, false, default);
        Assert.True(result.CheckpointValid);
        Assert.Equal((7UL, 200L), (result.JournalId, result.NextUsn));
        // The replay adds late.txt to the scanned tree and raises the root's file count from 0 to
        // 1.
        Assert.Contains(root.Children, n => n.FullPath == late);
        Assert.Equal(1, root.FileCount);
        var folder = new IndexedFolderSettings { Path = _root, MonitorChanges = true };
        IndexRefreshHandoffService.ApplyCheckpoint(folder, result);
        // A valid checkpoint marks the folder as kept live.
        Assert.Equal("Live / as needed", folder.RefreshDisplay);

        var offline = new IndexRefreshHandoffService(scanner, NoService());
        // With no service, the capture reports that it is unavailable and says why.
        var missing = await offline.CaptureBeforeScanAsync(_root, default);
        Assert.False(missing.IsAvailable);
        Assert.Contains("journal", missing.Message, StringComparison.OrdinalIgnoreCase);
        var none = await offline.ReplayAfterScanAsync(root, missing, Array.Empty<CleanupRule>(), null, false, default);
        Assert.False(none.CheckpointValid);
        // An invalid result clears the journal id to 0 and keeps the folder off the live display.
        IndexRefreshHandoffService.ApplyCheckpoint(folder, none);
        Assert.Equal(0UL, folder.ChangeJournalId);
        Assert.NotEqual("Live / as needed", folder.RefreshDisplay);
    }

    [Fact]
    public async Task Client_ReturnsNullWithinItsTimeoutWithoutService_AndTheStandInsAnswerWithIt()
    {
        var clock = Stopwatch.StartNew();
        // Both calls must give up and return null, and the two together must take under 4 s.
        Assert.Null(await NoService().CheckNtfsAsync(_root, 300, default));
        Assert.Null(await NoService().ResolveMftPathsAsync(_root, new ulong[] { 5 }, default));
        Assert.InRange(clock.ElapsedMilliseconds, 0, 4000);

        var pipe = "fsd-standin-" + Guid.NewGuid().ToString("N");
        // IndexServiceStandIn.Answer serves every command on this pipe.
        _ = IndexServiceStandIn.ServeAsync(pipe, IndexServiceStandIn.Answer, _stop.Token);
        var client = new IndexServiceClient(pipe, 5000);
        var capability = await client.CheckNtfsAsync(_root, 5000, default);
        Assert.NotNull(capability);
        // Expected answers: not a local NTFS volume, a message naming NTFS, an unsuccessful MFT
        // page with no records, and a journal read that requires a full refresh.
        Assert.False(capability.IsLocalNtfs);
        Assert.Contains("NTFS", capability.Message);
        var page = await client.EnumerateMftAsync(_root, 0, 2048, default);
        Assert.False(page!.Success);
        Assert.Empty(page.Records);
        Assert.True((await client.ReadJournalAsync(_root, 7, 100, 1000, default))!.RequiresFullRefresh);
    }

    [Fact]
    public async Task FastCatalogue_OnARootItCannotServe_FallsBackAtOnceAndSaysSo()
    {
        using var fast = new FastNtfsIndex(Path.Combine(_dir, "fast"), NoService());
        // The root is a temp folder with no service to read it, so the fast index cannot serve it.
        fast.Start(new[] { new IndexedFolderSettings { Path = _root } });
        var clock = Stopwatch.StartNew();
        // Up to 50 s is allowed, but the wait must end within 5 s: a root that cannot be served
        // must not hold up the bootstrap.
        await fast.WaitForBootstrapAsync(TimeSpan.FromSeconds(50));
        Assert.InRange(clock.Elapsed.TotalSeconds, 0, 5);
        // The root is not ready, the status points to the saved search, and SearchAsync returns
        // null so the caller can fall back to it.
        Assert.False(fast.IsReady(_root));
        Assert.Contains("saved search", fast.DescribeStatus(_root));
        Assert.Null(await fast.SearchAsync(_root, "late", 10, null, default));
    }
}
