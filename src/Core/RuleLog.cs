/*
 * Provides optional trace logging that stays off until both Sink and DebugOn are injected. On is
 * true only when both are set and DebugOn returns true. Every adds per-key throttling, using one
 * shared stopwatch and a dictionary of last write times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WaterAndTarPools.Core {
	/// <summary>Opt-in trace sink: self-gated and optional.</summary>
	public static class RuleLog {
		public static Action<string> Sink { get; set; }
		public static Func<bool> DebugOn { get; set; }

		/// <summary>Both the sink and the operator flag injected; false means a message is never built.</summary>
		public static bool On {
			// DebugOn is called on every check, so toggling its flag takes effect immediately.
			get { return Sink != null && DebugOn != null && DebugOn(); }
		}

		public static bool IsOn() {
			return On;
		}

		/// <summary>Emit one trace line when enabled; call via <see cref="IsOn"/> guard for message construction.</summary>
		public static void Verbose(string message) {
			if (On) Sink(message);
		}

		/// <summary>Throttled trace: writes at most one line per <paramref name="key"/> per
		/// <paramref name="seconds"/>, so a poll-all-volumes caller stays readable in the log.
		/// Returns whether anything was written, so a caller can also keep one locally.</summary>
		public static bool Every(string key, double seconds, string message) {
			if (!On) return false;
			long now = Clock.ElapsedMilliseconds;
			lock (LastWritten) {
				long last;
				// For example, with seconds=2 and the last write at 1000 ms, a call at 2500 ms is
				// skipped (1500 < 2000), while a call at 3000 ms writes.
				if (LastWritten.TryGetValue(key, out last) && now - last < seconds * 1000.0) return false;
				// The timestamp is updated inside the lock, and Sink runs outside it.
				LastWritten[key] = now;
			}
			Sink(message);
			return true;
		}

		private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
		private static readonly Stopwatch Clock = Stopwatch.StartNew();
	}
}
