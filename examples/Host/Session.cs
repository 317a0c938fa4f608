// One run of the game for the host: loads the plug-ins as BepInEx does, starts the stand-in world,
// runs frames and carries out the host's lines (a player's, the pump's or the config manager's
// part). Tests start it the same way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DrainTarPit.Drain;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    /// <summary>
    /// Hooks itself into shared static points while it runs: the BepInEx logger listeners,
    /// StandInEngine.LogSink, Terminal.Printed and MessageHud.Shown. Start attaches them and Quit
    /// detaches them, so only one session should be live at a time. Dispose only calls Quit, so a
    /// session that already ran "quit" can still sit in a using block.
    /// </summary>
    public sealed class Session : IDisposable
    {
        // The plug-in DLLs, as BepInEx finds them in its plugins folder; the libraries come first
        // only because the loader orders by dependency anyway.
        private static readonly string[] PluginDlls = { "KydlCore.dll", "DrainTarPit.dll", "WaterAndTarPools.dll" };

        /// <summary>
        /// Invariant culture makes "1.5" parse and print with a dot on any system locale. It is
        /// used for the number arguments and the ground height.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Every line the session produces goes here: BepInEx log lines, terminal prints, HUD
        /// messages and the host's own replies.
        /// </summary>
        private readonly Action<string> _output;
        private readonly LineListener _listener;
        /// <summary>
        /// True from the end of Start until Quit. It keeps Quit from running twice and stops Run
        /// from acting afterwards.
        /// </summary>
        private bool _running;

        private Session(Action<string> output)
        {
            // A null output becomes a no-op, so neither Say nor the listener has to check for
            // null.
            _output = output ?? (_ => { });
            _listener = new LineListener(_output);
        }

        /// <summary>
        /// The order matters. The game root is set before any plug-in loads, so their config lands
        /// under gameDir. Output is hooked before LoadPlugins, so log lines from plug-in startup
        /// are printed. The world starts only after the plug-ins are in, and five frames run before
        /// the first host line.
        /// </summary>
        public static Session Start(string gameDir, Action<string> output)
        {
            var s = new Session(output);
            Directory.CreateDirectory(gameDir);
            Paths.SetGameRoot(gameDir);
            BepInEx.Logging.Logger.Listeners.Add(s._listener);
            StandInEngine.LogSink = s._output;
            Terminal.Printed += s._output;
            MessageHud.Shown += s.OnMessage;

            // The DLLs are taken from the host's own folder, not from gameDir.
            var dlls = PluginDlls.Select(n => Path.Combine(AppContext.BaseDirectory, n));
            Chainloader.LoadPlugins(dlls);
            StandInWorld.Start();
            s._running = true;
            StandInEngine.RunFrames(5);
            return s;
        }

        public void Dispose()
        {
            Quit();
        }

        /// <summary>Carries out one line; false once the game has ended.</summary>
        public bool Run(string line)
        {
            // After Quit, every line returns false, which ends the caller's read loop.
            if (!_running) return false;
            line = (line ?? "").Trim();
            // Blank lines and lines starting with # do nothing and keep the session going.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            // A null separator splits on any whitespace. words[0] always exists here because the
            // trimmed line is non-empty.
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // rest is the line after the command word, so multi-word names survive: "build stone
            // wall" gives rest "stone wall".
            var rest = line.Substring(words[0].Length).Trim();
            try
            {
                // The command word is matched without regard to case. A missing or malformed
                // number makes F or V throw, and the catch below reports it.
                switch (words[0].ToLowerInvariant())
                {
                    case "quit": Quit(); return false;
                    case "dig": StandInWorld.Dig(F(words, 1), F(words, 2), F(words, 3), F(words, 4)); Say("dug"); break;
                    case "at": Player.m_localPlayer.StandAt(V(words, 1)); StandInEngine.RunFrames(1); Where(); break;
                    case "where": Where(); break;
                    case "aim": Player.m_localPlayer.AimAt(V(words, 1)); StandInEngine.RunFrames(1); Say("aiming at " + V(words, 1).ToString("0.0")); break;
                    case "pump": Pump(words); break;
                    case "wait": StandInEngine.RunSeconds(F(words, 1)); break;
                    // With no count, Jump presses once. The count is truncated, so "2.7" presses
                    // twice.
                    case "jump": Jump(words.Length > 1 ? (int)F(words, 1) : 1); break;
                    case "build": Build(rest); break;
                    case "hover": Say(Player.m_localPlayer.HoverText() is var h && h.Length > 0 ? Localization.instance.Localize(h) : "(nothing to hover)"); break;
                    case "use": Say(Player.m_localPlayer.Use() ? "used" : "nothing to use"); StandInEngine.RunFrames(1); Show(); break;
                    case "hub": Say(KyHub.Show(rest) ? "hub: " + rest : "no hub tab '" + rest + "'"); StandInEngine.RunFrames(1); Show(); break;
                    case "click": Click(rest); break;
                    case "type": Type(words, rest); break;
                    case "choose": Choose(words); break;
                    case "set": Set(rest); break;
                    case "fish": Fish(); break;
                    // An unknown command word is passed whole to the game's console.
                    default: StandInWorld.RunConsole(line); StandInEngine.RunFrames(1); break;
                }
            }
            catch (Exception e)
            {
                // A failing line is reported as one line, and the session keeps running.
                Say("host: '" + line + "' failed: " + e.Message);
            }
            // Only Quit clears _running, so this returns false only after "quit".
            return _running;
        }

        /// <summary>
        /// The world stops before the loader resets and the engine shuts down. The output hooks are
        /// removed last, so anything printed during shutdown still reaches the output.
        /// </summary>
        private void Quit()
        {
            if (!_running) return;
            _running = false;
            StandInWorld.Stop();
            Chainloader.Reset();
            StandInEngine.Shutdown();
            Terminal.Printed -= _output;
            MessageHud.Shown -= OnMessage;
            BepInEx.Logging.Logger.Listeners.Remove(_listener);
            StandInEngine.LogSink = null;
        }

        private void Say(string line) { _output(line); }

        private void OnMessage(MessageHud.MessageType type, string text)
        {
            // When Localization is not there yet, the raw message text is printed.
            Say("[message] " + (Localization.instance != null ? Localization.instance.Localize(text) : text));
        }

        private void Where()
        {
            var p = Player.m_localPlayer;
            var at = p.transform.position;
            Say("player at " + at.ToString("0.00") + ", ground " + StandInWorld.GroundHeight(at.x, at.z).ToString("0.00", Inv)
                + (p.InLiquid() ? ", in liquid" : ""));
            // After the position, one line is printed for each Fish object in the scene.
            foreach (var f in UnityEngine.Object.FindObjectsByType<global::Fish>()) Say("fish " + f.Describe());
        }

        // N strokes start now; the pump pours one every half second of game time.
        private void Pump(string[] words)
        {
            // Tar is the default when no liquid is named. The next check rejects any word other
            // than water or tar, so "pump oil 3" prints the usage. The stroke count comes from the
            // third word and defaults to 1.
            var liquid = words.Length > 1 && words[1].ToLowerInvariant() == "water" ? PumpLiquid.Water : PumpLiquid.Tar;
            if (words.Length > 1 && words[1].ToLowerInvariant() != "water" && words[1].ToLowerInvariant() != "tar")
            { Say("pump tar|water [N]"); return; }
            Say(DrainTarPit.Drain.Pump.Pour(liquid, words.Length > 2 ? (int)F(words, 2) : 1));
        }

        // Presses Jump N times, a few frames apart, as fast fingers would.
        private void Jump(int presses)
        {
            for (var i = 0; i < presses; i++)
            {
                Player.m_localPlayer.StandInPressJump();
                // Each press is followed by 0.3 s of game time; the position is printed once,
                // after the last press.
                StandInEngine.RunSeconds(0.3f);
            }
            Where();
        }

        private void Build(string prefab)
        {
            var p = Player.m_localPlayer;
            if (!p.SetSelectedPiece(prefab)) { Say("no piece '" + prefab + "'"); return; }
            // The ghost follows the crosshair for a frame, then the piece is placed.
            StandInEngine.RunFrames(2);
            var placed = p.PlaceSelectedPiece();
            Say(placed ? "placed " + prefab + " at " + p.LastPlaced.transform.position.ToString("0.00") : "not placed: " + p.CurrentPlacementStatus);
            // The selection is cleared whether or not placement succeeded. An unknown piece
            // returns earlier, leaving nothing to clear.
            p.SetSelectedPiece(null);
            StandInEngine.RunFrames(2);
        }

        // The screen the player acts in: the newest open window, else the hub page shown.
        private static VisualElement Screen()
        {
            var windows = KyUi.Windows;
            if (windows.Count > 0) return windows[windows.Count - 1].Content;
            return KyHub.Shown != null ? KyHub.Shown.View : null;
        }

        private void Show()
        {
            var root = Screen();
            // Prints nothing when neither a window nor a hub page is shown.
            if (root != null) Say(UiTree.Describe(root).TrimEnd());
        }

        private void Click(string label)
        {
            var root = Screen();
            if (root == null) { Say("no window is open"); return; }
            if (!UiTree.Click(root, label)) { Say("no button '" + label + "'"); return; }
            StandInEngine.RunFrames(1);
            Show();
        }

        private void Type(string[] words, string rest)
        {
            var root = Screen();
            if (root == null || words.Length < 2) { Say("no window is open"); return; }
            // The field name is the single word after "type"; the rest is the text. "type Name My
            // pool" puts "My pool" into the field labelled Name.
            var text = rest.Substring(words[1].Length).Trim();
            var field = Control<TextField>(root, words[1]);
            if (field == null) { Say("no text field '" + words[1] + "'"); return; }
            field.value = text;
            StandInEngine.RunFrames(1);
            Show();
        }

        private void Choose(string[] words)
        {
            var root = Screen();
            if (root == null || words.Length < 3) { Say("no window is open"); return; }
            // Field and option may both be several words ("All pools", "Not set"): the longest
            // field that names a dropdown wins, the words after it are the option.
            string option = null, fieldName = null;
            Button drop = null;
            // k is the index of the first option word. It starts at the last word, so the field
            // name is as long as possible and shrinks one word per step. For "choose All pools Not
            // set", k=4 tries field "All pools Not" with option "set", then k=3 tries "All pools"
            // with "Not set". The field keeps at least one word.
            for (var k = words.Length - 1; k >= 2 && drop == null; k--)
            {
                fieldName = string.Join(" ", words, 1, k - 1);
                option = string.Join(" ", words, k, words.Length - k);
                drop = Control<Button>(root, fieldName, b => b.ClassListContains("ky-dropdown"));
            }
            if (drop == null) { Say("no dropdown '" + string.Join(" ", words, 1, words.Length - 2) + "'"); return; }
            drop.Click();
            var popup = drop.parent != null ? drop.parent : drop;
            // The option is looked for among buttons under the dropdown's parent, the dropdown
            // itself excluded. Each button is matched, ignoring case, by its userData string or by
            // its text with markup removed.
            var item = UiTree.All(popup).OfType<Button>().FirstOrDefault(b => b != drop
                && (string.Equals(b.userData as string, option, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Plain(b.text), option, StringComparison.OrdinalIgnoreCase)));
            if (item == null) { drop.Click(); Say("no option '" + option + "' in '" + fieldName + "'"); return; }
            item.Click();
            StandInEngine.RunFrames(1);
            Show();
        }

        // The control of type T in the row whose first text is the field name (a row label, or a
        // table row's first cell); else a control whose own label is that name.
        private static T Control<T>(VisualElement root, string field, Func<T, bool> filter = null) where T : VisualElement
        {
            filter = filter ?? (_ => true);
            foreach (var e in UiTree.All(root))
            {
                if (e is BaseField<string> bf && e is T own && string.Equals(bf.label, field, StringComparison.OrdinalIgnoreCase) && filter(own)) return own;
                // style reads the element's inline style, so only rows whose direction was set in
                // code count here, not rows laid out by a stylesheet.
                if (e.style.flexDirection.value != FlexDirection.Row) continue;
                // Buttons are skipped, so a row's name is its first non-empty plain text even if a
                // button comes before it.
                var first = UiTree.All(e).OfType<TextElement>().FirstOrDefault(t => !(t is Button) && !string.IsNullOrEmpty(t.text));
                if (first == null || !string.Equals(Plain(first.text), field, StringComparison.OrdinalIgnoreCase)) continue;
                var c = UiTree.All(e).OfType<T>().FirstOrDefault(filter);
                if (c != null) return c;
            }
            // A control without a label of its own: the one right under a heading of that name.
            string heading = null;
            foreach (var e in UiTree.All(root))
            {
                // The check runs before heading is updated, so a Label being sought is never taken
                // as its own heading.
                if (e is T own && heading != null && string.Equals(heading, field, StringComparison.OrdinalIgnoreCase) && filter(own)) return own;
                if (e is Label l && !string.IsNullOrEmpty(l.text)) heading = Plain(l.text);
            }
            return null;
        }

        private static string Plain(string rich)
        {
            return Regex.Replace(rich ?? "", "<[^>]*>", "").Replace(" \u25BE", "").Trim();
        }

        // set SECTION/KEY=VALUE: a plug-in's config entry, else a KydlCore tunable.
        private void Set(string rest)
        {
            // The section runs up to the first slash and the key up to the first "=". The value is
            // everything after that, so it may itself contain "=" or "/". "Pools/Max depth = 2.5"
            // gives "Pools", "Max depth" and "2.5".
            var m = Regex.Match(rest, @"^\s*([^/]+)/([^=]+?)\s*=\s*(.*)$");
            if (!m.Success) { Say("set SECTION/KEY=VALUE"); return; }
            string section = m.Groups[1].Value.Trim(), key = m.Groups[2].Value.Trim(), value = m.Groups[3].Value.Trim();
            var def = new ConfigDefinition(section, key);
            // The first plug-in whose config holds the key takes the value, and tunables are
            // searched only if none does. The reply reads the value back from the entry, so it
            // shows what was actually stored.
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var config = info.Instance != null ? info.Instance.Config : null;
                if (config == null || !config.ContainsKey(def)) continue;
                var entry = config[def];
                entry.SetSerializedValue(value);
                Say("[" + section + "] " + key + " = " + entry.GetSerializedValue());
                StandInEngine.RunFrames(1);
                return;
            }
            var tunable = Tunable.Find(section, key);
            if (tunable == null) { Say("no setting " + section + "/" + key); return; }
            tunable.SetSerializedValue(value);
            Say("[" + section + "] " + key + " = " + tunable.BoxedValue);
            StandInEngine.RunFrames(1);
        }

        // A fish in the water at the crosshair: just under the surface of the liquid there.
        private void Fish()
        {
            var cam = Camera.main;
            // The ray goes from the centre of the view for up to 80 m, against every layer,
            // ignoring triggers.
            if (cam == null || !Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out RaycastHit hit, 80f, ~0, QueryTriggerInteraction.Ignore))
            { Say("the crosshair points at nothing"); return; }
            // With no water at the hit point, the fish is placed 0.3 m above the ground there.
            var at = hit.point + Vector3.up * 0.3f;
            if (TarPits.TrySample(hit.point, out LiquidVolume v, out float depth, out float top, LiquidType.Water))
                at = new Vector3(hit.point.x, top - Mathf.Min(0.5f, depth * 0.5f), hit.point.z);
            var fish = StandInWorld.SpawnFish(at);
            Say(fish != null ? "fish at " + at.ToString("0.00") : "no fish prefab");
            StandInEngine.RunFrames(1);
        }

        private static float F(string[] words, int i)
        {
            // Accepts "1.5", "-2" or "1e3"; "1,5" throws, and so does an index past the last word.
            return float.Parse(words[i], NumberStyles.Float, Inv);
        }

        private static Vector3 V(string[] words, int i)
        {
            // Reads three consecutive words starting at i as x, y and z.
            return new Vector3(F(words, i), F(words, i + 1), F(words, i + 2));
        }

        // The BepInEx log, line by line, in BepInEx's console format.
        private sealed class LineListener : ILogListener
        {
            private readonly Action<string> _output;
            internal LineListener(Action<string> output) { _output = output; }
            public void LogEvent(object sender, LogEventArgs e)
            {
                // The level is padded to seven characters so that sources line up, as in "[Info
                // :Name] text". A log event with no source prints an empty name.
                _output("[" + e.Level.ToString().PadRight(7) + ":" + (e.Source != null ? e.Source.SourceName : "") + "] " + e.Data);
            }
            public void Dispose() { }
        }
    }
}
