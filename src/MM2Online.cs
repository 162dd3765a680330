/*
 * Polls an HTTP room directory for the menu's room browser and holds the roster of carrier kinds
 * players can pick. MM2RoomDirectory works from Update while Active. Send starts an async Fetch,
 * Poll collects the finished Reply on a later frame, and Apply turns the status and JSON into
 * State, Rooms and the next poll time. At most one request is in flight at a time, tracked by
 * request and cancel, and End tears both down. MM2Roster keeps no state: it filters and cycles the
 * Selectable list, maps kinds to heights and scores preview textures by sampling pixels.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Moonmail2
{
    // /rooms read model for the menu's room browser.
    public sealed class MM2RoomDirectory : MonoBehaviour
    {
        public const float MinRefreshSeconds = 5.0f;
        public const float BusyBackoffSeconds = 20.0f;
        public const float ManualCooldownSeconds = 2.0f;
        public const float TimeoutSeconds = 8.0f;

        public enum Phase { Idle, Loading, Ready, Busy, Unavailable }
        public Phase State { get; private set; }
        public string LastReason { get; private set; } = "";
        public MM2OpenRoom[] Rooms { get; private set; } = new MM2OpenRoom[0];
        public long ServerNow { get; private set; }
        public int Fetches { get; private set; }
        public bool Active { get; private set; }
        private Task<Reply> request;
        private CancellationTokenSource cancel;
        /// <summary>
        /// nextAt starts at 0, so the first Update after Begin sends at once; refreshSeconds takes
        /// the server's cadence after each good reply.
        /// </summary>
        private float nextAt, manualAfter, refreshSeconds = MinRefreshSeconds;
        private MM2Menu menu;
        /// <summary>
        /// All instances share one client; when the eight second timeout expires SendAsync throws,
        /// and Fetch reports that as a transport failure.
        /// </summary>
        private static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient
        { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };
        /// <summary>
        /// transport is set by any exception in Fetch, which may leave status at 0 and body empty.
        /// </summary>
        private sealed class Reply { public long status; public string body = ""; public bool transport; public float retrySeconds; }

        public void Begin()
        {
            if (Active) return;
            if (menu == null) menu = GetComponent<MM2Menu>();
            Active = true;
            // A repeated Begin is ignored, while Begin after End moves Idle to Loading; the first
            // request itself is started by Update.
            if (State == Phase.Idle) State = Phase.Loading;
        }

        public void End()
        {
            Active = false;
            // Cancelling aborts an in-flight Fetch, and dropping request means its result is never
            // read.
            if (cancel != null) { cancel.Cancel(); cancel.Dispose(); cancel = null; }
            request = null;
            State = Phase.Idle;
            Rooms = new MM2OpenRoom[0];
        }

        // Manual refresh goes through the normal throttle; it only shortens the wait.
        public void Refresh()
        {
            if (!CanRefreshNow) return;
            // Setting nextAt to 0 lets the next Update send; the cooldown blocks another manual
            // refresh for two seconds, and once the reply arrives nextAt holds at least five
            // seconds anyway.
            manualAfter = Time.unscaledTime + ManualCooldownSeconds;
            nextAt = 0;
        }

        public bool CanRefreshNow => Active && request == null
            && Time.unscaledTime >= manualAfter && Time.unscaledTime >= nextAt;

        private void Update()
        {
            if (!Active) return;
            var online = menu != null ? menu.Online : null;
            if (online != null && online.RoomListStale) online.RoomListStale = false;
            // Returning here also leaves any in-flight request unpolled while the match is ready.
            if (online != null && online.MatchReady) return; // live session owns service traffic
            if (request != null) { Poll(); return; }
            if (Time.unscaledTime < nextAt) return;
            Send();
        }

        private void Send()
        {
            Uri origin; string reason;
            if (!MM2OnlineConfig.TryGetServiceUri(out origin, out reason))
            {
                // With nextAt at float.MaxValue, Update never reaches Send again.
                State = Phase.Unavailable; LastReason = reason; nextAt = float.MaxValue; return;
            }
            // No cap: browse everything and let the directory decide who is joinable.
            var uri = MM2OnlineConfig.OpenRooms(origin, MM2OnlineProtocol.Build, MM2OnlineProtocol.Version, null);
            // A reload after a good answer stays Ready, so the previous Rooms remain shown while
            // the new request runs.
            if (State != Phase.Ready) State = Phase.Loading;
            cancel = new CancellationTokenSource();
            request = Fetch(uri, cancel.Token);
            Fetches++;
        }

        private static async Task<Reply> Fetch(Uri uri, CancellationToken token)
        {
            var reply = new Reply();
            try
            {
                using (var message = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri))
                {
                    message.Headers.Accept.ParseAdd("application/json");
                    using (var response = await http.SendAsync(message, token).ConfigureAwait(false))
                    {
                        reply.status = (long)response.StatusCode;
                        var retry = response.Headers.RetryAfter;
                        if (retry != null)
                        {
                            // Either delay-seconds or an HTTP-date; never negative.
                            double seconds = 0;
                            if (retry.Delta.HasValue) seconds = retry.Delta.Value.TotalSeconds;
                            else if (retry.Date.HasValue) seconds = (retry.Date.Value - DateTimeOffset.UtcNow).TotalSeconds;
                            // An HTTP-date already in the past gives a negative difference, which
                            // is clamped to zero.
                            reply.retrySeconds = (float)Math.Max(0, seconds);
                        }
                        reply.body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure lands here, including cancellation and the client timeout, so Fetch
                // itself never throws.
                reply.transport = true;
            }
            return reply;
        }

        private void Poll()
        {
            if (!request.IsCompleted) return;
            Reply reply;
            // Fetch catches its own exceptions, but a faulted or cancelled task is still mapped to
            // a transport failure instead of reading Result.
            if (request.Status != TaskStatus.RanToCompletion)
            {
                reply = new Reply { transport = true };
            }
            else
            {
                reply = request.Result;
            }
            request = null;
            if (cancel != null) { cancel.Dispose(); cancel = null; }
            // Back off on failure/429/503; pace a clean 200 at the service's own cadence.
            Apply(reply.status, reply.body, reply.transport, out float wait);
            // The Retry-After header can only lengthen the wait Apply chose. Example: Apply picks
            // 20 seconds for a 503 and the header says 45, so the next poll is 45 seconds away.
            nextAt = Time.unscaledTime + Mathf.Max(wait, reply.retrySeconds);
        }

        // A failed or refused read degrades to Busy/Unavailable and clears the room list.
        public void Apply(long status, string body, bool transportError, out float wait)
        {
            wait = refreshSeconds;
            if (transportError) { Unavailable("network"); wait = BusyBackoffSeconds; return; }
            MM2OpenRoomList list = null;
            // A body that fails to parse counts as no body, so the busy wait below falls back to
            // its 20 second floor.
            try { list = JsonUtility.FromJson<MM2OpenRoomList>(body); } catch (Exception) { list = null; }
            // Example: a 429 whose body carries retryAfterMs 30000 gives max(20, 30) = 30 seconds;
            // a body asking for 5000 still waits 20.
            float busy = Mathf.Max(BusyBackoffSeconds,
                list == null ? 0 : Mathf.Max(list.refreshAfterMs, list.retryAfterMs) / 1000f);
            if (status == 429) { State = Phase.Busy; LastReason = "rate_limited"; Rooms = new MM2OpenRoom[0]; wait = busy; return; }
            // A 404 waits float.MaxValue, so polling stops. A 503 and every other non-200 status
            // back off by the busy wait and record a reason such as "http_500".
            if (status != 200) { Unavailable(status == 404 ? "no_directory" : status == 503 ? "directory_unavailable" : "http_" + status); wait = status == 404 ? float.MaxValue : busy; return; }
            // A 200 is still rejected when the body fails to parse, reports ok as false or carries
            // a different protocol version; the server's error text becomes the reason when
            // present.
            if (list == null || !list.ok || list.protocol != MM2OnlineProtocol.Version)
            {
                Unavailable(list != null && !string.IsNullOrEmpty(list.error) ? list.error : "bad_response");
                wait = BusyBackoffSeconds; return;
            }
            // Example: refreshAfterMs 3000 gives 3 seconds, raised to the five second floor, while
            // 12000 gives 12.
            refreshSeconds = Mathf.Max(MinRefreshSeconds, list.refreshAfterMs / 1000f);
            wait = refreshSeconds;
            ServerNow = list.now;
            var kept = new List<MM2OpenRoom>();
            if (list.rooms != null) foreach (var r in list.rooms)
            {
                // Rooms whose code does not normalize are dropped before any other check.
                if (r == null || MM2OnlineCode.Normalize(r.code) == null) continue;
                // Only four-player rooms with a plausible head count are joinable.
                if (r.capacity != 4) continue;
                if (r.players < 1 || r.players > 4) continue;
                // The cap is checked before the duplicate test, so the loop stops once 20 distinct
                // rooms are kept and later entries are never examined.
                if (kept.Count >= 20) break; // generous but bounded browser memory
                // Duplicates are compared by normalized code, so the first entry for a code wins.
                if (kept.Exists(k => MM2OnlineCode.Normalize(k.code) == MM2OnlineCode.Normalize(r.code))) continue;
                kept.Add(r);
            }
            Rooms = kept.ToArray();
            State = Phase.Ready;   // empty array is a real answer: "no rooms"
            LastReason = "";
        }

        private void Unavailable(string reason) { State = Phase.Unavailable; LastReason = reason; Rooms = new MM2OpenRoom[0]; }

        // Join button text: head count only.
        public static string Describe(MM2OpenRoom room, long serverNow)
        {
            return room.players + "/4 players";
        }

        private void OnDisable() { End(); }
    }

    public static class MM2Roster
    {
        /// <summary>
        /// All holds every enum value; Selectable is the subset, in the order players step through
        /// it.
        /// </summary>
        public static readonly CarrierKind[] All = (CarrierKind[])Enum.GetValues(typeof(CarrierKind));
        public static readonly CarrierKind[] Selectable = {
            CarrierKind.Post, CarrierKind.Relay, CarrierKind.Cargo, CarrierKind.Zip, CarrierKind.Tuck,
            CarrierKind.Dot, CarrierKind.Coil, CarrierKind.Fold, CarrierKind.Stamp };
        public static bool Approved(CarrierKind kind)
        {
            return Array.IndexOf(Selectable, kind) >= 0;
        }
        public static CarrierKind MoveFocus(CarrierKind kind, int delta)
        {
            int index = Array.IndexOf(Selectable, kind); if (index < 0) index = 0;
            // delta % count keeps the step within one lap, and adding count keeps the sum
            // non-negative. Example with nine entries: index 0 and delta -10 give -10 % 9 = -1,
            // then (0 - 1 + 9) % 9 = 8, the last entry. Kinds outside Selectable start from index
            // 0.
            int count = Selectable.Length; return Selectable[(index + delta % count + count) % count];
        }
        public static bool Provisional(CarrierKind kind) { return (int)kind >= 4; }
        public static float Height(CarrierKind kind)
        {
            switch (kind)
            {
                case CarrierKind.Cargo: return 3.7f;
                case CarrierKind.Relay: case CarrierKind.Coil: case CarrierKind.Stilt: return 3.3f;
                case CarrierKind.Tuck: case CarrierKind.Comet: return 2.65f;
                default: return 2.85f;
            }
        }

        // Reference thumbnails loaded from Resources.
        public static Texture2D Preview(CarrierKind kind) { return Resources.Load<Texture2D>("MM2/Previews/" + kind); }

        [Serializable]
        public sealed class PreviewEvidence
        {
            public bool readable, nonblank;
            public int samples, colorBins, luminanceRange;
            public float foregroundCoverage, edgeCoverage;
        }

        // Deterministic pixel evidence sampled on a coarse grid.
        public static PreviewEvidence InspectPreview(Texture2D image)
        {
            var evidence = new PreviewEvidence();
            // Unity's bool check also treats a destroyed texture as missing; the evidence then
            // keeps every field at its default, so nonblank is false.
            if (!image || !image.isReadable) return evidence;
            evidence.readable = true;
            Color32[] pixels = image.GetPixels32(); int width = image.width, height = image.height;
            // The first pixel serves as the background colour for the foreground test.
            Color32 background = pixels[0]; var bins = new HashSet<int>();
            int foreground = 0, edgeCandidates = 0, edgeMatches = 0;
            int minLuma = 255, maxLuma = 0;
            // The steps sample about 64 points per axis: a 256 pixel width steps by 4, while
            // widths under 128 step by 1 and sample every column.
            int stepX = Mathf.Max(1, width / 64), stepY = Mathf.Max(1, height / 64);
            for (int y = 0; y < height; y += stepY) for (int x = 0; x < width; x += stepX)
            {
                Color32 c = pixels[y * width + x]; evidence.samples++;
                int distance = Mathf.Abs(c.r - background.r) + Mathf.Abs(c.g - background.g) + Mathf.Abs(c.b - background.b);
                // A sample counts as foreground when it is not near transparent and either the
                // background is near transparent or its summed RGB distance from the background
                // exceeds 48.
                if (c.a > 32 && (background.a <= 32 || distance > 48)) foreground++;
                // Near-transparent samples still count in samples but add nothing to luminance,
                // colour bins or edges.
                if (c.a <= 32) continue;
                // The weights sum to 256, so the shift keeps lum between 0 and 255; pure white
                // gives 255.
                int lum = (c.r * 54 + c.g * 183 + c.b * 19) >> 8;
                minLuma = Mathf.Min(minLuma, lum); maxLuma = Mathf.Max(maxLuma, lum);
                // Three bits per channel give up to 512 bins; pure red (255, 0, 0) lands in bin 7
                // * 64 = 448.
                bins.Add((c.r >> 5) * 64 + (c.g >> 5) * 8 + (c.b >> 5));
                // Each sample is compared with the sample one step to its left in the same row, so
                // the first column adds no candidate.
                if (x >= stepX) { var previous = pixels[y * width + x - stepX]; edgeCandidates++;
                    if (previous.a > 32 && Mathf.Abs(c.r - previous.r) + Mathf.Abs(c.g - previous.g) + Mathf.Abs(c.b - previous.b) > 48) edgeMatches++; }
            }
            evidence.colorBins = bins.Count; evidence.luminanceRange = Mathf.Max(0, maxLuma - minLuma);
            evidence.foregroundCoverage = (float)foreground / Mathf.Max(1, evidence.samples);
            evidence.edgeCoverage = (float)edgeMatches / Mathf.Max(1, edgeCandidates);
            // All four thresholds must hold; a flat opaque single-colour image fails on colour
            // bins, luminance range and coverage.
            evidence.nonblank = evidence.foregroundCoverage >= .02f && evidence.colorBins >= 8
                && evidence.luminanceRange >= 24 && evidence.edgeCoverage >= .01f; return evidence;
        }

        public static bool Available(CarrierKind kind)
        {
            // A kind must be in Selectable and also pass MM2Selection78Content.Carrier.
            return Approved(kind) && MM2Selection78Content.Carrier(kind);
        }
        public static float Yaw(CarrierKind kind, bool right)
        {
            // The kind is not consulted; only the side picks one of two fixed angles.
            return right ? 152f : 28f;
        }
    }
}
