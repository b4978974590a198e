/*
 * Turns rate samples and health probes into retained monitoring history: one-minute speed buckets,
 * hour rows, raw health points and outage records. Every rate sample updates an hourly running
 * average and also goes into a single open minute. That minute is merged into the closed bucket
 * list once a sample for a later minute arrives, while samples for an earlier minute are merged
 * into the list directly. Health probes add their covered seconds to the hour row and open, extend
 * or close one pending outage, which is kept only if it qualifies. The readers combine closed data
 * with the live minute and live outage without changing stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DaldaDor.Monitor;

/// <summary>Feeds fixed 60-second buckets and hour rows, records health
/// probes, segments outages, and provides prune/clear.</summary>
public sealed class MonitorHistoryRecorder
{
    /// <summary>
    /// Speed buckets and health points share this 24-hour window; outages are aged by their start
    /// and hour rows by their end.
    /// </summary>
    public const int SpeedRetentionSeconds = 24 * 60 * 60;
    public const int OutageRetentionSeconds = 30 * 24 * 60 * 60;
    public const int HourRetentionSeconds = 30 * 24 * 60 * 60;
    /// <summary>
    /// Upper bound on kept outage records; the oldest beyond it are dropped.
    /// </summary>
    public const int MaxOutages = 500;

    // Restored records timestamped beyond now plus this tolerance are
    // discarded.
    public const int FutureToleranceSeconds = 5 * 60;

    List<SpeedBucket> _speed = new();
    List<HealthPoint> _health = new();
    List<OutageRecord> _closedOutages = new();
    Dictionary<long, HourRow> _hours = new();
    /// <summary>
    /// Time of the previous health probe, used to weight the next probe by the gap between them;
    /// null until the first probe and after Clear.
    /// </summary>
    long? _lastProbeT;

    /// <summary>
    /// Running totals for the minute slot still receiving samples; N is the summed weight and the
    /// sums are weighted, so SumD / N is the mean.
    /// </summary>
    sealed class OpenMinute
    {
        public long T;
        public int N;
        public double SumD, SumU, MaxD, MaxU;
        public void Add(double d, double u, int weight)
        {
            N += weight;
            SumD += d * weight;
            SumU += u * weight;
            // Maxima track the peak rate regardless of weight.
            MaxD = Math.Max(MaxD, d);
            MaxU = Math.Max(MaxU, u);
        }
    }

    /// <summary>
    /// Outage being built from consecutive bad probes; Kind holds the worst status seen so far.
    /// </summary>
    sealed class OpenOutage
    {
        public long Start;
        public HealthStatus Kind;
        public int BadCount;
        public long LastBad;
        /// <summary>
        /// A Poor run needs at least two bad probes to count, while any worse status counts from
        /// its first probe; runs that do not qualify are discarded on close and hidden from
        /// readers.
        /// </summary>
        public bool Qualifies => Kind != HealthStatus.Poor || BadCount >= 2;
    }

    OpenMinute? _minute;
    OpenOutage? _open;

    public MonitorHistoryRecorder() { }

    /// <summary>Restore from a (already parsed) document and prune.</summary>
    public MonitorHistoryRecorder(MonitorHistoryDocument document, DateTimeOffset now)
    {
        _speed = new List<SpeedBucket>();
        _health = new List<HealthPoint>();
        _closedOutages = new List<OutageRecord>();
        _hours = new Dictionary<long, HourRow>();
        // Records more than five minutes past now are dropped here; records that are too old are
        // trimmed later by Prune.
        var limit = now.ToUnixTimeSeconds() + FutureToleranceSeconds;

        _speed = (document.Speed ?? []).Where(b => b is not null && b.T <= limit).ToList();
        _health = (document.Health ?? []).Where(h => h is not null && h.T <= limit).ToList();

        // An outage persisted as ongoing closes at its last bad probe, or at
        // its start when no bad probe is known.
        foreach (var outage in (document.Outages ?? []).Where(o => o is not null && o.Start <= limit))
        {
            var row = outage;
            if (row.End is null)
            {
                // A restored ongoing outage ends at the latest restored probe at or after its
                // start whose status is Poor or worse; probes without a status compare as the
                // enum's default value.
                var lastBad = _health
                    .Where(h => h.T >= outage.Start && h.Status.GetValueOrDefault() >= HealthStatus.Poor)
                    .Select(h => (long?)h.T).Max();
                row = outage with { End = lastBad ?? outage.Start, EndReason = OutageRecord.Stopped };
            }
            _closedOutages.Add(row);
        }

        foreach (var h in (document.Hours ?? []).Where(h => h is not null && h.T <= limit))
        {
            // Realigns to the hour start, and the extra modulo keeps negative times correct; a row
            // for an hour already seen overwrites the earlier one, and counts are clamped to the
            // 3600 seconds an hour holds.
            var hour = h.T - ((h.T % 3600) + 3600) % 3600;
            _hours[hour] = h with
            {
                T = hour,
                Hm = Math.Clamp(h.Hm, 0, 3600),
                N = Math.Clamp(h.N, 0, 3600),
                DAvg = Math.Max(0, h.DAvg),
                UAvg = Math.Max(0, h.UAvg),
                DMax = Math.Max(0, h.DMax),
                UMax = Math.Max(0, h.UMax)
            };
        }
        // Restored data may be older than retention, so it is trimmed against now straight away.
        Prune(now);
    }

    // ---- speed buckets --------------------------------------------------

    /// <summary>Adds one rate sample to the one-minute bucket containing
    /// the given time.</summary>
    public void RecordRate(double downBytesPerSecond, double upBytesPerSecond, DateTimeOffset at)
        => Accumulate(FloorTo(at.ToUnixTimeSeconds(), 60), Math.Max(0, downBytesPerSecond), Math.Max(0, upBytesPerSecond), 1);

    /// <summary>
    /// Floors t to a multiple of size, also for negative t: t=-1 and size=60 give
    /// ((-1%60)+60)%60=59, so the result is -60.
    /// </summary>
    static long FloorTo(long t, long size) => t - (((t % size) + size) % size);

    /// <summary>Spreads a constant rate over the seconds in (from, to],
    /// weighting each one-minute bucket by the seconds it covers.</summary>
    public void RecordInterval(double downBytesPerSecond, double upBytesPerSecond, DateTimeOffset from, DateTimeOffset to)
    {
        var f = from.ToUnixTimeSeconds();
        var t = to.ToUnixTimeSeconds();
        var d = Math.Max(0, downBytesPerSecond);
        var u = Math.Max(0, upBytesPerSecond);
        // Each second s stands for the span (s-1, s] and goes to the minute holding s-1. Example:
        // from=50, to=130 gives weight 10 to slot 0 (seconds 51–60), 60 to slot 60 and 10 to slot
        // 120, 80 seconds in total; to <= from records nothing.
        for (var s = f + 1; s <= t;)
        {
            var slot = FloorTo(s - 1, 60);
            var slotEnd = Math.Min(t, slot + 60);
            Accumulate(slot, d, u, (int)(slotEnd - s + 1));
            s = slotEnd + 1;
        }
    }

    /// <summary>
    /// Keeps a weighted running mean per hour: a row with N=30 and DAvg=100, given d=200 with
    /// weight 30, gets next=60 and DAvg=(3000+6000)/60=150. N is capped at 3600, and the maxima
    /// keep the largest rounded rate.
    /// </summary>
    void AddToHour(long slot, double d, double u, int weight)
    {
        var hour = FloorTo(slot, 3600);
        _hours.TryGetValue(hour, out var h);
        h ??= new HourRow { T = hour };
        var next = h.N + weight;
        _hours[hour] = h with
        {
            N = Math.Min(3600, next),
            DAvg = Round(((double)h.DAvg * h.N + d * weight) / next),
            UAvg = Round(((double)h.UAvg * h.N + u * weight) / next),
            DMax = Math.Max(h.DMax, Round(d)),
            UMax = Math.Max(h.UMax, Round(u))
        };
    }

    /// <summary>
    /// Hour rows are updated first for every sample, late ones included.
    /// </summary>
    void Accumulate(long slot, double d, double u, int weight)
    {
        AddToHour(slot, d, u, weight);
        // A sample for an earlier slot than the open minute is merged straight into the closed
        // list and leaves the open minute alone; a later slot closes the open minute first.
        if (_minute is { } m && m.T != slot)
        {
            if (slot < m.T)
            {
                var late = new OpenMinute { T = slot };
                late.Add(d, u, weight);
                Merge(ToBucket(late), _speed);
                return;
            }
            Merge(ToBucket(m), _speed);
            _minute = null;
        }
        _minute ??= new OpenMinute { T = slot };
        _minute.Add(d, u, weight);
    }

    // ---- health + hour rows ---------------------------------------------

    public void RecordHealth(HealthStatus status, double? rttMs, int lost, int sent, DateTimeOffset at, int intervalSeconds = 60)
    {
        // Non-positive intervals fall back to 60 seconds.
        var t = at.ToUnixTimeSeconds();
        var interval = intervalSeconds > 0 ? intervalSeconds : 60;
        // Weight is the gap since the previous probe, capped at the interval and floored at zero:
        // with interval 60, a previous probe at 1000 and this one at 1030, the weight is 30. The
        // first probe counts the full interval, and Hm is capped at 3600.
        var weight = _lastProbeT is { } previous
            ? (int)Math.Min(interval, Math.Max(0, t - previous)) : interval;
        _lastProbeT = t;
        var hour = FloorTo(t, 3600);
        _hours.TryGetValue(hour, out var row);
        row ??= new HourRow { T = hour };
        _hours[hour] = row with { Hm = Math.Min(3600, row.Hm + weight) };

        // RTT is rounded half away from zero, so 12.5 ms is stored as 13.
        _health.Add(new HealthPoint
        {
            T = t,
            S = HistoryNames.Name(status),
            Rtt = rttMs is { } r ? (int)Math.Round(r, MidpointRounding.AwayFromZero) : null,
            Lost = lost,
            Sent = sent
        });

        // Statuses at or above Poor extend the open outage or start one; the first healthier probe
        // closes it.
        if (status >= HealthStatus.Poor)
        {
            if (_open is { } o)
            {
                o.BadCount++;
                o.LastBad = t;
                o.Kind = (HealthStatus)Math.Max((int)o.Kind, (int)status);
            }
            else
            {
                _open = new OpenOutage { Start = t, Kind = status, BadCount = 1, LastBad = t };
            }
        }
        else if (_open is { } o2)
        {
            // A recovered outage ends at the good probe's time, not at the last bad one.
            Close(o2, t, OutageRecord.Recovered);
            _open = null;
        }
    }

    /// <summary>Close any ongoing outage at its last bad probe.</summary>
    public void StopMonitoring()
    {
        if (_open is not { } o) return;
        // A stopped outage ends at its last bad probe, since nothing is known after it.
        Close(o, o.LastBad, OutageRecord.Stopped);
        _open = null;
    }

    // ---- retention / clear / snapshot -----------------------------------

    public void Prune(DateTimeOffset now)
    {
        var t = now.ToUnixTimeSeconds();
        PruneLists(_speed, _health, _closedOutages, t);
        PruneHours(_hours, t);
    }

    /// <summary>
    /// Also drops the live minute, the pending outage and the probe timing, so the next probe is
    /// weighted as a first one.
    /// </summary>
    public void Clear()
    {
        _speed = new List<SpeedBucket>();
        _health = new List<HealthPoint>();
        _closedOutages = new List<OutageRecord>();
        _hours = new Dictionary<long, HourRow>();
        _lastProbeT = null;
        _minute = null;
        _open = null;
    }

    /// <summary>Closed buckets plus the live partial minute.</summary>
    public IReadOnlyList<SpeedBucket> SpeedBuckets
    {
        get
        {
            // Works on a copy, so the live minute stays open and can still take samples.
            var all = _speed.ToList();
            if (_minute is { } m) Merge(ToBucket(m), all);
            return all.OrderBy(b => b.T).ToList();
        }
    }

    public IReadOnlyList<HealthPoint> HealthHistory => _health.ToList();
    public IReadOnlyList<HourRow> Hours => _hours.Values.OrderBy(h => h.T).ToList();

    /// <summary>Closed outages plus the live qualifying one (End null).</summary>
    public IReadOnlyList<OutageRecord> Outages
    {
        get
        {
            // The live outage is appended after sorting, so it is always last.
            var all = _closedOutages.OrderBy(o => o.Start).ToList();
            if (_open is { Qualifies: true } o)
                all.Add(new OutageRecord { Start = o.Start, End = null, Kind = HistoryNames.Name(o.Kind), EndReason = null });
            return all;
        }
    }

    /// <summary>
    /// True only while the pending outage already qualifies; a single Poor probe does not count.
    /// </summary>
    public bool HasOngoingOutage => _open is { Qualifies: true };

    /// <summary>Durable snapshot, pruned to retention; a qualifying ongoing
    /// outage is included as an active row (End null).</summary>
    public MonitorHistoryDocument ToDocument(DateTimeOffset now)
    {
        var t = now.ToUnixTimeSeconds();
        // Only these copies are pruned, so the recorder keeps its data until Prune is called.
        var speed = _speed.ToList();
        if (_minute is { } m) Merge(ToBucket(m), speed);
        var health = _health.ToList();
        var outages = _closedOutages.ToList();
        var hours = new Dictionary<long, HourRow>(_hours);
        PruneLists(speed, health, outages, t);
        PruneHours(hours, t);
        var all = outages.OrderBy(o => o.Start).ToList();
        if (_open is { Qualifies: true } o)
            all.Add(new OutageRecord { Start = o.Start, End = null, Kind = HistoryNames.Name(o.Kind), EndReason = null });
        return new MonitorHistoryDocument
        {
            Speed = speed.OrderBy(b => b.T).ToList(),
            Health = health,
            Outages = all,
            Hours = hours.Values.OrderBy(h => h.T).ToList()
        };
    }

    /// <summary>Aligned contiguous buckets for the range, one per slot
    /// (hour rows for hourly ranges); slots without data are explicit
    /// gaps.</summary>
    public IReadOnlyList<ChartBucket> Buckets(MonitorHistoryRange range, DateTimeOffset now)
    {
        // Hourly ranges read hour rows directly; other ranges aggregate the minute buckets.
        if (MonitorHistoryRanges.IsHourly(range)) return HourlyBuckets(range, now);
        var nowT = now.ToUnixTimeSeconds();
        var slot = MonitorHistoryRanges.SlotSeconds(range);
        var count = MonitorHistoryRanges.SlotCount(range);
        // The window is count slots ending with the slot containing now: slot 300, count 12 and
        // now 3700 give end 3600 and start 300, covering [300, 3900).
        var end = FloorTo(nowT, slot);
        var start = end - (count - 1) * slot;

        // Per-slot sums are weighted by each bucket's N, so the mean is taken over samples, not
        // buckets.
        var totals = new Dictionary<long, (long weight, double d, double u, long dMax, long uMax)>();
        foreach (var b in SpeedBuckets)
        {
            if (b.T < start || b.T >= end + slot) continue;
            var key = FloorTo(b.T, slot);
            var cur = totals.TryGetValue(key, out var v) ? v : default;
            cur.weight += b.N;
            cur.d += b.DAvg * (double)b.N;
            cur.u += b.UAvg * (double)b.N;
            cur.dMax = Math.Max(cur.dMax, b.DMax);
            cur.uMax = Math.Max(cur.uMax, b.UMax);
            totals[key] = cur;
        }

        var result = new List<ChartBucket>(count);
        for (var i = 0; i < count; i++)
        {
            var t = start + i * slot;
            // Slots with no buckets, or only zero-weight ones, become gaps with zero values.
            if (!totals.TryGetValue(t, out var total) || total.weight <= 0)
                result.Add(new ChartBucket(t, true, 0, 0, 0, 0));
            else
                result.Add(new ChartBucket(t, false,
                    Round(total.d / total.weight), Round(total.u / total.weight), total.dMax, total.uMax));
        }
        return result;
    }

    /// <summary>
    /// Hours with N of 0 are gaps, even when health probes have set Hm.
    /// </summary>
    List<ChartBucket> HourlyBuckets(MonitorHistoryRange range, DateTimeOffset now)
    {
        var count = MonitorHistoryRanges.SlotCount(range);
        var current = FloorTo(now.ToUnixTimeSeconds(), 3600);
        var start = current - (count - 1) * 3600L;
        var result = new List<ChartBucket>(count);
        for (var i = 0; i < count; i++)
        {
            var t = start + i * 3600L;
            result.Add(_hours.TryGetValue(t, out var row) && row.N > 0
                ? new ChartBucket(t, false, row.DAvg, row.UAvg, row.DMax, row.UMax)
                : new ChartBucket(t, true, 0, 0, 0, 0));
        }
        return result;
    }

    void Close(OpenOutage outage, long end, string reason)
    {
        // Runs that do not qualify, such as a lone Poor probe, leave no record.
        if (!outage.Qualifies) return;
        _closedOutages.Add(new OutageRecord
        {
            Start = outage.Start,
            End = end,
            Kind = HistoryNames.Name(outage.Kind),
            EndReason = reason
        });
        // Trims from the front of the list, which holds records in insertion order.
        CapOutages(_closedOutages);
    }

    static void PruneLists(List<SpeedBucket> speed, List<HealthPoint> health, List<OutageRecord> outages, long nowT)
    {
        speed.RemoveAll(b => b.T < nowT - SpeedRetentionSeconds);
        health.RemoveAll(h => h.T < nowT - SpeedRetentionSeconds);
        outages.RemoveAll(o => o.Start < nowT - OutageRetentionSeconds);
        // After age filtering, sorting by start makes the cap drop the oldest outages.
        if (outages.Count > MaxOutages)
        {
            outages.Sort((a, b) => a.Start.CompareTo(b.Start));
            outages.RemoveRange(0, outages.Count - MaxOutages);
        }
    }

    static void PruneHours(Dictionary<long, HourRow> hours, long nowT)
    {
        // An hour is removed once its end falls at or before the 30-day cutoff, so an hour only
        // partly past it stays.
        foreach (var k in hours.Keys.Where(k => k + 3600 <= nowT - HourRetentionSeconds).ToList())
            hours.Remove(k);
    }

    static void CapOutages(List<OutageRecord> outages)
    {
        if (outages.Count > MaxOutages)
            outages.RemoveRange(0, outages.Count - MaxOutages);
    }

    /// <summary>
    /// Half values round away from zero, so 2.5 becomes 3.
    /// </summary>
    static long Round(double value) => (long)Math.Round(value, MidpointRounding.AwayFromZero);

    static SpeedBucket ToBucket(OpenMinute m)
    {
        // Guards the division when no weight was added; the averages use the full N, although the
        // stored N is capped at 60.
        var samples = Math.Max(1, m.N);
        return new SpeedBucket
        {
            T = m.T,
            N = Math.Min(60, m.N),
            DAvg = Round(m.SumD / samples),
            UAvg = Round(m.SumU / samples),
            DMax = Round(m.MaxD),
            UMax = Round(m.MaxU)
        };
    }

    /// <summary>Merge into an existing same-T closed bucket (late sample
    /// for a slot the minute rollover already closed).</summary>
    static void Merge(SpeedBucket b, List<SpeedBucket> list)
    {
        // Combines by weight: an existing bucket with N=40 and DAvg=100 plus a new one with N=20
        // and DAvg=400 gives (4000+8000)/60=200, and N is capped at 60.
        var i = list.FindIndex(x => x.T == b.T);
        if (i < 0)
        {
            list.Add(b);
            return;
        }
        var e = list[i];
        var total = e.N + b.N;
        // When both counts are zero, the existing bucket stays unchanged.
        if (total <= 0) return;
        list[i] = new SpeedBucket
        {
            T = e.T,
            N = Math.Min(60, total),
            DAvg = Round((double)(e.DAvg * e.N + b.DAvg * b.N) / total),
            UAvg = Round((double)(e.UAvg * e.N + b.UAvg * b.N) / total),
            DMax = Math.Max(e.DMax, b.DMax),
            UMax = Math.Max(e.UMax, b.UMax)
        };
    }
}
