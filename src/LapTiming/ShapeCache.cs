namespace LapTiming
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using App.Fuel.Projection;
    using RaceOverlay.Telemetry;

    /// <summary>App-level track-shape cache: loads each track's shape in the background from the shape folder, rebuilds it from recorded sessions when no stored shape fits, and forwards samples and sessions to the recording options.</summary>
    internal sealed class ShapeCache : IDisposable
    {
        /// <summary>Number of recorded sessions tried per rebuild.</summary>
        public const int MaxCandidates = 6;

        /// <summary>A track whose shape could not be built is tried again once this much time has passed since the attempt.</summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(3);

        private readonly ConcurrentDictionary<string, CacheSlot> slots = new ConcurrentDictionary<string, CacheSlot>();
        private readonly ConcurrentDictionary<string, (long Length, DateTime Modified)> skippedFiles = new ConcurrentDictionary<string, (long, DateTime)>();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly TimeProvider clock;
        private readonly string shapeDir;
        private string databasePath;
        private RecordingOptions library;

        /// <summary>Invoked on the worker right before a build starts. Null in production.</summary>
        internal Action BeforeLoad;

        /// <summary>Invoked on the caller's thread when a request for an uncached track launches a background build. Null in production.</summary>
        internal Action OnPending;

        public ShapeCache(string dataDir, string dbPath, RecordingOptions library = null, TimeProvider clock = null)
        {
            this.databasePath = dbPath;
            this.library = library;
            this.clock = clock ?? TimeProvider.System;
            this.shapeDir = Path.Combine(dataDir, Localization.Labels.RB());
        }

        /// <summary>The cached shape of a track and its build state; the first request for a track starts a background build and reports Pending.</summary>
        public TrackShape Get(string key, double expectedLength, out RaceOverlay.Race.ShapeState state)
        {
            // Fast path for known tracks; GetOrStart handles two threads asking at once.
            if (!this.slots.TryGetValue(key, out CacheSlot c))
            {
                c = this.GetOrStart(key, expectedLength, out bool added);
                if (added)
                {
                    this.OnPending?.Invoke();
                    state = RaceOverlay.Race.ShapeState.Pending;
                    return null;
                }
            }
            else if (c.State == 2 && c.Loading.IsCompleted)
            {
                if (c.Stale || this.clock.GetElapsedTime(Interlocked.Read(ref c.Timestamp)) >= StaleAfter)
                {
                    this.Refresh(key, expectedLength, c);
                }
            }

            state = (RaceOverlay.Race.ShapeState)c.State;
            return c.Shape;
        }

        private void Refresh(string key, double expectedLength, CacheSlot slot)
        {
            // Cleared before the build starts, so a MarkStale during the build still counts.
            slot.Stale = false;
            slot.Loading = Task.Run(() => this.Build(key, expectedLength, slot));
        }

        /// <summary>The in-flight build task, or null when nothing has been asked for this track.</summary>
        public Task GetLoadTask(string key) => this.slots.TryGetValue(key, out CacheSlot c) ? c.Loading : null;

        /// <summary>Marks one track, or all, so that a missing shape is built again at the next request.</summary>
        public void MarkStale(string key = null)
        {
            if (key != null)
            {
                if (this.slots.TryGetValue(key, out CacheSlot c))
                {
                    c.Stale = true;
                }

                return;
            }

            foreach (CacheSlot v in this.slots.Values)
            {
                v.Stale = true;
            }
        }

        /// <summary>Seeds the cache with a fetched shape and saves it to the shape folder in the background.</summary>
        public void Store(TrackShape shape)
        {
            // State 1 with a shape; a build still running for this key writes to its own old slot.
            this.slots[shape.Key] = new CacheSlot { Shape = shape, State = 1 };
            this.library?.MarkCached(shape.Key);

            _ = Task.Run(() => TrackFileStore.Save(this.shapeDir, shape));
        }

        /// <summary>Registers the session with the recording options and, when the track's shape is missing, lets them build it.</summary>
        public void SetSession(string key, SessionInfo session)
        {
            if (this.library == null || session == null || key.Length == 0)
            {
                return;
            }

            this.library.SetSession(key, session);
            // Only when a finished build found no shape.
            if (this.slots.TryGetValue(key, out CacheSlot slot) && slot.State == 2 && !this.cancellation.IsCancellationRequested)
            {
                this.library.ReportMissing(key, this.shapeDir, this.cancellation.Token);
            }
        }

        public OsmShapeMatch Lookup(string offeredKey) => this.library?.Lookup(offeredKey);

        /// <summary>Feeds the current sample into the recording options.</summary>
        public void AddSample(string key, in TrackSample sample)
        {
            this.library?.AddSample(key, in sample);
        }

        private CacheSlot GetOrStart(string key, double expectedLength, out bool added)
        {
            CacheSlot @new = new CacheSlot();
            CacheSlot c = this.slots.GetOrAdd(key, @new);
            // Only the thread whose slot went in starts the build; the others get that slot.
            added = ReferenceEquals(c, @new);
            if (added)
            {
                @new.Loading = Task.Run(() => this.Build(key, expectedLength, @new));
            }

            return c;
        }

        private void Build(string key, double expectedLength, CacheSlot slot)
        {
            TrackShape r = null;
            try
            {
                this.BeforeLoad?.Invoke();
                CancellationToken token = this.cancellation.Token;
                r = TrackFileStore.LoadShape(this.shapeDir, key);
                // A stored shape more than 3% off the expected length is not used; e.g. 5000 m
                // accepts 4850 to 5150 m. An unknown length skips this check.
                if (r != null && expectedLength > 0 && Math.Abs((r.ClosedLength / expectedLength) - 1) > 0.03)
                {
                    r = null;
                }

                if (r == null && this.databasePath != null)
                {
                    r = this.Reconstruct(key, token);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                // A cancelled build leaves the slot alone; a slot already holding a shape is never
                // changed.
                if (!this.cancellation.IsCancellationRequested && slot.State != 1)
                {
                    // The timestamp is a long written here and read in Get, hence Interlocked.
                    Interlocked.Exchange(ref slot.Timestamp, this.clock.GetTimestamp());
                    if (r != null)
                    {
                        // Shape is written before State, so a reader seeing State 1 finds the
                        // shape.
                        slot.Shape = r;
                    }

                    slot.State = r != null ? 1 : 2;
                }
            }

            if (this.cancellation.IsCancellationRequested)
            {
                return;
            }

            if (r != null)
            {
                this.library?.MarkCached(key);
            }
            else
            {
                this.library?.ReportMissing(key, this.shapeDir, this.cancellation.Token);
            }
        }

        private TrackShape Reconstruct(string key, CancellationToken token)
        {
            int tried = 0;
            foreach (string p in RecordingFolders.FindRecordings(this.databasePath, key, token))
            {
                // At most MaxCandidates files are traced; skipped files do not count.
                if (tried == MaxCandidates)
                {
                    break;
                }

                FileInfo fi = new FileInfo(p);
                (long, DateTime) b = fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : default;
                if (this.skippedFiles.TryGetValue(p, out (long, DateTime) seen) && seen == b)
                {
                    continue;
                }

                tried++;
                TrackShape reconstructed = RecordingFolders.TraceShape(p, true, token);
                if (reconstructed != null)
                {
                    _ = TrackFileStore.Save(this.shapeDir, reconstructed);
                    return reconstructed;
                }

                // Remembered so later rebuilds skip this file until it changes.
                this.skippedFiles[p] = b;
            }

            return null;
        }

        /// <summary>Unblock any in-flight reconstruct (app exit).</summary>
        public void Dispose() => this.cancellation.Cancel();

        private sealed class CacheSlot
        {
            public volatile TrackShape Shape;
            /// <summary>
            /// 1 holds a shape, 2 marks a finished build without one; new slots start at 0.
            /// </summary>
            public volatile int State;
            public long Timestamp;
            public volatile bool Stale;
            /// <summary>
            /// Starts completed, so slots seeded by Store report a finished load.
            /// </summary>
            public Task Loading = Task.CompletedTask;
        }
    }
}
