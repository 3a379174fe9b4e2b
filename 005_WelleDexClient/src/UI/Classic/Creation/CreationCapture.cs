/*
 * Drives the classic character-creation and level-up screens from start to finish, taking a named
 * screenshot after each step and quitting at the end. Run wraps Walk so that any exception is
 * printed and quit is still called. Walk either runs the full creation sequence and then LevelUps,
 * or goes straight to LevelUps when the session already controls a character. Each step waits for
 * its control through Ready, presses it on the flow object, reports failures through Log, and
 * captures through the local S helper. The static _wait field is the delay Ready polls with, so
 * Walk or LevelUps must assign it before Ready runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using WelleDex.Client.Gameplay;
using WelleDex.Client.UI.Classic.Creation;

namespace WelleDex.Client.UI.Classic.Creation
{
    /// <summary>
    /// Walks the character-generation and level-up screens: opens each screen, presses its
    /// controls through <see cref="ClassicCharGen"/> and <see cref="ClassicLevelUp"/>, and
    /// captures every page.
    /// </summary>
    public static class CreationCapture
    {
        /// <summary>
        /// Delay callback shared with Ready. While it is null, Ready skips polling entirely.
        /// </summary>
        static Func<double, Task> _wait;

        /// <summary>
        /// Entry point. Every image goes under dir: shot(dir, name) captures one, wait(seconds)
        /// pauses, and quit ends the run. An exception anywhere in the walk is printed with the
        /// [classic-chargen] prefix, and quit is still called, so a failed run still ends through
        /// quit.
        /// </summary>
        public static async System.Threading.Tasks.Task Run(string dir, CharacterSelectPanel select,
            ClientSession session, Func<string, string, Task> shot, Func<double, Task> wait, Action quit)
        {
            try { await Walk(dir, select, session, shot, wait, quit); }
            catch (Exception e) { GD.PrintErr($"[classic-chargen] {e}"); quit(); }
        }

        static async Task Walk(string dir, CharacterSelectPanel select, ClientSession session,
            Func<string, string, Task> shot, Func<double, Task> wait, Action quit)
        {
            // Waits first and then captures, so each screenshot shows the screen after the
            // preceding press has had time to take effect. For example, S("c07_portrait", 1.5)
            // pauses 1.5 s and then captures.
            async Task S(string name, double after = 0.6) { await wait(after); await shot(dir, name); }
            // Creates the output folder and any missing parents before the first capture. Nothing
            // happens if the folder already exists.
            Directory.CreateDirectory(dir);
            // Let the screen settle before the first capture.
            await wait(2.5);

            var creation = ClassicCreation.CharGen;
            // Without a character-generation flow there is nothing to drive, so the run reports it
            // and quits at once.
            if (creation == null) { GD.PrintErr("[classic-chargen] not wired"); quit(); return; }
            // Must be set before the first Ready call below. LevelUps sets it again for its own
            // entry.
            _wait = wait;
            // A character already in play goes straight to the level-up flow.
            if (session.ControlledId != 0)
            {
                // Returns after the level-up flow, which calls quit itself on both of its normal
                // exits.
                await LevelUps(session, S, Log, wait, quit);
                return;
            }
            // The select panel is hidden, then creation is opened and given 2 s before the first
            // capture.
            select.Visible = false;
            creation.Open();
            await wait(2.0);
            await S("c01_main", 0.5);

            // ---- gender --------------------------------------------------------
            bool h = await Ready(creation, "GenderButton");
            // Ready waits up to about 4 s for the tag to become pressable. Because &&
            // short-circuits, Press runs only when Ready yields true, and a false from either one
            // is logged.
            Log("Gender", h && creation.Press("GenderButton"));
            await S("c02_gender", 0.6);
            // The caption to press comes from Tlk(157) rather than a literal string, unlike the
            // class and alignment captions below.
            Log("Female", creation.PressCaption(creation.Tlk(157), 0));
            await S("c03_female", 0.6);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c04_main2", 0.6);

            // ---- race ----------------------------------------------------------
            h = await Ready(creation, "RaceButton");
            Log("Race", h && creation.Press("RaceButton"));
            await S("c05_race", 0.6);
            Log("Elf", creation.PressCaption(creation.Tlk(24), 0));
            await S("c06_elf", 0.6);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));

            // ---- portrait ------------------------------------------------------
            h = await Ready(creation, "PortraitButton");
            Log("Portrait", h && creation.Press("PortraitButton"));
            await S("c07_portrait", 1.5);
            // Selects the first portrait offered instead of pressing a caption, then captures the
            // selection.
            creation.PickFirstPortrait();
            await S("c08_portrait_sel", 0.6);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c09_main3", 0.6);

            // ---- class: a partial caster, then a core caster -------------------
            h = await Ready(creation, "ClassButton");
            Log("Class", h && creation.Press("ClassButton"));
            await S("c10_class", 0.6);
            creation.ScrollList(9);
            // Both classes are pressed in turn and captured. Wizard is the last one pressed before
            // OK.
            Log("Arcane Archer", creation.PressCaption("Arcane Archer", 0));
            await S("c13_class_aa", 0.6);
            Log("Wizard", creation.PressCaption("Wizard", 0));
            await S("c14_class_wiz", 0.6);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c15_main4", 0.6);

            // ---- alignment and abilities ---------------------------------------
            h = await Ready(creation, "AlignButton");
            Log("Alignment", h && creation.Press("AlignButton"));
            await S("c16_align", 0.6);
            // The || falls back to the caption only when pressing the CGButton tag returns false.
            Log("Chaotic Good", creation.Press("CGButton") || creation.PressCaption("Chaotic Good", 0));
            await S("c18_align_cg", 0.6);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            h = await Ready(creation, "AbilitiesButton");
            Log("Abilities", h && creation.Press("AbilitiesButton"));
            await S("c19_abil", 0.6);
            h = await Ready(creation, "IntLabel");
            // The Intelligence entry is captured before the recommended scores are applied.
            Log("Intelligence", h && creation.Press("IntLabel"));
            await S("c20_abil_int", 0.6);
            h = await Ready(creation, "RecommendButton");
            Log("Recommended", h && creation.Press("RecommendButton"));
            await S("c21_abil_rec", 0.6);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c22_main5", 1.0);

            // ---- packages, then skills -----------------------------------------
            h = await Ready(creation, "PackagesButton");
            Log("Packages", h && creation.Press("PackagesButton"));
            await S("c23_package", 0.6);
            h = await Ready(creation, "ConfigurePckg");
            Log("Configure", h && creation.Press("ConfigurePckg"));
            await S("c24_configure", 1.0);
            Log("Concentration", creation.PressCaption("Concentration", 0));
            await S("c25_skill_conc", 0.6);
            h = await Ready(creation, "RecommendButton");
            Log("Recommended", h && creation.Press("RecommendButton"));
            await S("c26_skill_rec", 1.0);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c27_after_skills", 1.0);

            // ---- feats ---------------------------------------------------------
            // The ? button on the Alertness row opens its description.
            Log("Alertness ?", creation.PressRowButton("Alertness", 0));
            await S("c29_featinfo", 0.8);
            // Closes the description before moving on to the recommended feats.
            h = await Ready(creation, "CloseButton");
            Log("Close", h && creation.Press("CloseButton"));
            h = await Ready(creation, "RecommendButton");
            Log("Recommended", h && creation.Press("RecommendButton"));
            await S("c30_feat_rec", 1.0);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c32_after_feats", 0.8);

            // ---- spells --------------------------------------------------------
            Log("Evocation", creation.PressCaption("Evocation", 0));
            await S("c33_school_evo", 0.6);
            // General is pressed without a capture of its own. The page after the following OK is
            // captured as c34_spells.
            Log("General", creation.PressCaption("General", 0));
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c34_spells", 1.0);
            h = await Ready(creation, "RecommendButton");
            Log("Recommended", h && creation.Press("RecommendButton"));
            await S("c35_spells_rec", 1.0);
            // Cantrips are level 0.
            h = await Ready(creation, "SpellLevel0");
            Log("Cantrips", h && creation.Press("SpellLevel0"));
            await S("c36_spells_cantrip", 0.6);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c37_after_spells", 1.5);

            // ---- the familiar --------------------------------------------------
            h = await Ready(creation, "OkButton");
            // One more OK step between spells and the record sheet, captured under the familiar's
            // name.
            Log("OK", h && creation.Press("OkButton"));
            await S("c38_after_familiar", 1.0);

            // ---- the record sheet's tabs ---------------------------------------
            creation.RecordTab(1);
            await S("c39_tab2", 0.6);
            creation.RecordTab(3);
            await S("c41_tab4", 0.6);
            // Tab index 0 is selected again, without a capture, before customising.
            creation.RecordTab(0);

            // ---- customise -----------------------------------------------------
            h = await Ready(creation, "CustomizeButton");
            Log("Customize", h && creation.Press("CustomizeButton"));
            await S("c42_customize", 2.0);
            // PressSwatch(1) is logged as the hair colour step. PickColour(1, 4) is then called
            // before the Head row's button is pressed.
            Log("Hair colour", creation.PressSwatch(1));
            await S("c43_haircolor", 0.6);
            creation.PickColour(1, 4);
            // The row is located by the caption from Tlk(123), with 1 as the second argument where
            // the Alertness press used 0.
            Log("Head >", creation.PressRowButton(creation.Tlk(123), 1));
            await S("c44_hair_head", 1.5);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c45_charinfo", 0.8);

            h = await Ready(creation, "DeityButton");
            Log("Deity", h && creation.Press("DeityButton"));
            await S("c46_deity", 0.6);
            // Top may be null, and the panel may lack an OkButton. In either case the ?. operators
            // skip the press. Emitting Pressed directly runs the button's handlers without going
            // through Ready or Press.
            var pop = ClassicPopup.Top;
            pop?.Panel.Get<GuiButton>("OkButton")?.EmitSignal(BaseButton.SignalName.Pressed);
            h = await Ready(creation, "OkButton");
            Log("OK", h && creation.Press("OkButton"));
            await S("c47_main_done", 1.0);
            h = await Ready(creation, "PlayButton");
            Log("Play", h && creation.Press("PlayButton"));
            // Play gets a 6 s wait and a direct shot call instead of S before g00_ingame is
            // captured.
            await wait(6.0);
            await shot(dir, "g00_ingame");

            // Creation continues straight into the level-up sequence.
            await LevelUps(session, S, Log, wait, quit);
        }

        /// <summary>
        /// Opens the level-up screen three times and takes recommendations on each page. The first
        /// pass covers hover and help popups, the second picks Cleric and the Air domain, and the
        /// third picks Wizard and ends with Cancel and then quit. S and Log arrive as delegates so
        /// both entry paths from Walk share the same capture and logging.
        /// </summary>
        static async Task LevelUps(ClientSession session, Func<string, double, Task> S, Action<string, bool> Log,
            Func<double, Task> wait, Action quit)
        {
            // Needed when Walk jumps here from the ControlledId branch. It is the same callback
            // Walk already set.
            _wait = wait;
            await wait(1.5);
            var lu = ClassicCreation.LevelUp;
            // Unlike the creation check, a missing level-up flow quits without printing anything.
            if (lu == null) { quit(); return; }
            lu.Open();
            await S("l00_levelup", 1.5);
            {
                // Each block scopes its own had, so the same wait-then-press pattern repeats
                // without new names.
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l04_after_class", 1.0);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            await S("l05_skills_rec", 0.8);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l06_after_skills", 1.0);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            // A plain wait instead of S means this page gets no capture.
            await wait(0.8);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l07_after_spells", 1.5);
            // Hover a row for its description tooltip.
            var hoverRow = Find<CgButton>(lu, b => b.Row && b.Caption == "Pixie");
            await Hover(hoverRow, wait);
            await S("l07b_hover_row", 0.8);
            // Hover a toolbar button so the tooltip popup is captured.
            await Hover(Find<Control>(lu, c => c.Name == "ctl_chr_btn_tab3"), wait);
            await S("l07c_hover_tab", 1.0);
            // The row's ? button opens its help popup; the popup's OK closes it.
            Log("?", (hoverRow?.GetChildren(false).OfType<CgButton>()
                .FirstOrDefault(c => c.Visible && c.Name == "ctl_cg_btn_help"))?.EmitSignal(BaseButton.SignalName.Pressed) == Error.Ok);
            await S("l07d_familiar_help", 0.8);
            // Closes the help popup through its OK, again doing nothing when there is no top
            // popup.
            ClassicPopup.Top?.Panel.Get<GuiButton>("OkButton")?.EmitSignal(BaseButton.SignalName.Pressed);
            await wait(0.5);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l08_summary", 1.0);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await wait(2.0);
            // After a 2 s pause, Open starts the second pass, in which Cleric is chosen by
            // caption.
            lu.Open();
            await wait(1.5);
            lu.ScrollList(0);
            Log("Cleric", lu.PressCaption("Cleric", 0));
            await S("l12_cleric", 0.6);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l13_after_cleric", 1.0);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            await wait(0.8);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l14_feats", 1.0);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            await wait(0.8);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l15_after_feats", 1.0);
            Log("Air", lu.PressCaption("Air", 0));
            await S("l16_domain_air", 0.6);
            // Pressing the Air caption selects its row, and PressRowButton then presses a button
            // on that row. Each result is captured separately.
            Log("Air >", lu.PressRowButton("Air", 0));
            await S("l17_domain_added", 0.6);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            await S("l18_domain_rec", 1.0);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l19_after_domain", 1.0);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await wait(2.0);
            // Third pass: the class page is captured, then Wizard is pressed without a capture of
            // its own.
            lu.Open();
            await S("l20_lvl4_class", 1.5);
            Log("Wizard", lu.PressCaption("Wizard", 0));
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l22_ability", 1.0);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            await S("l23_ability_rec", 0.8);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await wait(0.8);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            await wait(0.8);
            {
                bool had = await Ready(lu, "OkButton");
                Log("OK", had && lu.Press("OkButton"));
            }
            await S("l24_spells_l4", 1.0);
            {
                bool had = await Ready(lu, "RecommendButton");
                Log("Recommended", had && lu.Press("RecommendButton"));
            }
            await S("l26_spells_rec", 1.0);
            {
                bool had = await Ready(lu, "CancelButton");
                // This pass ends with Cancel rather than OK, and the result is captured before
                // quit ends the run.
                Log("Cancel", had && lu.Press("CancelButton"));
            }
            await S("l27_cancel", 1.0);
            quit();
        }

        /// <summary>
        /// Polls CanPress every 0.1 s for at most 40 rounds, so about 4 s plus callback time. It
        /// stops early once the tag is pressable or when _wait is null. It returns true after the
        /// loop in every case, so the logged outcome at each call rests on Press.
        /// </summary>
        static async Task<bool> Ready(CgFlow f, string tag)
        {
            for (int i = 0; i < 40 && !f.CanPress(tag) && _wait != null; i++) await _wait(0.1);
            return true;
        }

        /// <summary>
        /// Prints only failures, so successful presses produce no output. Internal visibility lets
        /// other code in the assembly report through the same prefix.
        /// </summary>
        static internal void Log(string what, bool ok) { if (!ok) GD.PrintErr("[classic-chargen] could not press " + what); }

        /// <summary>
        /// Pre-order depth-first search: a node is tested before its subtree, and an earlier
        /// sibling's whole subtree is searched before the next sibling. GetChildren(false) leaves
        /// out internal children. Returns null when nothing matches.
        /// </summary>
        static T Find<T>(Node root, Func<T, bool> match) where T : Node
        {
            foreach (var c in root.GetChildren(false))
            {
                if (c is T t && match(t)) return t;
                var hit = Find(c, match);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Moves the mouse over the control's centre with a synthetic motion event so its
        /// tooltip opens.
        /// </summary>
        static async Task Hover(Control c, Func<double, Task> wait)
        {
            if (c == null) { GD.PrintErr("[classic-chargen] nothing to hover"); return; }
            // For example, a control at global position (100, 40) sized 60 by 20 gives the point
            // (130, 50).
            var at = c.GetGlobalRect().GetCenter();
            // Position and GlobalPosition are set to the same point, so the event lands there
            // whichever one a receiver reads.
            var m = new InputEventMouseMotion { Position = at, GlobalPosition = at };
            // ParseInputEvent feeds the event through Godot's input handling as if the mouse had
            // moved.
            Input.ParseInputEvent(m);
            // A short pause lets the event be processed before the caller's own wait and capture.
            await wait(0.1);
        }
    }
}
