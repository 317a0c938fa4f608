/*
 * Keeps a per-pool audit book of liquid movements, so volume gains and losses can be checked
 * against what each pour claims. Stroke books one deposit, splits it into destinations and marks
 * it balanced or not. Checkpoint records stage totals and sets the reference total. While a
 * deposit is recent, Tick samples the pool's total every two seconds and flags changes no booked
 * step explains. Lines are timestamped, capped and optionally echoed to the log, and Destroyed
 * drops the book when the pool goes away.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WaterAndTarPools.Drain
{
    internal static class TarPitLedger
    {
        internal const float Tolerance = 0.001f;
        internal const float DriftThreshold = 0.01f;
        /// <summary>
        /// A pool counts as active for this long after its last Stroke; Tick samples and Destroyed
        /// reports only within that window.
        /// </summary>
        private const float ActiveSeconds = 120f;
        private const float SeriesSeconds = 2f;
        private const int MaxLines = 600;

        internal static readonly System.Collections.Generic.Dictionary<LiquidVolume, Book> Books =
            new System.Collections.Generic.Dictionary<LiquidVolume, Book>();

        internal sealed class Book
        {
            /// <summary>
            /// LastDeposit starts at -999, so a fresh book reads as inactive until its first
            /// Stroke; a NextSeries of 0 lets the first Tick after that sample at once.
            /// </summary>
            public float LastDeposit = -999f, NextSeries;
            /// <summary>
            /// NaN means there is no reference total yet; the first Tick then books a zero delta
            /// instead of comparing against nothing.
            /// </summary>
            public float LastTotal = float.NaN;
            public readonly List<KeyValuePair<float, string>> Lines = new List<KeyValuePair<float, string>>();
            public readonly Dictionary<string, double> StageDelta = new Dictionary<string, double>();
            public int Strokes, Unbalanced;
            public double Poured, Kept, MaxAbsResidual, Drift;
        }

        internal static Book Of(LiquidVolume v)
        {
            Book b;
            if (!Books.TryGetValue(v, out b)) Books[v] = b = new Book();
            return b;
        }

        internal static bool Active(LiquidVolume v)
        {
            Book b;
            // Uses game time, so a gap over ActiveSeconds since the last Stroke makes the pool
            // inactive; returns false for null or unbooked pools.
            return v != null && Books.TryGetValue(v, out b) && UnityEngine.Time.time - b.LastDeposit < ActiveSeconds;
        }

        private static string F(float x)
        {
            return x.ToString("0.000", CultureInfo.InvariantCulture);
        }
        private static string Id(LiquidVolume v)
        {
            return "poolId=" + v.GetInstanceID() + " @ " + v.transform.position.ToString("0.0");
        }

        internal static void Add(LiquidVolume v, string line)
        {
            Book b = Of(v);
            b.Lines.Add(new KeyValuePair<float, string>(UnityEngine.Time.time, line));
            // Trims the oldest entries so at most MaxLines remain, e.g. 601 lines drop the first
            // one.
            if (b.Lines.Count > MaxLines) b.Lines.RemoveRange(0, b.Lines.Count - MaxLines);
            if (DrainTarPit.ModSettings.DebugLog.Value)
                WaterAndTarPools.Logging.ModLog.Info("Ledger " + Id(v) + " t=" + UnityEngine.Time.time.ToString("0.00", CultureInfo.InvariantCulture) + ": " + line);
        }

        internal static void Checkpoint(LiquidVolume v, string stage, float before, float after, string note = "")
        {
            Book b = Of(v);
            // The post-stage total becomes the reference for the next Tick, so a booked change is
            // not later counted as drift.
            b.LastTotal = after;
            double d;
            b.StageDelta.TryGetValue(stage, out d);
            // Deltas from repeated calls with the same stage add up, so StageDelta returns the
            // running net change for that stage.
            b.StageDelta[stage] = d + (after - before);
            Add(v, "CHECKPOINT " + stage + " total " + F(before) + " -> " + F(after) + " (delta " + F(after - before) + ")" + (string.IsNullOrEmpty(note) ? "" : " " + note));
        }

        // The per-deposit invariant: pour volume = retained basin + inner dips + outside rim + next pool
        // + edge discarded + removed at the rim + overflow + unplaced + numeric loss. `measured` is
        // compared against the kept volume (basin + inner dips + outside rim).
        internal static void Stroke(LiquidVolume v, int hop, float poured, HeightField.FillResult r,
            float cell2, float nextPool, float edgeDiscarded, float measured)
        {
            Book b = Of(v);
            b.LastDeposit = UnityEngine.Time.time;
            // Fill results are in cell-height units; multiplying by the cell area gives cubic
            // metres comparable with poured.
            float retained = r.Retained * cell2, inner = r.OtherBasins * cell2, outside = r.Outside * cell2,
                  rim = r.RimRemoved * cell2, ov = r.OverflowRemoved * cell2, unplaced = r.Unplaced * cell2,
                  numeric = r.Numeric * cell2;
            float sum = retained + inner + outside + nextPool + edgeDiscarded + rim + ov + unplaced + numeric;
            float resid = poured - sum;
            float retainedSum = retained + inner + outside;
            float measuredDiff = measured - retainedSum;
            // Two checks must pass: the destinations sum to the pour within 0.001, and the
            // measured change matches the kept part within the larger of 0.001 and 0.01% of the
            // pour, e.g. 0.005 for a 50 m³ pour.
            bool balanced = Math.Abs(resid) <= Tolerance && Math.Abs(measuredDiff) <= Math.Max(Tolerance, poured * 0.0001f);
            b.Strokes++;
            b.Poured += poured;
            b.Kept += retainedSum;
            if (Math.Abs(resid) > b.MaxAbsResidual) b.MaxAbsResidual = Math.Abs(resid);
            if (!balanced) b.Unbalanced++;
            Add(v, "STROKE hop " + hop + ": poured " + F(poured) + " = basin " + F(retained) + " + innerBasins " + F(inner) + " + outsideRim " + F(outside) +
                " + nextPool " + F(nextPool) + " + edgeDiscarded " + F(edgeDiscarded) + " + rimRemoved " + F(rim) + " + overflowRemoved " + F(ov) + " + unplaced " + F(unplaced) + " + numeric " + F(numeric) +
                " | residual " + F(resid) + " (tolerance " + F(Tolerance) + ") | measured pool delta " + F(measured) + " vs kept " + F(retainedSum) + " (diff " + F(measuredDiff) + ") | " +
                (balanced ? "BALANCED" : "UNBALANCED") + " | pool rim " +
                (r.Pool != null ? (float.IsInfinity(r.Pool.Rim) ? "closed" : F(r.Pool.Rim)) + (r.Pool.Enclosed ? " enclosed" : " not-enclosed") : "?") +
                ", passes " + r.Passes + ", rim crossings " + r.RimCrossings);
        }

        internal static double StageDelta(LiquidVolume v, string stage)
        {
            Book b;
            double d;
            return v != null && Books.TryGetValue(v, out b) && b.StageDelta.TryGetValue(stage, out d) ? d : 0;
        }

        internal static void Tick(LiquidVolume v)
        {
            Book b;
            if (v == null || !Books.TryGetValue(v, out b)) return;
            // Samples at most once per SeriesSeconds, and only while the pool is active.
            if (UnityEngine.Time.time - b.LastDeposit >= ActiveSeconds || UnityEngine.Time.time < b.NextSeries) return;
            b.NextSeries = UnityEngine.Time.time + SeriesSeconds;
            float total = DrainTarPit.Drain.TarPits.TotalVolume(v);
            float delta = float.IsNaN(b.LastTotal) ? 0 : total - b.LastTotal;
            // A change above DriftThreshold between samples, with nothing booked in between to
            // move LastTotal, is summed as unexplained drift; smaller changes are ignored but
            // still reset the reference.
            bool drift = Math.Abs(delta) > DriftThreshold;
            if (drift) b.Drift += delta;
            Add(v, "SERIES total " + F(total) + " delta since the last booked point " + F(delta) + (drift ? " DRIFT (no deposit / wall pass / film shed booked it)" : ""));
            b.LastTotal = total;
        }

        internal static string Summary(LiquidVolume v)
        {
            Book b;
            if (v == null || !Books.TryGetValue(v, out b)) return "ledger: nothing booked for this pool";
            return "ledger: strokes " + b.Strokes + ", poured " + b.Poured.ToString("0.000", CultureInfo.InvariantCulture) +
                ", kept " + b.Kept.ToString("0.000", CultureInfo.InvariantCulture) + ", unbalanced strokes " + b.Unbalanced +
                ", max |residual| " + b.MaxAbsResidual.ToString("0.0000", CultureInfo.InvariantCulture) +
                ", unexplained drift " + b.Drift.ToString("0.000", CultureInfo.InvariantCulture) + " m3";
        }

        internal static List<string> LinesSince(LiquidVolume v, float since)
        {
            var result = new List<string>();
            Book b;
            if (v == null || !Books.TryGetValue(v, out b)) return result;
            foreach (var e in b.Lines)
                if (e.Key >= since) result.Add("t=" + e.Key.ToString("0.00", CultureInfo.InvariantCulture) + " " + e.Value);
            return result;
        }

        internal static void Destroyed(LiquidVolume v)
        {
            if (v == null) return;
            Book b;
            if (Books.TryGetValue(v, out b)) {
                // A pool destroyed / unloaded while still active is logged with its summary.
                if (UnityEngine.Time.time - b.LastDeposit < ActiveSeconds)
                    WaterAndTarPools.Logging.ModLog.Verbose("Ledger " + Id(v) + ": pool destroyed / unloaded while active; " + Summary(v));
                // Removing the book frees the pool key; a later Of for the same pool starts from
                // an empty book.
                Books.Remove(v);
            }
        }
    }
}
