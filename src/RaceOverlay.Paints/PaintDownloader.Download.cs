/*
 * Runs one download pass and the cleanup of old paints. DownloadPaintsAsync snapshots the wanted
 * drivers not in seenUsers, asks the server once for all their files, plans them with PaintPlan,
 * and fetches each driver's items in parallel through FetchAsync. Each driver then lands in
 * withoutPaint, unresolved or seenUsers, and its car is queued and reloaded when a file was
 * written. FetchAsync writes to a part file, moves it into place and records id and size in state.
 * Every shared collection and state is touched only under gate.
 */
using RaceOverlay.App;

namespace RaceOverlay.Paints;

public sealed partial class PaintDownloader
{
    // A file is written beside its target under this suffix and moved over it when whole: the only files CleanRoot
    // (Labels.rc/rd) ever deletes.
    private const string PartSuffix = ".trofeo-download";

    /// <summary>
    /// One pass: asks the server about the session's drivers not settled yet, fetches the files that are new or
    /// changed, and reloads those cars. True when a driver's files could not all be fetched.
    /// </summary>
    private async Task<bool> DownloadPaintsAsync(PaintSession session, PaintOptions options, int generation, CancellationToken token)
    {
        List<PaintDriver> asked;
        lock (gate)
        {
            // The snapshot is taken under gate because the parallel workers below add to seenUsers
            // under the same lock.
            asked = session.Drivers.Where(d => Wanted(d) && !seenUsers.Contains(d.Key)).ToList();
        }

        if (asked.Count == 0)
        {
            return false;
        }

        SetStatus(new PaintStatus(PaintKind.Working, 0, 0));
        var files = await server.ListAsync(session.Form(asked, options.NumberDecals), token).ConfigureAwait(false);
        var plan = PaintPlan.Make(session, options, files, asked);
        var incomplete = false;
        // At most ConcurrentRequests drivers at once; a driver's own items are fetched one after
        // another.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = ConcurrentRequests, CancellationToken = token };
        await Parallel.ForEachAsync(asked, parallel, async (driver, ct) =>
        {
            var items = plan.Where(i => i.Driver == driver).ToList();
            bool fetched = false, failed = false;
            foreach (var item in items)
            {
                // Leaving here skips both the recording and the reload for this driver.
                if (Gone(generation))
                {
                    return;
                }

                try
                {
                    // fetched turns true when any item was written; own tags the file as the
                    // user's car in state.
                    fetched |= await FetchAsync(item, driver.UserId == session.MyUserId, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or HttpIOException or InvalidDataException)
                {
                    failed = true;
                    log("paints: " + item.Relative + " not fetched: " + ex.Message);
                }
            }

            lock (gate)
            {
                // The session moved on during the fetch, so these results are dropped.
                if (generation != sessionGeneration)
                {
                    return;
                }

                if (items.Count == 0)
                {
                    // The server listed nothing for this driver; it does not go into seenUsers.
                    withoutPaint.Add(driver.Key);
                }
                else if (failed)
                {
                    // Kept out of seenUsers, so the next pass asks about this driver again.
                    unresolved[driver.Key] = clock.GetUtcNow();
                    incomplete = true;
                }
                else
                {
                    unresolved.Remove(driver.Key);
                    seenUsers.Add(driver.Key);
                    downloadedCount++;
                }

                // A car is queued once, and only when a file actually changed.
                if (fetched && !reloadQueue.Contains(driver.CarIdx))
                {
                    reloadQueue.Add(driver.CarIdx);
                }
            }

            Reload(generation, driver.CarIdx);
        }).ConfigureAwait(false);

        lock (gate)
        {
            state.Save();
        }

        return incomplete;
    }

    /// <summary>
    /// Fetches one file unless the one on disk is the same version; true when it was written.
    /// </summary>
    private async Task<bool> FetchAsync(PaintPlan.Item item, bool own, CancellationToken token)
    {
        // For example, "a/b.tga" becomes paintRoot\a\b.tga on Windows.
        var target = Path.Combine(paintRoot, item.Relative.Replace('/', Path.DirectorySeparatorChar));
        lock (gate)
        {
            // Same id and size on record and the file still present: only touched in state,
            // nothing fetched.
            if (state.Matches(item.Relative, item.File.Id, item.File.Size) && File.Exists(target))
            {
                state.Touch(item.Relative, own);
                return false;
            }
        }

        // The official application writes the same files: it has the folder to itself.
        if (Active())
        {
            throw new OfficialAppException();
        }

        var part = target + PartSuffix;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            long length;
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await server.DownloadAsync(item.File.Url, file, token).ConfigureAwait(false);
                length = file.Length;
            }

            // A size of 0 skips the check; 1000 bytes written for a listed 1200 throws, and the
            // caller counts the file as failed.
            if (item.File.Size > 0 && length != item.File.Size)
            {
                throw new InvalidDataException($"{length} bytes instead of {item.File.Size}");
            }

            // The target is replaced only by a whole file, so a broken download leaves the
            // previous one.
            File.Move(part, target, true);
        }
        catch (Exception ex)
        {
            try
            {
                // A failed delete is ignored so that the original error is the one thrown.
                File.Delete(part);
            }
            catch (Exception gone) when (gone is IOException or UnauthorizedAccessException)
            {
            }

            // HttpIOException is an IOException from the network, so it is rethrown as is; only
            // local disk errors are wrapped.
            if (ex is UnauthorizedAccessException || ex is IOException and not HttpIOException)
            {
                throw new DiskProblemException(ex);
            }

            throw;
        }

        lock (gate)
        {
            // Recorded only after the move succeeded.
            state.Set(item.Relative, item.File.Id, item.File.Size, own);
        }

        return true;
    }

    /// <summary>
    /// Deletes the paints this app fetched that no session used for DeleteAfterDays (0 keeps them); the user's own stay.
    /// </summary>
    private void CleanUp(PaintOptions options)
    {
        if (options.DeleteAfterDays <= 0)
        {
            return;
        }

        List<string> old;
        lock (gate)
        {
            // The list is taken under gate; the deletes run outside it.
            old = state.Unused(TimeSpan.FromDays(options.DeleteAfterDays), []);
        }

        foreach (var relative in old)
        {
            try
            {
                File.Delete(Path.Combine(paintRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
                lock (gate)
                {
                    // An entry whose delete threw stays in state and is listed again next time.
                    state.Remove(relative);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log(Localization.Labels.Ry() + relative + Localization.Labels.rC() + ex.Message);
            }
        }

        // State is saved only when something was listed.
        if (old.Count > 0)
        {
            lock (gate)
            {
                state.Save();
            }
        }
    }
}
