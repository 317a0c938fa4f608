/*
 * Drives the pool sign end to end through host command lines on a water pump pool dug and pumped
 * at x 10. It covers where a sign may stand, its hover text and brightness settings, the edit menu
 * with the name and style it stores on the ZDO, and the preferred-style file. It then checks
 * SignStyle and PoolSign.Clean directly. GameWithSign runs the shared Pool script and builds a
 * sign at the rim, and SignZdo reads the stored strings. Tests that start a Game dispose it
 * through using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KydlCore.Features.Hub.Contracts;
using TMPro;
using UnityEngine;
using WaterAndTarPools.Signs;
using Xunit;

namespace WaterAndTarPools.Tests
{
    // The pool sign, built on a pump pool the host made, through host lines.
    public class SignTests
    {
        /// <summary>
        /// The hover text of a sign with no saved name: a title, a hint line and the use key in
        /// yellow bold. Sign_FindsPool checks that the hover output ends with it after a line
        /// break.
        /// </summary>
        private const string Unnamed = "Unnamed pool sign\nNames the pool here\n[<color=yellow><b>E</b></color>] Edit sign";

        // A water pool in a dug bowl at x 10, and the player at x 3 aiming at the bowl's rim (x 5.5,
        // about 3 m from the water): there a sign may stand.
        private static readonly string[] Pool = { "dig 10 0 4 2", "at 6 40 0", "aim 10 38 0", "pump water 10", "wait 10", "at 3 40 0", "aim 5.5 39.9 0" };
        // The crosshair on the board of the sign built at the rim.
        private const string AimBoard = "aim 5.5 41.7 0";

        /// <summary>
        /// Runs the Pool script, then builds a sign and fails the test unless the host reports it
        /// placed.
        /// </summary>
        private static Game GameWithSign(bool debugLog = false)
        {
            // The callback writes into the config folder before start-up. With debugLog it turns
            // [DebugLog] on, so the redraw counts asserted later get logged.
            var g = new Game(dir => { if (debugLog) File.WriteAllText(Path.Combine(dir, Plugin.ModGuid + ".cfg"), "[DebugLog]\nEnable = true\n"); });
            g.Run(Pool);
            // Aiming at the board after the build leaves the crosshair on the sign, so later hover
            // and use lines reach it.
            Assert.Contains("placed DTP_PoolSign", g.Run("build DTP_PoolSign", AimBoard));
            return g;
        }

        private static ZDO SignZdo()
        {
            // Takes the first PoolSign found in the scene. The one-sign-per-pool rule keeps these
            // tests at a single sign, so that is the sign under test.
            return UnityEngine.Object.FindObjectOfType<PoolSign>().GetComponent<ZNetView>().GetZDO();
        }

        [Fact]
        public void Build_BesidePoolPlaced_FarAwayAndSecondSignRefused()
        {
            using (var g = new Game())
            {
                g.Run(Pool);
                // At x -8, aiming at -5, no pool lies within 5 m, so the host shows the message
                // and refuses the piece as Invalid.
                var said = g.Run("at -8 40 0", "aim -5 39.9 0", "build DTP_PoolSign");
                Assert.Contains("[message] A pool sign has to stand on a pool or within 5 m of one (pump pool or tar pit)", said);
                Assert.Contains("not placed: Invalid", said);

                said = g.Run("at 3 40 0", "aim 5.5 39.9 0", "build DTP_PoolSign");
                // The rim at x 5.5 is about 3 m from the water, inside the 5 m limit. Only the
                // leading digit of x is matched, so small snapping of the ghost does not fail the
                // test.
                Assert.Contains("placed DTP_PoolSign at (5.", said);
                Assert.Contains("Registered piece DTP_PoolSign", g.Log);
                // The board stands on a post.
                var sign = UnityEngine.Object.FindObjectOfType<PoolSign>();
                Assert.Contains(sign.GetComponentsInChildren<BoxCollider>(), c => c.name.StartsWith("post"));

                // A second click with the ghost where it stood is refused too.
                said = g.Run("build DTP_PoolSign");
                Assert.Contains("[message] This pool has a sign already (one sign per pool)", said);

                // Aiming into the pool itself is refused as well, and exactly one PoolSign is left
                // in the scene.
                said = g.Run("aim 10 38 0", "build DTP_PoolSign");
                Assert.Contains("[message] This pool has a sign already (one sign per pool)", said);
                Assert.Contains("not placed: Invalid", said);
                Assert.Single(UnityEngine.Object.FindObjectsByType<PoolSign>());
            }
        }

        [Fact]
        public void Sign_FindsPool_HoverText_BrightnessRedraws()
        {
            using (var g = GameWithSign(debugLog: true))
            {
                Assert.EndsWith("\n" + Unnamed, g.Run("hover"));
                var sign = Player.m_localPlayer.GetHoverObject().GetComponentInParent<PoolSign>();
                Assert.Equal("Pool sign", sign.GetHoverName());
                var z = SignZdo();
                // The stored key is p followed by three coordinates with one decimal, joined by
                // underscores. Here they read 5.x, 40.0 and 0.0, and the last may carry a minus
                // sign.
                Assert.Matches(@"^p5\.\d_40\.0_-?0\.0$", z.GetString("DTP_signKey"));
                Assert.Equal("water", z.GetString("DTP_signLiquid"));

                var board = sign.GetComponentsInChildren<MeshRenderer>().First(r => r.name == "board").material;
                float r1 = board.color.r;
                Assert.Contains("1 sign(s) redrawn", g.Run("set Visuals/SignBoardBrightness=2"));
                // Raising SignBoardBrightness to 2 must scale the red channel by 2/1.5. The board
                // colour is thus expected to grow in proportion to the setting, from 1.5 before
                // the change.
                Assert.Equal(r1 * 2f / 1.5f, board.color.r, 3);
                // The text face follows SignTextBrightness (the font's material is the sign's own).
                g.Run("set Visuals/SignTextBrightness=0.5");
                // The face colour of the sign's own font material takes the SignTextBrightness
                // value: 0.5 gives a red channel of 0.5.
                Assert.Equal(0.5f, sign.GetComponentInChildren<TMP_Text>().fontMaterial.GetColor(ShaderUtilities.ID_FaceColor).r, 3);
            }
        }

        [Fact]
        public void Menu_SaveNameAndLook_CancelKeepsIt()
        {
            using (var g = GameWithSign())
            {
                // use opens the menu; its text dump must hold every row listed below.
                var shown = g.Run("use");
                // Every control the view builds is on screen.
                foreach (var part in new[] { "Pool sign | Esc to close | [X]", "Name\nfield \"\"", "Emoji | [🐟] | [💧]", "Font | [Default ▾]",
                    "Size | (x) Auto | slider 4", "Style | ( ) Bold | ( ) Italic | ( ) Underline | ( ) Strike | ( ) Upper case", "Alignment | [Centre ▾]",
                    "Letter spacing | slider 0 (-20..50)", "[All] | [None] | [Paint] | [Rainbow] | [Gradient] | [Clear]",
                    "[Save preferred style] | [Use preferred style] | [Reset to default style]", "[Save] | [Cancel]" })
                    Assert.Contains(part, shown);

                // The emoji button appends the fish after the typed name, so the saved name ends
                // with it.
                g.Run("type Name Bob's pool", "click Bold", "click #FF0000", "click 🐟");
                Assert.Contains("PoolSign: saved 'Bob's pool🐟'", g.Run("click Save"));
                Assert.Empty(KyUi.Windows);
                var z = SignZdo();
                Assert.Equal("Bob's pool🐟", z.GetString("DTP_signName"));
                // The style is saved as one v1 line of key=value parts with the colour's #
                // percent-encoded. Size 0 means the Auto size.
                Assert.Equal("v1|font=|size=0|b=1|i=0|u=0|s=0|up=0|al=c|col=%23FF0000|sp=0|lc=", z.GetString("DTP_signStyle"));
                Assert.StartsWith("\"Bob's pool🐟\"\nNames the pool here", g.Run("hover"));
                // On the board: bold, red, the fish in the game's emoji font.
                Assert.Equal("<align=center><b><color=#FF0000>Bob's pool<font=\"NotoEmoji-Regular SDF\">🐟</font></color>",
                    UnityEngine.Object.FindObjectOfType<PoolSign>().GetComponentInChildren<TMP_Text>().text);

                // Cancel closes the window without saving, so the ZDO and the hover still show the
                // earlier name.
                g.Run("use", "type Name Other", "click Cancel");
                Assert.Empty(KyUi.Windows);
                Assert.Equal("Bob's pool🐟", z.GetString("DTP_signName"));
                Assert.StartsWith("\"Bob's pool🐟\"", g.Run("hover"));
            }
        }

        [Fact]
        public void Menu_ClosesOnWalkingAwayAndPoolsOff_RefusesPaintAndFullName()
        {
            using (var g = GameWithSign())
            {
                g.Run("use");
                Assert.Single(KyUi.Windows);
                // Moving 20 m away and waiting a second closes the open menu on its own.
                g.Run("at 20 40 0", "wait 1");
                Assert.Empty(KyUi.Windows);

                g.Run("at 3 40 0", AimBoard, "use");
                Assert.Single(KyUi.Windows);
                // Turning pools off closes the menu, and use then finds nothing to open.
                g.Run("set General/Enable Pools=false");
                Assert.Empty(KyUi.Windows);
                Assert.Equal("nothing to use", g.Run("use"));

                g.Run("set General/Enable Pools=true", "use");
                // Paint colours a selection, so with no letters selected it only shows the hint.
                Assert.Contains("Select some letters first.", g.Run("click Paint"));
                var forty = new string('x', 40);
                // Forty letters fill the name, so the emoji click is refused and Save stores the
                // forty x's unchanged.
                Assert.Contains("The name is full.", g.Run("type Name " + forty, "click 🐟"));
                g.Run("click Save");
                Assert.Equal(forty, SignZdo().GetString("DTP_signName"));
            }
        }

        [Fact]
        public void PreferredStyle_SavedToFile_UsedAndReset()
        {
            using (var g = GameWithSign())
            {
                // The preferred style lives in its own file in the config folder, apart from any
                // sign.
                var file = Path.Combine(g.ConfigDir, "WaterAndTarPools.SignStyle.txt");
                g.Run("use");
                Assert.Contains("No preferred style saved yet.", g.Run("click Use preferred style"));
                g.Run("click Bold", "click #00C000");
                Assert.Contains("Preferred style saved.", g.Run("click Save preferred style"));
                // The file holds the same serialized form the sign stores on its ZDO.
                Assert.Equal("v1|font=|size=0|b=1|i=0|u=0|s=0|up=0|al=c|col=%2300C000|sp=0|lc=", File.ReadAllText(file));

                // Reset loads the default into the menu without saving it: Bold unticked, colour
                // #FFFFFF.
                var said = g.Run("click Reset to default style");
                Assert.Contains("Default style loaded - Save to keep it.", said);
                Assert.Contains("( ) Bold", said);
                Assert.Contains("field \"#FFFFFF\"", said);
                said = g.Run("click Use preferred style");
                Assert.Contains("Preferred style loaded - Save to keep it.", said);
                Assert.Contains("(x) Bold", said);
                Assert.Contains("field \"#00C000\"", said);

                // A damaged file loads what it can, in bounds.
                File.WriteAllText(file, "v1|b=1|size=99|al=x|col=zzz|lc=1:#f00,x:#000\n");
                // The damaged file still loads. Size 99 is held to 12, the unknown alignment falls
                // back to c and the bad colour to #FFFFFF. The entry with index x is dropped, and
                // #f00 is widened to #FF0000.
                g.Run("click Use preferred style", "click Save");
                Assert.Equal("v1|font=|size=12|b=1|i=0|u=0|s=0|up=0|al=c|col=%23FFFFFF|sp=0|lc=1%3A%23FF0000", SignZdo().GetString("DTP_signStyle"));
            }
        }

        [Fact]
        public void SignStyle_ParseSerializeRender()
        {
            var s = new SignStyle { Font = "A|b=c", Size = 3.25f, Italic = true, Upper = true, Align = 'r', Color = "#0f0", Spacing = 10f };
            s.Letters[2] = "#FF0000";
            s.Letters[0] = "#0000FF";
            // Clamp widens and upper-cases short hex colours: #0f0 becomes #00FF00.
            s.Clamp();
            Assert.Equal("#00FF00", s.Color);
            string text = s.Serialize();
            // Values are percent-encoded so | = # : , in a font name or letter list cannot break
            // the line. Letter colours come out in index order, 0 before 2, whatever order they
            // were set in.
            Assert.Equal("v1|font=A%7Cb%3Dc|size=3.25|b=0|i=1|u=0|s=0|up=1|al=r|col=%2300FF00|sp=10|lc=0%3A%230000FF%2C2%3A%23FF0000", text);
            Assert.Equal(text, SignStyle.Parse(text).Serialize());

            // Lenient: each damaged part keeps its default and is reported; numbers are clamped.
            var problems = new List<string>();
            // The comma decimal 1,5 is read as 1.5 and spacing -40 is held to -20. true is not a
            // valid Bold value, R not a valid alignment and blue not a valid colour, so each keeps
            // its default. Of the letter colours only 1:#f00 survives. Six problems are reported
            // in all.
            var p = SignStyle.Parse("v2|size=1,5|sp=-40|b=true|al=R|col=blue|lc=1:#f00,x:#000,-2:#111,3:blue|junk|new=1", problems);
            Assert.Equal(1.5f, p.Size);
            Assert.Equal(-20f, p.Spacing);
            Assert.False(p.Bold);
            Assert.Equal('c', p.Align);
            Assert.Equal("#FFFFFF", p.Color);
            Assert.Equal(new[] { 1 }, p.Letters.Keys.ToArray());
            Assert.Equal(6, problems.Count);
            // A line without the v1 header gives the default style, whatever parts follow.
            Assert.Equal(new SignStyle().Serialize(), SignStyle.Parse("b=1|size=3", problems).Serialize());
            // Size is held to at least 0.5, except 0, which stays 0 for Auto.
            Assert.Equal(0.5f, SignStyle.Parse("v1|size=-3").Size);
            Assert.Equal(0f, SignStyle.Parse("v1|size=0").Size);

            // Render: tags first, a letter's own colour only where it differs, brackets kept as text,
            // emoji (and only emoji) in the emoji font.
            var r = new SignStyle { Bold = true, Spacing = 5f, Align = 'l' };
            r.Letters[1] = "#FF0000";
            r.Letters[2] = "#FFFFFF";
            // Spacing 5 renders as cspace 0.05em, a hundredth of an em per step. Letter 2's
            // #FFFFFF matches the base colour, so it gets no tag of its own. The red < is wrapped
            // in noparse, and only the fish goes into the given font E.
            Assert.Equal("<align=left><cspace=0.05em><b><color=#FFFFFF>a<color=#FF0000><noparse><</noparse></color>b→<font=\"E\">🐟</font></color>",
                r.Render("a<b→🐟", "E"));
            // Without a font name the emoji is left in the base font.
            Assert.Equal("<align=left><cspace=0.05em><b><color=#FFFFFF>🐟</color>", r.Render("🐟"));
            // The UI form upper-cases, turns < into ‹ instead of noparse, and closes the bold tag.
            Assert.Equal("<b><color=#FFFFFF>A<color=#FF0000>‹</color>B</color></b>", new SignStyle { Bold = true, Upper = true, Letters = { [1] = "#FF0000" } }.RenderForUi("a<b"));

            // Gradient from the first to the last letter; bad colours or ranges colour nothing.
            var gr = new SignStyle();
            // From #000000 to #ff0000 over letters 0 to 2, the middle red is halfway: 255 / 2 =
            // 127.5, rounded to 128, which is #80. The call returns the three letters coloured,
            // with colours upper-cased.
            Assert.Equal(3, gr.Gradient(0, 2, "#000000", "#ff0000"));
            Assert.Equal(new[] { "#000000", "#800000", "#FF0000" }, gr.Letters.Values.ToArray());
            // A reversed range or an unreadable colour colours no letter and returns 0.
            Assert.Equal(0, gr.Gradient(2, 1, "#000000", "#FF0000"));
            Assert.Equal(0, gr.Gradient(0, 1, "red", "#FF0000"));
            // Letters are text elements: a surrogate pair or a letter with its accent is one.
            Assert.Equal(new[] { "e\u0301", "🐟", "x" }, SignStyle.SplitLetters("e\u0301🐟x").ToArray());
        }

        [Fact]
        public void PoolSign_CleanName()
        {
            // Control characters such as tab and bell are removed and the ends trimmed; null and
            // whitespace give an empty string.
            Assert.Equal("Ab c", PoolSign.Clean("\tA\u0007b c \n"));
            Assert.Equal("", PoolSign.Clean(null));
            Assert.Equal("", PoolSign.Clean(" \r\n"));
            // At most 40 letters, counted as SplitLetters counts them (an emoji is one).
            var name = string.Concat(Enumerable.Repeat("🐟", 45));
            // Forty-five fish are cut to forty, each surrogate pair counting as one letter.
            Assert.Equal(string.Concat(Enumerable.Repeat("🐟", 40)), PoolSign.Clean(name));
        }
    }
}
