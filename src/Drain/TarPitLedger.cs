/*
 * Keeps a diagnostic book for each pool, fed by three kinds of call. Checkpoint records a stage's
 * before and after totals. Stroke records one deposit's breakdown and checks it against the poured
 * amount. Tick samples the pool's summed volume. Every entry goes through Add into a capped,
 * time-stamped line list, which LinesSince reads back, while Summary condenses the counters. Books
 * are created lazily by Of on first write and dropped by Destroyed, so the readers treat a missing
 * book as nothing booked. Checkpoint and Tick both move LastTotal, so drift shows only volume
 * changes that no checkpoint accounted for.
 */
using System.Collections.Generic;
using System.Globalization;
using DrainTarPit.Drain;
using KydlCore.Common;
using UnityEngine;
using WaterAndTarPools.Core;

namespace WaterAndTarPools.Drain
{
    /// <summary>
    ///     Measured stroke accounting, one book per pool keyed by the <see cref="LiquidVolume" />
    ///     object. This is a pure observer: it only records amounts that were already measured
    ///     and sums the cells back out of the finished state. Output:
    ///       - on each deposit stroke, one balance line comparing the poured amount with the
    ///         sum of its buckets, and the measured pool delta with the kept amount;
    ///       - while a pool was deposited to recently, a low-rate SERIES sample: the summed
    ///         volume minus the last booked point, flagged as drift when it is off zero;
    ///       - on pool destruction, a one-line summary when the pool was recently active.
    /// </summary>
    internal static class TarPitLedger
    {
        /// <summary>
        ///     Float tolerance for "balanced" (see Stroke).
        /// </summary>
        internal const float Tolerance = 0.001f;

        /// <summary>
        ///     A SERIES point whose delta is this far off zero is reported as drift.
        /// </summary>
        internal const float DriftThreshold = 0.01f;

        /// <summary>
        /// A pool counts as active while fewer than this many seconds have passed since its last
        /// Stroke; Tick samples and Destroyed prints a summary only then.
        /// </summary>
        private const float ActiveSeconds = 120f;

        /// <summary>
        /// Minimum gap between two SERIES samples of one pool, enforced through Book.NextSeries.
        /// </summary>
        private const float SeriesSeconds = 2f;

        /// <summary>
        /// Cap on kept lines per book; Add drops the oldest beyond it, so LinesSince can only see
        /// the newest 600 entries.
        /// </summary>
        private const int MaxLines = 600;

        /// <summary>
        ///     The books, keyed by pool; a pool's entry is removed in <see cref="Destroyed" />.
        /// </summary>
        internal static readonly Dictionary<LiquidVolume, Book> Books = new Dictionary<LiquidVolume, Book>();

        /// <summary>
        /// Returns the pool's book, creating and storing an empty one on first use; every writer
        /// goes through here. The pool must be non-null, since a null dictionary key throws.
        /// </summary>
        internal static Book Of(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Every("Book.Of", 2.0, $"Book.Of(v={v})");
            if (!Books.TryGetValue(v, out var b)) Books[v] = b = new Book();
            var r = b;
            if (RuleLog.IsOn()) ModLog.Every("Book.Of:43", 2.0, $"Book.Of: returns {r} (line 43)");
            return r;
        }

        /// <summary>
        /// True only when a book exists and its last deposit is under ActiveSeconds ago; a fresh
        /// book's LastDeposit of -999 keeps it inactive until its first Stroke, e.g. at Time.time
        /// 50 the gap is 1049, well over 120.
        /// </summary>
        internal static bool Active(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Every("Book.Active", 2.0, $"Book.Active(v={v})");
            var r = v != null && Books.TryGetValue(v, out var b) &&
                    Time.time - b.LastDeposit < ActiveSeconds;
            if (RuleLog.IsOn()) ModLog.Every("Book.Active:50", 2.0, $"Book.Active: returns {r} (line 50)");
            return r;
        }

        /// <summary>
        /// Three decimals with the invariant culture, so log lines use a dot separator whatever the
        /// machine's locale.
        /// </summary>
        private static string F(float x)
        {
            return x.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Identifies a pool in log lines by its Unity instance ID plus its world position to one
        /// decimal.
        /// </summary>
        private static string Id(LiquidVolume v)
        {
            return "poolId=" + v.GetInstanceID() + " @ " + v.transform.position.ToString("0.0");
        }

        /// <summary>
        /// Running counters for one pool: Poured and Kept sum every Stroke, Unbalanced counts
        /// strokes failing either balance check, and Drift sums only SERIES deltas above
        /// DriftThreshold. LastTotal starts as NaN so the first SERIES sample reports zero delta.
        /// </summary>
        internal sealed class Book
        {
            public int Strokes;
            public int Unbalanced;
            public double Poured;
            public double Kept;
            public double MaxAbsResidual;
            public double Drift;
            public float LastDeposit = -999f;
            public float NextSeries;
            public float LastTotal = float.NaN;
            /// <summary>
            /// Time-stamped lines in insertion order, trimmed from the front by Add.
            /// </summary>
            public readonly List<KeyValuePair<float, string>> Lines = new List<KeyValuePair<float, string>>();
            /// <summary>
            /// Summed before-to-after change per stage name, accumulated by Checkpoint and read by
            /// StageDelta.
            /// </summary>
            public readonly Dictionary<string, double> StageDelta = new Dictionary<string, double>();
        }

        /// <summary>
        /// Appends a line stamped with Time.time, creating the book if needed; when the debug
        /// setting is on the line is also written to the info log with the pool's ID.
        /// </summary>
        internal static void Add(LiquidVolume v, string line)
        {
            var b = Of(v);
            b.Lines.Add(new KeyValuePair<float, string>(Time.time, line));
            // Removing from index 0 keeps the newest MaxLines; e.g. at 601 lines one line is
            // dropped.
            if (b.Lines.Count > MaxLines) b.Lines.RemoveRange(0, b.Lines.Count - MaxLines);
            if (DrainTarPit.ModSettings.DebugLog.Value)
                ModLog.Info("Ledger " + Id(v) + " t=" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) +
                            ": " + line);
        }

        /// <summary>
        /// Sets LastTotal to after, so the next SERIES sample measures only change since this
        /// point, and adds after - before to the stage's running delta; e.g. 10→9.5 then 9.5→9.2
        /// for one stage leaves it at -0.8.
        /// </summary>
        internal static void Checkpoint(LiquidVolume v, string stage, float before, float after, string note = "")
        {
            if (RuleLog.IsOn()) ModLog.Every("Book.Checkpoint", 2.0, $"Book.Checkpoint(v={v}, stage={stage}, before={before}, after={after}, note={note})");
            var b = Of(v);
            b.LastTotal = after;
            // A stage seen for the first time leaves s at 0, so its sum starts from this delta.
            b.StageDelta.TryGetValue(stage, out var s);
            b.StageDelta[stage] = s + (after - before);
            Add(v, "CHECKPOINT " + stage + " total " + F(before) + " -> " + F(after) + " (delta " + F(after - before) +
                   ")" + (string.IsNullOrEmpty(note) ? "" : " " + note));
        }

        /// <summary>
        /// Per-stroke inputs passed to Stroke as one value; Cell2 converts the fill result's
        /// per-cell amounts into the same unit as Poured, NextPool, EdgeDiscarded and Measured.
        /// </summary>
        internal readonly struct StrokeAmounts
        {
            internal StrokeAmounts(int hop, float poured, float cell2, float nextPool, float edgeDiscarded,
                float measured)
            {
                if (RuleLog.IsOn()) ModLog.Every("StrokeAmounts.StrokeAmounts", 2.0, $"StrokeAmounts.StrokeAmounts(hop={hop}, poured={poured}, cell2={cell2}, nextPool={nextPool}, edgeDiscarded={edgeDiscarded}, measured={measured})");
                Hop = hop;
                Poured = poured;
                Cell2 = cell2;
                NextPool = nextPool;
                EdgeDiscarded = edgeDiscarded;
                Measured = measured;
            }

            internal int Hop { get; }
            internal float Poured { get; }
            internal float Cell2 { get; }
            internal float NextPool { get; }
            internal float EdgeDiscarded { get; }
            internal float Measured { get; }
        }

        /// <summary>
        /// Scales each fill-result bucket by Cell2, adds the next-pool and edge-discarded amounts
        /// to form the budget, and checks two balances. It also stamps LastDeposit, which makes the
        /// pool active for Tick and Destroyed.
        /// </summary>
        internal static void
            Stroke(LiquidVolume v, StrokeAmounts s, HeightField.FillResult r)
        {
            if (RuleLog.IsOn()) ModLog.Every("StrokeAmounts.Stroke", 2.0, $"StrokeAmounts.Stroke(v={v}, s={s}, r={r})");
            int hop = s.Hop;
            float poured = s.Poured;
            float cell2 = s.Cell2;
            float nextPool = s.NextPool;
            float edgeDiscarded = s.EdgeDiscarded;
            float measured = s.Measured;
            var b = Of(v);
            b.LastDeposit = Time.time;
            float retained = r.Retained * cell2;
            float innerBasins = r.OtherBasins * cell2;
            float outside = r.Outside * cell2;
            float rimRemoved = r.RimRemoved * cell2;
            float overflowRemoved = r.OverflowRemoved * cell2;
            float unplaced = r.Unplaced * cell2;
            float numeric = r.Numeric * cell2;
            // Every destination the poured amount can reach; e.g. poured 1.000 with buckets
            // summing 0.9995 gives a residual of 0.0005, within Tolerance.
            float budget = retained + innerBasins + outside + nextPool + edgeDiscarded + rimRemoved + overflowRemoved +
                           unplaced + numeric;
            float residual = poured - budget;
            // Kept is only what stays on this pool's grid (basin, inner basins, outside the rim),
            // which is what the measured pool delta is compared against.
            float kept = retained + innerBasins + outside;
            float measureResidual = measured - kept;
            // Both checks must pass; the measured one scales with the pour, allowing max(0.001,
            // poured × 1e-4), so a pour of 50 allows a difference of 0.005.
            bool balanced =
                Mathf.Abs(residual) <= Tolerance &&
                Mathf.Abs(measureResidual) <= Mathf.Max(Tolerance, poured * 1e-4f);

            b.Strokes++;
            b.Poured += poured;
            b.Kept += kept;
            // Tracks the largest absolute residual over all strokes, balanced ones included.
            if (Mathf.Abs(residual) > b.MaxAbsResidual) b.MaxAbsResidual = Mathf.Abs(residual);
            if (!balanced) b.Unbalanced++;

            // One line per stroke listing every bucket in budget order, both differences and the
            // verdict; an infinite pool rim prints as closed and a missing pool as a question
            // mark.
            Add(v, "STROKE hop " + hop + ": poured " + F(poured) + " = basin " + F(retained) + " + innerBasins " +
                   F(innerBasins) + " + outsideRim " + F(outside) + " + nextPool " + F(nextPool) + " + edgeDiscarded " +
                   F(edgeDiscarded) + " + rimRemoved " + F(rimRemoved) + " + overflowRemoved " + F(overflowRemoved) +
                   " + unplaced " + F(unplaced) + " + numeric " + F(numeric) + " | residual " + F(residual) +
                   " (tolerance " + F(Tolerance) + ") | measured pool delta " + F(measured) + " vs kept " + F(kept) +
                   " (diff " + F(measureResidual) + ") | " + (balanced ? "BALANCED" : "UNBALANCED") +
                   " | pool rim " +
                   (r.Pool != null
                       ? (float.IsInfinity(r.Pool.Rim) ? "closed" : F(r.Pool.Rim)) +
                         (r.Pool.Enclosed ? " enclosed" : " not-enclosed")
                       : "?") +
                   ", passes " + r.Passes + ", rim crossings " + r.RimCrossings);
        }

        /// <summary>
        ///     The summed checkpoint delta booked for the given stage of this pool, or 0.
        /// </summary>
        internal static double StageDelta(LiquidVolume v, string stage)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.StageDelta(v={v}, stage={stage})");
            // A null pool or a missing book also gives 0.
            var r = v != null && Books.TryGetValue(v, out var b) && b.StageDelta.TryGetValue(stage, out var d) ? d : 0.0;
            if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.StageDelta: returns {r} (line 119)");
            return r;
        }

        /// <summary>
        ///     SERIES sample for a pool, at most once per SeriesSeconds and only while the pool
        ///     was deposited to within ActiveSeconds.
        /// </summary>
        internal static void Tick(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Every("StrokeAmounts.Tick", 2.0, $"StrokeAmounts.Tick(v={v})");
            // Skips when there is no book, when the last deposit is ActiveSeconds or more ago, or
            // when the next sample time has not come; a new book's NextSeries of 0 lets the first
            // active call sample at once.
            if (v == null || !Books.TryGetValue(v, out var b) || Time.time - b.LastDeposit >= ActiveSeconds ||
                Time.time < b.NextSeries)
            {
                if (RuleLog.IsOn()) ModLog.Every("StrokeAmounts.Tick:126", 2.0, $"StrokeAmounts.Tick: returns (line 126) - inputs (v={v})");
                return;
            }

            // The next slot is set before measuring, which holds the rate to one sample per
            // SeriesSeconds.
            b.NextSeries = Time.time + SeriesSeconds;
            float total = TarPits.TotalVolume(v);
            // The delta is measured against the last booked point, which a Checkpoint may have
            // moved; e.g. LastTotal 12.000 and total 11.980 give -0.020, past DriftThreshold, so
            // it is flagged and added to Drift.
            float delta = float.IsNaN(b.LastTotal) ? 0f : total - b.LastTotal;
            bool suspicious = Mathf.Abs(delta) > DriftThreshold;
            if (suspicious) b.Drift += delta;
            Add(v, "SERIES total " + F(total) + " delta since the last booked point " + F(delta) +
                   (suspicious ? " DRIFT (no deposit / wall pass / film shed booked it)" : ""));
            // The sample becomes the new reference, so each drift is counted once.
            b.LastTotal = total;
        }

        /// <summary>
        /// Condenses the book's counters into one line, with the residual at four decimals; a null
        /// pool or missing book gets a fixed message.
        /// </summary>
        internal static string Summary(LiquidVolume v)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.Summary(v={v})");
            if (v == null || !Books.TryGetValue(v, out var b)) { if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.Summary: returns \"ledger: nothing booked for this pool\" (line 140) - inputs (v={v})"); return "ledger: nothing booked for this pool"; }

            return "ledger: strokes " + b.Strokes + ", poured " + b.Poured.ToString("0.000", CultureInfo.InvariantCulture) +
                   ", kept " + b.Kept.ToString("0.000", CultureInfo.InvariantCulture) + ", unbalanced strokes " +
                   b.Unbalanced + ", max |residual| " + b.MaxAbsResidual.ToString("0.0000", CultureInfo.InvariantCulture) +
                   ", unexplained drift " + b.Drift.ToString("0.000", CultureInfo.InvariantCulture) + " m3";
        }

        /// <summary>
        /// Returns the book's lines stamped at or after since, oldest first, each prefixed with its
        /// time; a null pool or missing book gives an empty list.
        /// </summary>
        internal static List<string> LinesSince(LiquidVolume v, float since)
        {
            if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.LinesSince(v={v}, since={since})");
            var r = new List<string>();
            if (v == null || !Books.TryGetValue(v, out var b)) { var result = r; if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.LinesSince: returns {result} (line 151)"); return result; }

            foreach (var e in b.Lines)
                if (e.Key >= since)
                    r.Add("t=" + e.Key.ToString("0.00", CultureInfo.InvariantCulture) + " " + e.Value);
            { var _lss = r; if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.LinesSince: returns {_lss} (line 153)"); return _lss; }
        }

        /// <summary>
        ///     Close a destroyed pool's book, printing its summary into the log first when it
        ///     was recently active.
        /// </summary>
        internal static void Destroyed(LiquidVolume v)
        {
            if (v == null || !Books.TryGetValue(v, out var b)) { if (RuleLog.IsOn()) ModLog.Verbose($"StrokeAmounts.Destroyed: returns (line 160) - inputs (v={v})"); return; }

            // Summary reads the book, so it must run before the entry is removed.
            if (Time.time - b.LastDeposit < ActiveSeconds)
                ModLog.Verbose("Ledger " + Id(v) + ": pool destroyed / unloaded while active; " + Summary(v));
            // A later write through Of for this pool would start a fresh, empty book.
            Books.Remove(v);
        }
    }
}
