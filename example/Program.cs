// The start: does the mod loader's part (creates the plug-in and wakes it) and the game's part
// (settings screen, spawning, possession and one frame at a time), driven by commands read from
// standard input, one a line. See the README for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using Obvotor.TABS.PossessionModes;
using UnityEngine;

// Builds the plug-in and a possess camera once, then dispatches each command on its first word.
// The frame command replays one game frame in a fixed order: the unit's input, the camera's
// LateUpdate, the AI's orders while it is active, then the conditional events. It reports each
// effect by comparing counters taken before and after those steps. Settings, the delay and the
// possessed unit persist between commands.
var plugin = (PossessionModesPlugin)new GameObject("BepInEx_Manager").AddComponent(typeof(PossessionModesPlugin));
// Awake is not public, so it is found by reflection with the NonPublic and Instance flags and
// called once, as a mod loader would call it.
typeof(PossessionModesPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

var handler = new GlobalSettingsHandler();
ServiceLocator.RegisterService(handler);
var cameraObject = new GameObject("PlayerCamera");
// EnterUnit looks up PlayerCamera on its own object, so both share one GameObject; the actions
// kept here are the ones the possessed unit's input reads.
var actions = cameraObject.AddComponent<TFBGames.PlayerCamera>().Actions;
var possess = cameraObject.AddComponent<CameraAbilityPossess>();
var units = new Dictionary<string, Unit>();
var target = new GameObject("Enemy").AddComponent<Rigidbody>();

// A key with no phrase comes back unchanged, so unknown keys print as they are.
string Phrase(string key) => Localizer.GetSinglePhrase(key, null);
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#")) { continue; }
    Console.WriteLine("> " + line);
    switch (words[0])
    {
        case "lang":
            Localizer.m_locale = words[1] == "zh" ? Localizer.Language.Chinese : Localizer.Language.English;
            break;
        case "settings":
            // GetSettingsInstance only finds keys that OnStorageReady has indexed, so set reports
            // no setting until settings has run; running it again adds no duplicates.
            handler.OnStorageReady();
            foreach (var (title, list) in new[] { ("Gameplay", handler.GameplaySettings), ("Bugs", handler.BugsSettings) })
            {
                Console.WriteLine(title + ":");
                foreach (SettingsInstance s in list)
                {
                    Console.WriteLine("  " + s.m_settingsKey + " \"" + Phrase(s.m_settingsKey) + "\" [" + string.Join(" | ", s.options.Select(Phrase)) + "] = " + s.currentValue);
                }
            }
            break;
        case "set":
            SettingsInstance setting = handler.GetSettingsInstance(words[1]);
            if (setting == null) { Console.WriteLine("no setting " + words[1]); break; }
            setting.currentValue = int.Parse(words[2]);
            Console.WriteLine(words[1] + " = " + setting.currentValue);
            break;
        case "delay":
            // Binding the same section and key returns the existing entry, so this changes the
            // value the plug-in reads; 0.1 applies only if no entry exists yet.
            plugin.Config.Bind("General", "HybridIdleDelay", 0.1f, string.Empty).Value = Number(words[1]);
            Console.WriteLine("HybridIdleDelay = " + plugin.Config.Bind("General", "HybridIdleDelay", 0.1f, string.Empty).Value);
            break;
        case "spawn":
            Unit unit = null;
            new UnitBlueprint { Name = words[1] }.Spawn(Vector3.zero, Quaternion.identity, 0, ref unit, 1f, false, false, null, true);
            // Spawning a name again replaces its entry, so possess then picks the newer unit.
            units[words[1]] = unit;
            Console.WriteLine(unit.name + " abilities: " + string.Join(", ", unit.GetComponentsInChildren<SpecialAbility>(true).Select(a => a.name)));
            break;
        case "possess":
            if (!units.TryGetValue(words[1], out Unit chosen)) { Console.WriteLine("no unit " + words[1]); break; }
            possess.EnterUnit(chosen);
            Console.WriteLine(chosen.name + ": player control " + chosen.GetComponent<GeneralInput>().hasControl + ", AI active " + chosen.GetComponent<UnitAPI>().active);
            break;
        case "frame":
            Unit current = possess.CurrentUnit;
            if (current == null) { Console.WriteLine("nothing possessed"); break; }
            Time.unscaledTime = Number(words[1]);
            // For example, frame 2 move 1 -1 sets X to 1 and Y to -1, which GeneralInput.Update
            // turns into an input of (1.0, 0.0, -1.0); without move both axes are 0.
            int move = Array.IndexOf(words, "move");
            actions.m_move.X = move < 0 ? 0f : Number(words[move + 1]);
            actions.m_move.Y = move < 0 ? 0f : Number(words[move + 2]);
            // SetFrame runs every frame, even with false, so WasPressed is true only on the first
            // of consecutive frames that name the word.
            actions.m_possessAttack1.SetFrame(words.Contains("attack"));
            actions.m_possessAttack3.SetFrame(words.Contains("skill"));
            actions.m_moveFast.SetFrame(words.Contains("fast"));
            var input = current.GetComponent<GeneralInput>();
            var api = current.GetComponent<UnitAPI>();
            var weapons = current.GetComponent<WeaponHandler>();
            var events = current.GetComponentsInChildren<ConditionalEvent>(true);
            // Counters are read before the steps; each reported effect is true only if its counter
            // grew during this frame.
            int attacks = weapons.attackCount, moves = api.movementCalls, looks = api.lookCalls, fired = events.Sum(e => e.fireCount);
            input.Update();
            possess.LateUpdate();
            // AI state is read after input and camera have run, so a change they make shows in
            // this frame's report.
            bool aiActive = api.active, aiAttack = false;
            // The AI gets orders only while active; AI move and AI look report whether those calls
            // reached their counters.
            if (aiActive)
            {
                api.SetMovementSpeed(1f);
                api.SetLookDirection(new Vector3(0f, 0f, 1f));
                api.SetAttackTarget(target, true);
                aiAttack = api.attacking;
            }
            foreach (ConditionalEvent e in events) { e.Update(); }
            Console.WriteLine("mode " + handler.GetSettingsInstance("MOD_POSSESS_MODE")?.currentValue + ": hasControl " + input.hasControl + ", AI active " + aiActive
                + ", input " + input.inputDirection + ", AI move " + (api.movementCalls > moves) + ", AI look " + (api.lookCalls > looks) + ", AI attack " + aiAttack
                + ", player attack " + (weapons.attackCount > attacks) + ", ability fired " + (events.Sum(e => e.fireCount) > fired));
            break;
        case "exit":
            possess.ExitUnit();
            Console.WriteLine("attack actions enabled: " + (actions.m_possessAttack1.Enabled && actions.m_possessAttack2.Enabled && actions.m_possessAttack3.Enabled));
            break;
        default:
            Console.WriteLine("unknown command " + words[0]);
            break;
    }
}
