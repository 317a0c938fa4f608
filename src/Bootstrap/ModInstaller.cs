/*
 * Sets the mod up from its config and takes it down again. Install publishes the instance as
 * Current, registers the Hub page and the feature, then runs one Refresh. Uninstall stops all
 * features, removes the page and clears Current only if Current is this instance.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Core;
using WaterAndTarPools.Core;
using WaterAndTarPools.Presentation.Hub.Registration;

namespace WaterAndTarPools.Bootstrap {
	/// <summary>Installs the mod: registers the Hub page and the gameplay features.</summary>
	internal sealed class ModInstaller {
		private readonly ConfigFile _config;

		internal ModInstaller(ConfigFile config) {
			_config = config;
			// The registry reports its own progress through ModLog.Verbose.
			Features = new FeatureRegistry(line => ModLog.Verbose(line));
		}

		internal static ModInstaller Current { get; private set; }

		internal FeatureRegistry Features { get; }

		/// <summary>Registers the Hub page and gameplay features (FeatureRegistry); true if
		/// both took and the first refresh succeeded.</summary>
		internal bool Install() {
			// Current is set before anything else, so it stays set even when installation fails.
			Current = this;
			bool page = HubTabs.RegisterModPage(_config);
			bool features = true;
			// Every feature is tried even after one fails, and each failure is logged with its
			// reason.
			foreach (var feature in new IFeature[] { new WaterAndTarPoolsFeature() }) {
				var registered = Features.Add(feature);
				if (!registered.IsSuccess) {
					features = false;
					ModLog.Error("ModInstaller: " + registered.Reason);
				}
			}
			// & binds tighter than &&, so this reads (page & features) && Refresh(), and Refresh
			// runs only when both succeeded.
			bool ok = page & features && Refresh();
		if (RuleLog.IsOn()) { ModLog.Verbose($"ModInstaller.Install: returns {ok} (line 39)"); }
			return ok;
		}

		/// <summary>Apply feature states now: start enabled features, stop disabled ones.
		/// True iff every active state is reached.</summary>
		internal bool Refresh() {
			var refreshed = Features.Refresh();
			// ReadyLater is logged as a warning, but only IsSuccess decides the result.
			if (refreshed.Status == ResponseStatus.ReadyLater) ModLog.Warn("ModInstaller: " + refreshed.Reason);
			else ModLog.Verbose("ModInstaller: refresh - " + refreshed);
			bool ok = refreshed.IsSuccess;
		if (RuleLog.IsOn()) { ModLog.Every("ModInstaller.Refresh:54", 2.0, $"ModInstaller.Refresh: returns {ok} (line 54)"); }
			return ok;
		}

		/// <summary>Stop every feature and remove the Hub page.</summary>
		internal bool Uninstall() {
		if (RuleLog.IsOn()) { ModLog.Verbose($"ModInstaller.Uninstall: this is the current installer: {Current == this}"); }
			var stopped = Features.StopAll();
			bool page = HubTabs.UnregisterModPage();
			// Checked so that an older installer being removed cannot clear a newer one.
			if (Current == this) Current = null;
			bool ok = stopped.IsSuccess & page;
		if (RuleLog.IsOn()) { ModLog.Verbose($"ModInstaller.Uninstall: returns {ok} (line 67)"); }
			return ok;
		}
	}
}
