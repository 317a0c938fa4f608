using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using KydlCore.Common;
using UnityEngine;
using DrainTarPit.Drain;
 
namespace WaterAndTarPools.Drain;
 
/// <summary>
/// <para>The pool's water ledger.</para>
///
/// <para>Every amount that moves through a tar pool is booked, and every pour (stroke) is
/// split into its parts: the water the basin kept, water in other basins or outside the rim,
/// the water handed to the next pool, and the water that left the grid (edge discard, rim
/// removal, overflow removal, unplaced, numeric). The sum is verified against the pour and
/// the kept water against the measured change; a stroke that fails is logged as unbalanced,
/// and a change with no booked event behind it is logged as drift.</para>
///
/// <para>Display only: this class writes logs, and nothing else changes. The per-pool
/// transcript is written to the log when <c>ModSettings.DebugLog</c> is on.</para>
/// </summary>
internal static class TarPitLedger
{
    /// <summary>Residual (m³) beyond which a stroke is classified as mis-booked.</summary>
    internal const float Tolerance = 1e-3f;
    /// <summary>Change between series points beyond which it is logged as drift.</summary>
    internal const float DriftThreshold = 1e-2f;
    /// <summary>How long after the last deposit the series line is emitted.</summary>
    const float ActiveSeconds = 120f;
    /// <summary>The series line is emitted at most this often while the pool is active.</summary>
    const float SeriesSeconds = 2f;
    /// <summary>Transcript cap — a long session must not grow without bound.</summary>
    const int MaxLines = 600;
 
    /// <summary>The booked events currently in scope, keyed by pool.</summary>
    internal static readonly Dictionary<LiquidVolume, Book> Books = new Dictionary<LiquidVolume, Book>();
 
    /// <summary>
    /// Per-pool accumulators for one book; the running sums are doubles so that long sessions of
    /// small pours keep their precision.
    /// </summary>
    internal sealed class Book
    {
        public float NextSeries;
        public int Strokes;
        public int Unbalanced;
        public double Poured, Kept, MaxAbsResidual, Drift;
        /// <summary>
        /// Starts far in the past so that a new book is inactive until its first stroke: Time.time
        /// + 999 is never below ActiveSeconds.
        /// </summary>
        public float LastDeposit = -999f;
        /// <summary>
        /// NaN marks "no baseline yet", so the first Tick reports a delta of 0 instead of counting
        /// the whole pool as drift.
        /// </summary>
        public float LastTotal = float.NaN;
        public readonly List<KeyValuePair<float, string>> Lines = new List<KeyValuePair<float, string>>();
        public readonly Dictionary<string, double> StageDelta = new Dictionary<string, double>();
    }
 
    /// <summary>
    /// Creates the book on first use, so Add, Checkpoint and Stroke never need a prior
    /// registration.
    /// </summary>
    internal static Book Of(LiquidVolume v)
    {
        if (!Books.TryGetValue(v, out var b))
            Books[v] = b = new Book();
        return b;
    }
 
    /// <summary>True while a stroke was booked within the active window.</summary>
    internal static bool Active(LiquidVolume v) =>
        v != null && Books.TryGetValue(v, out var b) && Time.time - b.LastDeposit < ActiveSeconds;
 
    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in logs on every locale.
    /// </summary>
    static string F(float x) => x.ToString("0.000", CultureInfo.InvariantCulture);
    static string Id(LiquidVolume v) =>
        $"poolId={v.GetInstanceID()} @ {v.transform.position:0.0}";
 
    internal static void Add(LiquidVolume v, string line)
    {
        var b = Of(v);
        b.Lines.Add(new KeyValuePair<float, string>(Time.time, line));
        // Keeps only the newest MaxLines entries; LinesSince cannot return anything older than
        // this.
        if (b.Lines.Count > MaxLines) b.Lines.RemoveRange(0, b.Lines.Count - MaxLines);
        if (DrainTarPit.ModSettings.DebugLog.Value)
            ModLog.Info($"Ledger {Id(v)} t={Time.time.ToString("0.00", CultureInfo.InvariantCulture)}: {line}");
    }
 
    /// <summary>
    /// A booking point for a non-hop stage (wall pass, ring face, film run). The delta is
    /// added to the stage's cumulative total and the new total becomes the series baseline.
    /// </summary>
    internal static void Checkpoint(LiquidVolume v, string stage, float before, float after, string note = "")
    {
        var b = Of(v);
        // The checkpoint becomes the series baseline, so the next Tick does not count this booked
        // change as drift.
        b.LastTotal = after;
        // A stage's first checkpoint finds no entry, so prev stays 0.
        b.StageDelta.TryGetValue(stage, out var prev);
        b.StageDelta[stage] = prev + (after - before);
        Add(v, $"CHECKPOINT {stage} total {F(before)} -> {F(after)} (delta {F(after - before)})" +
               (string.IsNullOrEmpty(note) ? "" : " " + note));
    }
 
    internal readonly struct StrokeAmounts
    {
        internal StrokeAmounts(int hop, float poured, float cell2, float nextPool, float edgeDiscarded, float measured)
        { Hop = hop; Poured = poured; Cell2 = cell2; NextPool = nextPool; EdgeDiscarded = edgeDiscarded; Measured = measured; }
        internal int Hop { get; }
        internal float Poured { get; }
        internal float Cell2 { get; }
        internal float NextPool { get; }
        internal float EdgeDiscarded { get; }
        internal float Measured { get; }
    }
 
    /// <summary>
    /// Books one stroke: splits the pour into its parts and verifies
    /// <c>poured = landing + inner + outside + nextPool + edgeDiscarded + rimRemoved + overflowRemoved + unplaced + numeric</c>,
    /// and the measured pool change against the kept water.
    /// </summary>
    internal static void Stroke(LiquidVolume v, StrokeAmounts s, HeightField.FillResult r)
    {
        var hop = s.Hop;
        var poured = s.Poured;
        var cell2 = s.Cell2;
        var nextPool = s.NextPool;
        var edgeDiscarded = s.EdgeDiscarded;
        var measured = s.Measured;
 
        // Kept water is this basin's retained cells, cells of other basins and cells
        // outside the rim; everything else has left the pool.
        var landing = r.Retained * cell2;
        var inner = r.OtherBasins * cell2;
        var outside = r.Outside * cell2;
        var rimRemoved = r.RimRemoved * cell2;
        var overflowRemoved = r.OverflowRemoved * cell2;
        var unplaced = r.Unplaced * cell2;
        var numeric = r.Numeric * cell2;
 
        var accounted = landing + inner + outside + nextPool + edgeDiscarded + rimRemoved + overflowRemoved + unplaced + numeric;
        // A positive residual is poured water that no part accounts for; a negative one means more
        // was booked than poured.
        var residual = poured - accounted;
        var kept = landing + inner + outside;
        var drift = measured - kept;
        // The kept-versus-measured check scales with the pour: poured 50 gives max(0.001, 0.005) =
        // 0.005, while any pour under 10 uses Tolerance.
        var balanced = Mathf.Abs(residual) <= Tolerance
                       && Mathf.Abs(drift) <= Mathf.Max(Tolerance, poured * 1e-4f);
 
        var b = Of(v);
        // Opens or extends the active window in which Tick emits series lines.
        b.LastDeposit = Time.time;
        b.Strokes++;
        b.Poured += poured;
        b.Kept += kept;
        if (Mathf.Abs(residual) > b.MaxAbsResidual) b.MaxAbsResidual = Mathf.Abs(residual);
        if (!balanced) b.Unbalanced++;
 
        // The rim is shown as "closed" when it is infinite, and "?" is written when the result has
        // no pool.
        Add(v, $"STROKE hop {hop}: poured {F(poured)} = basin {F(landing)} + innerBasins {F(inner)} + outsideRim {F(outside)}" +
               $" + nextPool {F(nextPool)} + edgeDiscarded {F(edgeDiscarded)} + rimRemoved {F(rimRemoved)}" +
               $" + overflowRemoved {F(overflowRemoved)} + unplaced {F(unplaced)} + numeric {F(numeric)}" +
               $" | residual {F(residual)} (tolerance {F(Tolerance)}) | measured pool delta {F(measured)} vs kept {F(kept)} (diff {F(drift)})" +
               $" | {(balanced ? "BALANCED" : "UNBALANCED")}" +
               $" | pool rim {(r.Pool != null ? (float.IsInfinity(r.Pool.Rim) ? "closed" : F(r.Pool.Rim)) + (r.Pool.Enclosed ? " enclosed" : " not-enclosed") : "?")}" +
               $", passes {r.Passes}, rim crossings {r.RimCrossings}");
    }
 
    /// <summary>One stage's cumulative booked delta, or 0 if none.</summary>
    internal static double StageDelta(LiquidVolume v, string stage) =>
        v != null && Books.TryGetValue(v, out var b) && b.StageDelta.TryGetValue(stage, out var d) ? d : 0;
 
    /// <summary>
    /// Per-frame watch for an active pool: emits the volume series and flags DRIFT — water
    /// that moved with no booked event behind it — which is the anomaly report.
    /// </summary>
    internal static void Tick(LiquidVolume v)
    {
        // Tick never creates a book; a pool with no booking, outside the window or before its next
        // slot is skipped.
        if (v == null || !Books.TryGetValue(v, out var b)
            || Time.time - b.LastDeposit >= ActiveSeconds || Time.time < b.NextSeries) return;
        // Sets the next slot first, so a series line is written at most once every SeriesSeconds.
        b.NextSeries = Time.time + SeriesSeconds;
 
        var total = TarPits.TotalVolume(v);
        var delta = float.IsNaN(b.LastTotal) ? 0f : total - b.LastTotal;
        // Changes of 0.01 or less still move the baseline but are not added to Drift.
        var drift = Mathf.Abs(delta) > DriftThreshold;
        // Signed sum, so gains and losses can cancel out in the summary.
        if (drift) b.Drift += delta;
        Add(v, $"SERIES total {F(total)} delta since the last booked point {F(delta)}" + (drift ? " DRIFT (no deposit / wall pass / film shed booked it)" : ""));
        b.LastTotal = total;
    }
 
    internal static string Summary(LiquidVolume v)
    {
        if (v == null || !Books.TryGetValue(v, out var b)) return "ledger: nothing booked for this pool";
        return $"ledger: strokes {b.Strokes}, poured {b.Poured.ToString("0.000", CultureInfo.InvariantCulture)}," +
               $" kept {b.Kept.ToString("0.000", CultureInfo.InvariantCulture)}," +
               $" unbalanced strokes {b.Unbalanced}, max |residual| {b.MaxAbsResidual.ToString("0.0000", CultureInfo.InvariantCulture)}," +
               $" unexplained drift {b.Drift.ToString("0.000", CultureInfo.InvariantCulture)} m3";
    }
 
    /// <summary>The booked lines at or after <paramref name="since"/>.</summary>
    internal static List<string> LinesSince(LiquidVolume v, float since)
    {
        var result = new List<string>();
        if (v == null || !Books.TryGetValue(v, out var b)) return result;
        foreach (var e in b.Lines)
            if (e.Key >= since) result.Add($"t={e.Key.ToString("0.00", CultureInfo.InvariantCulture)} {e.Value}");
        return result;
    }
 
    /// <summary>Drops a pool's book, logging it if the pool was still active.</summary>
    internal static void Destroyed(LiquidVolume v)
    {
        if (v == null || !Books.TryGetValue(v, out var b)) return;
        // Uses the same window test as Active.
        if (Time.time - b.LastDeposit < ActiveSeconds)
            ModLog.Verbose($"Ledger {Id(v)}: pool destroyed / unloaded while active; {Summary(v)}");
        // Only the ledger book is removed; the budget in TarPitStats is kept separately.
        Books.Remove(v);
    }
}
