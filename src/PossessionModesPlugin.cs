/*
 * Adds a "possession mode" option to the game's gameplay settings and uses Harmony patches to
 * share control of a possessed unit between the player and its AI. Ten modes, stored as option
 * indexes 0–9, range from vanilla control (0) through full AI control (2) to per-channel sharing,
 * where movement, attacking and abilities each go either to the AI or to recent player input.
 * Entering a unit caches its components in the static State class and leaving it clears them.
 * Patches on camera LateUpdate, GeneralInput, UnitAPI, WeaponHandler and ConditionalEvent read
 * that shared State every frame to allow, block or undo each action.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using TFBGames;
using UnityEngine;

namespace Obvotor.TABS.PossessionModes
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PossessionModesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// PluginGuid is also the Harmony instance ID used in Awake.
        /// </summary>
        public const string PluginGuid = "obvotor.tabs.possessionmodes";
        public const string PluginName = "TABS Possession Modes";
        public const string PluginVersion = "1.3.1";
        /// <summary>
        /// This key names both the gameplay setting and its own localized label, so it must match a
        /// key in both text tables below.
        /// </summary>
        private const string SettingKey = "MOD_POSSESS_MODE";

        internal static ManualLogSource Log;
        /// <summary>
        /// The setting object that is injected into the game's gameplay settings list; CurrentMode
        /// reads its currentValue directly once it exists.
        /// </summary>
        internal static SettingsInstance ModSetting;
        /// <summary>
        /// Seconds without player input before the AI takes over again, bound in the BepInEx config
        /// under General/HybridIdleDelay.
        /// </summary>
        internal static ConfigEntry<float> HybridIdleDelay;
        /// <summary>
        /// Maps each localization key used by the setting, its ten options and its tooltip to
        /// display text; both tables hold the same twelve keys so every lookup hits in either
        /// language.
        /// </summary>
        private static readonly Dictionary<string, string> ChineseText =
            new Dictionary<string, string>
            {
                { "MOD_POSSESS_MODE", "控制模式" },
                { "MOD_POSSESS_MODE_FULL", "原版控制" },
                { "MOD_POSSESS_MODE_HYBRID", "挂机托管" },
                { "MOD_POSSESS_MODE_SPECTATE", "旁观者" },
                { "MOD_POSSESS_MODE_AUTO_SKILL", "AI控制技能" },
                { "MOD_POSSESS_MODE_DUAL", "双重人格" },
                { "MOD_POSSESS_MODE_MOVE_ATTACK", "AI控制移动和攻击" },
                { "MOD_POSSESS_MODE_ATTACK_SKILL", "AI控制攻击和技能" },
                { "MOD_POSSESS_MODE_MOVE_SKILL", "AI控制移动和技能" },
                { "MOD_POSSESS_MODE_MOVE", "AI控制移动" },
                { "MOD_POSSESS_MODE_ATTACK", "AI控制攻击" },
                { "MOD_POSSESS_MODE_TOOLTIP", "控制兵种时生效" }
            };

        /// <summary>
        /// Used only when the game's locale can be read and is something other than Chinese.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishText =
            new Dictionary<string, string>
            {
                { "MOD_POSSESS_MODE", "Possession Mode" },
                { "MOD_POSSESS_MODE_FULL", "Vanilla Possess" },
                { "MOD_POSSESS_MODE_HYBRID", "Hybrid (AI when idle)" },
                { "MOD_POSSESS_MODE_SPECTATE", "Spectator (AI control)" },
                { "MOD_POSSESS_MODE_AUTO_SKILL", "AI Ability" },
                { "MOD_POSSESS_MODE_DUAL", "Dual Personality" },
                { "MOD_POSSESS_MODE_MOVE_ATTACK", "AI Move+Attack" },
                { "MOD_POSSESS_MODE_ATTACK_SKILL", "AI Attack+Ability" },
                { "MOD_POSSESS_MODE_MOVE_SKILL", "AI Move+Ability" },
                { "MOD_POSSESS_MODE_MOVE", "AI Move" },
                { "MOD_POSSESS_MODE_ATTACK", "AI Attack" },
                { "MOD_POSSESS_MODE_TOOLTIP", "Active while possessing a unit" }
            };

        /// <summary>
        /// Returns the selected option index clamped to 0–9, the range of the ten options in
        /// CreateSetting; 0 (vanilla) is the result whenever no setting can be found or the lookup
        /// throws.
        /// </summary>
        internal static int CurrentMode
        {
            get
            {
                if (ModSetting != null)
                    return Mathf.Clamp(ModSetting.currentValue, 0, 9);
                // Fallback path when ModSetting is null: asks the game's settings handler for an
                // instance registered under the same key.
                try
                {
                    GlobalSettingsHandler handler = ServiceLocator.GetService<GlobalSettingsHandler>();
                    SettingsInstance instance = handler == null ? null : handler.GetSettingsInstance(SettingKey);
                    return instance == null ? 0 : Mathf.Clamp(instance.currentValue, 0, 9);
                }
                catch (Exception) { return 0; }
            }
        }

        /// <summary>
        /// True when the possessed unit's ordinary weapon attacks must be blocked: always in mode
        /// 2, and in mode 1 only while the AI is in charge (HybridControlActive false).
        /// </summary>
        private static bool IsSuppressed
        {
            get
            {
                int mode = CurrentMode;
                if (mode == 2)
                    return true;
                return mode == 1 && !State.HybridControlActive;
            }
        }

        /// <summary>
        /// Decides when forced-fail condition checks on the possessed unit's events are skipped:
        /// mode 3, any suppressed state, or a shared mode (4+) where the AI currently owns
        /// abilities.
        /// </summary>
        private static bool ShouldSuppressForceFail
        {
            get
            {
                int mode = CurrentMode;
                return mode == 3 || IsSuppressed || (mode >= 4 && State.AiCanSkill);
            }
        }

        /// <summary>
        /// The order matters: ModSetting must exist before PatchAll enables the OnStorageReady
        /// prefix, because that prefix returns without adding anything while ModSetting is null.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            HybridIdleDelay = Config.Bind("General", "HybridIdleDelay", 0.1f, "半操控模式下，停止输入后多久恢复兵种 AI（秒）。");
            ModSetting = CreateSetting();
            // PatchAll applies every nested [HarmonyPatch] class in this assembly.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("TABS Possession Modes loaded. Setting: 設定-游戏 -> 操控模式.");
        }

        /// <summary>
        /// Builds a PC options-type setting whose labels are localization keys, resolved later
        /// through the Localizer patch.
        /// </summary>
        private static SettingsInstance CreateSetting()
        {
            SettingsInstance setting = new SettingsInstance();
            setting.m_settingsKey = SettingKey;
            setting.m_platform = SettingsInstance.Platform.PC;
            setting.settingsType = SettingsInstance.SettingsType.OPTIONS;
            setting.localizeOptions = true;
            // The array order defines the mode numbers used throughout: index 0 vanilla, 1 hybrid,
            // 2 spectator, 3 AI ability, 4 dual, 5 move+attack, 6 attack+ability, 7 move+ability,
            // 8 move, 9 attack.
            setting.options = new[]
            {
                "MOD_POSSESS_MODE_FULL",
                "MOD_POSSESS_MODE_HYBRID",
                "MOD_POSSESS_MODE_SPECTATE",
                "MOD_POSSESS_MODE_AUTO_SKILL",
                "MOD_POSSESS_MODE_DUAL",
                "MOD_POSSESS_MODE_MOVE_ATTACK",
                "MOD_POSSESS_MODE_ATTACK_SKILL",
                "MOD_POSSESS_MODE_MOVE_SKILL",
                "MOD_POSSESS_MODE_MOVE",
                "MOD_POSSESS_MODE_ATTACK"
            };
            // New installs start at 0, so the game behaves as vanilla until the player changes the
            // option.
            setting.defaultValue = 0;
            setting.currentValue = 0;
            setting.toolTip = "MOD_POSSESS_MODE_TOOLTIP";
            return setting;
        }

        /// <summary>
        /// Runs before the settings handler processes its stored settings, so the injected entry is
        /// present when that processing runs.
        /// </summary>
        [HarmonyPatch(typeof(GlobalSettingsHandler), "OnStorageReady")]
        private static class Patch_GlobalSettingsHandler_OnStorageReady
        {
            /// <summary>
            /// Private fields read by reflection; a null FieldInfo (field not found) makes the
            /// prefix return early or skip the dictionary check.
            /// </summary>
            private static readonly FieldInfo GameplayField = AccessTools.Field(typeof(GlobalSettingsHandler), "m_gameplaySettings");
            private static readonly FieldInfo DictField = AccessTools.Field(typeof(GlobalSettingsHandler), "m_settingsDict");

            private static void Prefix(GlobalSettingsHandler __instance)
            {
                try
                {
                    if (GameplayField == null || ModSetting == null)
                        return;
                    SettingsInstance[] settings = GameplayField.GetValue(__instance) as SettingsInstance[];
                    if (settings == null)
                        return;

                    // Scans for an existing entry with the same key so repeated calls do not
                    // append the setting twice.
                    bool exists = false;
                    for (int i = 0; i < settings.Length; i++)
                    {
                        if (settings[i] != null && settings[i].m_settingsKey == SettingKey)
                        {
                            exists = true;
                            break;
                        }
                    }

                    // Also checks the handler's key dictionary; this only decides whether the
                    // append below is logged.
                    bool dictExists = false;
                    if (DictField != null)
                    {
                        Dictionary<string, SettingsInstance> dict =
                            DictField.GetValue(__instance) as Dictionary<string, SettingsInstance>;
                        dictExists = dict != null && dict.ContainsKey(SettingKey);
                    }

                    // Appending copies the array into one slot larger and stores the copy back,
                    // because arrays cannot grow in place; for example 12 entries become 13 with
                    // ModSetting last.
                    if (!exists && !dictExists)
                    {
                        SettingsInstance[] extended = new SettingsInstance[settings.Length + 1];
                        Array.Copy(settings, extended, settings.Length);
                        extended[settings.Length] = ModSetting;
                        GameplayField.SetValue(__instance, extended);
                        Log.LogInfo("Added possession mode setting to Settings -> Gameplay.");
                    }
                    else if (!exists)
                    {
                        // Same append as above, without the log line, for the case where the key
                        // is already in the dictionary but not in the array.
                        SettingsInstance[] extended = new SettingsInstance[settings.Length + 1];
                        Array.Copy(settings, extended, settings.Length);
                        extended[settings.Length] = ModSetting;
                        GameplayField.SetValue(__instance, extended);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Failed to add gameplay setting: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Targets the overload taking a phrase ID and a string array.
        /// </summary>
        [HarmonyPatch(typeof(Localizer), "GetSinglePhrase", new Type[] { typeof(string), typeof(string[]) })]
        private static class Patch_Localizer_GetSinglePhrase
        {
            // Returning false skips the original Localizer method and uses this table's text;
            // unknown IDs return true and fall through to the game's own lookup.
            private static bool Prefix(string phraseID, ref string __result)
            {
                string translated;
                if (!TryGetText(phraseID, out translated))
                    return true;
                __result = translated;
                return false;
            }
        }

        /// <summary>
        /// Null or empty keys are never looked up, so the original localizer handles them.
        /// </summary>
        private static bool TryGetText(string key, out string text)
        {
            if (string.IsNullOrEmpty(key))
            {
                text = null;
                return false;
            }

            // Chinese is the default: it stays selected if the locale field is missing, holds a
            // non-Language value or null, or reading it throws.
            bool chinese = true;
            try
            {
                // The static field is looked up again on every call, so any phrase lookup costs
                // one reflection read.
                FieldInfo localeField = AccessTools.Field(typeof(Localizer), "m_locale");
                object locale = localeField == null ? null : localeField.GetValue(null);
                chinese = !(locale is Localizer.Language) || (Localizer.Language)locale == Localizer.Language.CHINESE;
            }
            catch (Exception)
            {
                chinese = true;
            }

            return (chinese ? ChineseText : EnglishText).TryGetValue(key, out text);
        }

        /// <summary>
        /// Shared static state for the one currently possessed unit, filled by the EnterUnit
        /// postfix and reset by Clear on ExitUnit; every patch compares instances against these
        /// references so other units keep vanilla behaviour.
        /// </summary>
        private static class State
        {
            internal static CameraAbilityPossess Possess;
            internal static Unit Unit;
            internal static UnitAPI UnitAPI;
            internal static Landfall.TABS_Input.PlayerActions PlayerActions;
            internal static GeneralInput GeneralInput;
            internal static WeaponHandler WeaponHandler;
            internal static ConditionalEvent[] ConditionalEvents;
            /// <summary>
            /// In hybrid mode, true while the player holds control and the unit's AI is switched
            /// off.
            /// </summary>
            internal static bool HybridControlActive;
            /// <summary>
            /// All timestamps use Time.unscaledTime, so slow motion or pausing the time scale does
            /// not change the idle delay.
            /// </summary>
            internal static float LastPlayerInputTime;
            internal static float LastPlayerMoveTime;
            internal static float LastPlayerAttackTime;
            internal static float LastPlayerSkillTime;

            private static readonly FieldInfo PlayerCameraField = AccessTools.Field(typeof(CameraAbilityPossess), "m_playerCamera");
            private static readonly FieldInfo RotatingMouseLookField = AccessTools.Field(typeof(CameraAbilityPossess), "m_rotatingMouseLook");
            /// <summary>
            /// Parallel lists: each disabled input action and the Enabled value it gets back on
            /// restore.
            /// </summary>
            private static readonly List<InControl.PlayerAction> SuppressedActions = new List<InControl.PlayerAction>();
            private static readonly List<bool> SuppressedEnabled = new List<bool>();
            /// <summary>
            /// Nesting depth of ConditionalEvent calls for which GeneralInput.hasControl has been
            /// lowered, so only the outermost call restores it.
            /// </summary>
            private static int aiSkillDecisionDepth;
            private static bool aiSkillRestoreControl;

            /// <summary>
            /// Falls back to 0.1 s before the config is bound and never goes below 0.05 s; a config
            /// value of 0.01 yields 0.05.
            /// </summary>
            internal static float IdleDelay
            {
                get { return HybridIdleDelay == null ? 0.1f : Mathf.Max(0.05f, HybridIdleDelay.Value); }
            }

            /// <summary>
            /// With the -1000 timestamps set on entering a unit this is false at once, so AI
            /// channels are free until the player first touches that input.
            /// </summary>
            private static bool PlayerRecently(float time)
            {
                return Time.unscaledTime - time <= IdleDelay;
            }

            /// <summary>
            /// A 0.05 dead zone on both stick axes keeps drift from counting as player movement.
            /// </summary>
            internal static bool PlayerMoveHeld
            {
                get
                {
                    return PlayerActions != null &&
                        (Mathf.Abs(PlayerActions.m_move.X) > 0.05f ||
                         Mathf.Abs(PlayerActions.m_move.Y) > 0.05f);
                }
            }

            /// <summary>
            /// The first two possess attack actions count as attack and the third as ability, as
            /// PlayerSkillHeld shows.
            /// </summary>
            internal static bool PlayerAttackHeld
            {
                get
                {
                    return PlayerActions != null &&
                        (IsPressed(PlayerActions.m_possessAttack1) ||
                         IsPressed(PlayerActions.m_possessAttack2));
                }
            }

            internal static bool PlayerSkillHeld
            {
                get { return PlayerActions != null && IsPressed(PlayerActions.m_possessAttack3); }
            }

            /// <summary>
            /// Mode 4 always lets the AI move; modes 5, 7 and 8 let it move only once the player
            /// has not steered for IdleDelay, for example 0.1 s after the stick is released.
            /// </summary>
            internal static bool AiCanMove
            {
                get
                {
                    int mode = CurrentMode;
                    if (mode == 4) return true;
                    return (mode == 5 || mode == 7 || mode == 8) && !PlayerRecently(LastPlayerMoveTime);
                }
            }

            /// <summary>
            /// Mode 4 always; modes 5, 6 and 9 after the player has not attacked for IdleDelay.
            /// </summary>
            internal static bool AiCanAttack
            {
                get
                {
                    int mode = CurrentMode;
                    if (mode == 4) return true;
                    return (mode == 5 || mode == 6 || mode == 9) && !PlayerRecently(LastPlayerAttackTime);
                }
            }

            /// <summary>
            /// Modes 3 and 4 always; modes 6 and 7 after the player has not used the ability for
            /// IdleDelay.
            /// </summary>
            internal static bool AiCanSkill
            {
                get
                {
                    int mode = CurrentMode;
                    if (mode == 3 || mode == 4) return true;
                    return (mode == 6 || mode == 7) && !PlayerRecently(LastPlayerSkillTime);
                }
            }

            /// <summary>
            /// The AI may turn the unit only in shared modes (4+), only while the player has not
            /// steered recently, and only if it owns at least one channel; in mode 9 this lets it
            /// aim attacks while the player stands still.
            /// </summary>
            internal static bool AiCanLook
            {
                get
                {
                    if (CurrentMode < 4 || PlayerRecently(LastPlayerMoveTime)) return false;
                    return AiCanMove || AiCanAttack || AiCanSkill;
                }
            }

            /// <summary>
            /// Called each LateUpdate in shared modes to stamp the last time the player used each
            /// channel.
            /// </summary>
            internal static void UpdateChannelInput(Landfall.TABS_Input.PlayerActions actions)
            {
                PlayerActions = actions;
                float now = Time.unscaledTime;
                if (PlayerMoveHeld) LastPlayerMoveTime = now;
                if (PlayerAttackHeld) LastPlayerAttackTime = now;
                if (PlayerSkillHeld) LastPlayerSkillTime = now;
                // Rotating mouse look is turned off while the player steers and on otherwise.
                SetRotatingMouseLook(!PlayerMoveHeld);
            }

            internal static bool IsCurrentUnitApi(UnitAPI api)
            {
                return api != null && UnitAPI != null && object.ReferenceEquals(api, UnitAPI);
            }

            /// <summary>
            /// Reads the player camera's action set from the possess ability's private field;
            /// returns null when either the ability or the field is missing.
            /// </summary>
            internal static Landfall.TABS_Input.PlayerActions GetPlayerActions(CameraAbilityPossess possess)
            {
                if (possess == null || PlayerCameraField == null) return null;
                PlayerCamera camera = PlayerCameraField.GetValue(possess) as PlayerCamera;
                return camera == null ? null : camera.Actions;
            }

            internal static void SetRotatingMouseLook(bool value)
            {
                if (Possess != null && RotatingMouseLookField != null) RotatingMouseLookField.SetValue(Possess, value);
            }

            /// <summary>
            /// Unlike the per-channel properties, hybrid mode also counts the move-fast action as
            /// player input.
            /// </summary>
            internal static bool HasPlayerInput(Landfall.TABS_Input.PlayerActions actions)
            {
                if (actions == null) return false;
                if (Mathf.Abs(actions.m_move.X) > 0.05f || Mathf.Abs(actions.m_move.Y) > 0.05f)
                    return true;
                if (IsPressed(actions.m_possessAttack1) || IsPressed(actions.m_possessAttack2) ||
                    IsPressed(actions.m_possessAttack3) || IsPressed(actions.m_moveFast))
                    return true;
                return false;
            }

            /// <summary>
            /// WasPressed makes a press that starts and ends within one frame still count.
            /// </summary>
            private static bool IsPressed(InControl.PlayerAction action)
            {
                return action != null && (action.IsPressed || action.WasPressed);
            }

            /// <summary>
            /// controlling true hands the unit to the player: the UnitAPI is deactivated,
            /// GeneralInput gets control and rotating mouse look is turned off; false does the
            /// reverse.
            /// </summary>
            internal static void ApplyHybridControl(bool controlling)
            {
                HybridControlActive = controlling;
                if (Unit != null)
                {
                    UnitAPI api = Unit.GetComponent<UnitAPI>();
                    if (api != null) api.SetActive(!controlling, true);
                }
                if (GeneralInput != null) GeneralInput.hasControl = controlling;
                SetRotatingMouseLook(!controlling);
            }

            /// <summary>
            /// Disables the possess attack actions for the rest of the current LateUpdate; the
            /// LateUpdate postfix restores them afterwards.
            /// </summary>
            internal static void SuppressPlayerAttackActions(CameraAbilityPossess possess, Landfall.TABS_Input.PlayerActions actions)
            {
                // Restoring first puts back anything still disabled, so the lists hold each action
                // at most once per frame.
                RestorePlayerAttackActions();
                if (actions != null)
                {
                    AddIfEnabled(actions.m_possessAttack1);
                    AddIfEnabled(actions.m_possessAttack2);
                    AddIfEnabled(actions.m_possessAttack3);
                }
                SetRotatingMouseLook(true);
            }

            /// <summary>
            /// Only actions that are enabled now are recorded, so restoring never enables an action
            /// that was already off.
            /// </summary>
            private static void AddIfEnabled(InControl.PlayerAction action)
            {
                if (action == null || !action.Enabled) return;
                SuppressedActions.Add(action);
                SuppressedEnabled.Add(true);
                action.Enabled = false;
            }

            internal static void RestorePlayerAttackActions()
            {
                for (int i = 0; i < SuppressedActions.Count; i++)
                {
                    // Each restore is isolated so one failing action does not stop the rest from
                    // being re-enabled.
                    try { SuppressedActions[i].Enabled = SuppressedEnabled[i]; }
                    catch (Exception) { }
                }
                SuppressedActions.Clear();
                SuppressedEnabled.Clear();
            }

            /// <summary>
            /// While the AI owns abilities, lowers GeneralInput.hasControl around the possessed
            /// unit's ConditionalEvent callbacks, so they run as if no player were in control; it
            /// returns whether a matching End must run.
            /// </summary>
            internal static bool BeginAiSkillDecision(ConditionalEvent conditionalEvent)
            {
                if (!AiCanSkill || GeneralInput == null || !IsCurrentConditionalEvent(conditionalEvent))
                    return false;
                // Only the outermost call records whether control was on, so a nested call cannot
                // mark control for restoring after the outer call already lowered it.
                if (aiSkillDecisionDepth == 0 && GeneralInput.hasControl)
                {
                    GeneralInput.hasControl = false;
                    aiSkillRestoreControl = true;
                }
                aiSkillDecisionDepth++;
                return true;
            }

            /// <summary>
            /// Does nothing when its own Begin returned early, for another unit's event or for a
            /// mode without AI abilities, or with the depth already at zero after Clear.
            /// </summary>
            internal static void EndAiSkillDecision(bool began)
            {
                if (!began || aiSkillDecisionDepth == 0)
                    return;
                aiSkillDecisionDepth--;
                // Control is restored only when the depth is back to zero, for example after two
                // nested calls have both ended, and only if the outermost Begin lowered it.
                if (aiSkillDecisionDepth == 0)
                {
                    if (aiSkillRestoreControl && GeneralInput != null)
                        GeneralInput.hasControl = true;
                    aiSkillRestoreControl = false;
                }
            }

            /// <summary>
            /// Matches by reference against the events collected from the possessed unit, including
            /// inactive ones.
            /// </summary>
            internal static bool IsCurrentConditionalEvent(ConditionalEvent conditionalEvent)
            {
                if (ConditionalEvents == null || conditionalEvent == null)
                    return false;
                for (int i = 0; i < ConditionalEvents.Length; i++)
                    if (object.ReferenceEquals(ConditionalEvents[i], conditionalEvent))
                        return true;
                return false;
            }

            /// <summary>
            /// Restores suppressed actions before dropping references, so no input stays disabled
            /// after leaving a unit.
            /// </summary>
            internal static void Clear()
            {
                RestorePlayerAttackActions();
                Possess = null;
                Unit = null;
                UnitAPI = null;
                PlayerActions = null;
                GeneralInput = null;
                WeaponHandler = null;
                ConditionalEvents = null;
                HybridControlActive = false;
                LastPlayerInputTime = 0f;
                LastPlayerMoveTime = 0f;
                LastPlayerAttackTime = 0f;
                LastPlayerSkillTime = 0f;
                aiSkillDecisionDepth = 0;
                aiSkillRestoreControl = false;
            }
        }

        /// <summary>
        /// Captures the possessed unit's components and sets the starting state for the selected
        /// mode.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "EnterUnit")]
        private static class Patch_CameraAbilityPossess_EnterUnit
        {
            /// <summary>
            /// The parameter named unitAPI is a Unit; the UnitAPI component is fetched from it.
            /// </summary>
            private static void Postfix(CameraAbilityPossess __instance, Unit unitAPI)
            {
                if (unitAPI == null) return;
                int mode = CurrentMode;
                State.Possess = __instance;
                State.Unit = unitAPI;
                State.UnitAPI = unitAPI.GetComponent<UnitAPI>();
                State.PlayerActions = State.GetPlayerActions(__instance);
                State.GeneralInput = unitAPI.GetComponentInChildren<GeneralInput>();
                State.WeaponHandler = unitAPI.GetComponentInChildren<WeaponHandler>();
                // Inactive children are included so ConditionalEvents that are disabled now still
                // match later.
                State.ConditionalEvents = unitAPI.GetComponentsInChildren<ConditionalEvent>(true);
                State.HybridControlActive = false;
                // Because the input time starts at entry, the hybrid check in LateUpdate gives the
                // player control for the first IdleDelay seconds before handing over to the AI if
                // nothing is pressed.
                State.LastPlayerInputTime = Time.unscaledTime;
                State.LastPlayerMoveTime = -1000f;
                State.LastPlayerAttackTime = -1000f;
                State.LastPlayerSkillTime = -1000f;

                // Hybrid and spectator start with the AI active and player input off.
                if (mode == 1 || mode == 2)
                {
                    if (State.UnitAPI != null) State.UnitAPI.SetActive(true, true);
                    if (State.GeneralInput != null) State.GeneralInput.hasControl = false;
                    State.SetRotatingMouseLook(true);
                    return;
                }

                // Shared modes keep the AI active alongside the player; the UnitAPI patches then
                // filter what it may do per channel.
                if (mode >= 4 && State.UnitAPI != null)
                    State.UnitAPI.SetActive(true, true);
            }
        }

        /// <summary>
        /// Leaving a unit resets all State, including re-enabling any suppressed actions.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "ExitUnit")]
        private static class Patch_CameraAbilityPossess_ExitUnit
        {
            private static void Postfix() { State.Clear(); }
        }

        [HarmonyPatch(typeof(CameraAbilityPossess), "LateUpdate")]
        private static class Patch_CameraAbilityPossess_LateUpdate
        {
            /// <summary>
            /// Runs before the possess camera's own LateUpdate, so any actions disabled here are
            /// already off when that method reads player input.
            /// </summary>
            private static void Prefix(CameraAbilityPossess __instance)
            {
                int mode = CurrentMode;
                // Modes 0 and 3 need no per-frame work here; mode 3 acts only through the
                // ConditionalEvent patches.
                if (State.Unit == null || mode == 0 || mode == 3) return;

                // Caches the action set on first use if EnterUnit could not obtain it.
                Landfall.TABS_Input.PlayerActions actions = State.PlayerActions ?? State.GetPlayerActions(__instance);
                State.PlayerActions = actions;

                if (mode >= 4)
                {
                    State.UpdateChannelInput(actions);
                    return;
                }

                // Spectator mode blocks player attacks on every frame.
                if (mode == 2)
                {
                    State.SuppressPlayerAttackActions(__instance, actions);
                    return;
                }
                if (State.HasPlayerInput(actions)) State.LastPlayerInputTime = Time.unscaledTime;
                // Example: with IdleDelay 0.1 and the last input at 10.00 s, the player keeps
                // control at 10.08 s and the AI takes over at 10.15 s.
                bool shouldControl = Time.unscaledTime - State.LastPlayerInputTime <= State.IdleDelay;
                // Changes are applied only on transitions so UnitAPI.SetActive is not called every
                // frame.
                if (shouldControl != State.HybridControlActive) State.ApplyHybridControl(shouldControl);
                if (!shouldControl) State.SuppressPlayerAttackActions(__instance, actions);
            }

            /// <summary>
            /// Re-enables the actions right after the original LateUpdate, so suppression never
            /// outlasts the frame.
            /// </summary>
            private static void Postfix() { State.RestorePlayerAttackActions(); }
        }

        [HarmonyPatch(typeof(GeneralInput), "Update")]
        private static class Patch_GeneralInput_Update
        {
            /// <summary>
            /// __state is assigned before the instance check because a Harmony out state must be
            /// set on every path; it holds the direction from before Update.
            /// </summary>
            private static void Prefix(GeneralInput __instance, out Vector3 __state)
            {
                __state = __instance.inputDirection;
                if (State.GeneralInput == null || !object.ReferenceEquals(__instance, State.GeneralInput)) return;
                int mode = CurrentMode;
                // Enforces the mode's control flag on every update, covering anything that changed
                // it since the last frame.
                if (mode == 2) __instance.hasControl = false;
                else if (mode == 1) __instance.hasControl = State.HybridControlActive;
            }

            /// <summary>
            /// In shared modes with the AI owning movement and the stick idle, the direction Update
            /// just computed is replaced by the value saved in the prefix.
            /// </summary>
            private static void Postfix(GeneralInput __instance, Vector3 __state)
            {
                if (CurrentMode < 4) return;
                if (State.GeneralInput == null || !object.ReferenceEquals(__instance, State.GeneralInput)) return;
                if (State.AiCanMove && !State.PlayerMoveHeld)
                    __instance.inputDirection = __state;
            }
        }

        [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed")]
        private static class Patch_UnitAPI_SetMovementSpeed
        {
            /// <summary>
            /// Returning false skips the AI's speed change on the possessed unit unless the AI may
            /// move now; other units and modes below 4 are untouched.
            /// </summary>
            private static bool Prefix(UnitAPI __instance)
            {
                if (CurrentMode < 4 || !State.IsCurrentUnitApi(__instance)) return true;
                return State.AiCanMove;
            }
        }

        [HarmonyPatch(typeof(UnitAPI), "SetLookDirection")]
        private static class Patch_UnitAPI_SetLookDirection
        {
            /// <summary>
            /// Same gating for turning, using AiCanLook.
            /// </summary>
            private static bool Prefix(UnitAPI __instance)
            {
                if (CurrentMode < 4 || !State.IsCurrentUnitApi(__instance)) return true;
                return State.AiCanLook;
            }
        }

        [HarmonyPatch(typeof(UnitAPI), "SetAttackTarget")]
        private static class Patch_UnitAPI_SetAttackTarget
        {
            /// <summary>
            /// The call still runs, so the target is set, but with startAttack false the AI does
            /// not begin an attack the player owns.
            /// </summary>
            private static void Prefix(UnitAPI __instance, ref bool startAttack)
            {
                if (CurrentMode >= 4 && State.IsCurrentUnitApi(__instance) && !State.AiCanAttack)
                    startAttack = false;
            }
        }

        [HarmonyPatch(typeof(WeaponHandler), "Attack")]
        private static class Patch_WeaponHandler_Attack
        {
            private static bool Prefix(WeaponHandler __instance, Vector3 position, Rigidbody targetRig, Vector3 forceDirection, WeaponHandler.ForceWeapon forceWeapon)
            {
                // Attacks forced as abilities always go through, so ability effects are never
                // blocked here.
                if (forceWeapon == WeaponHandler.ForceWeapon.ABILITY) return true;
                if (State.WeaponHandler == null || !object.ReferenceEquals(__instance, State.WeaponHandler)) return true;
                // For the possessed unit's handler, other attacks go through unless IsSuppressed,
                // so this only bites in modes 1 and 2.
                return !IsSuppressed;
            }
        }

        [HarmonyPatch(typeof(ConditionalEvent), "Update")]
        private static class Patch_ConditionalEvent_Update
        {
            /// <summary>
            /// Harmony passes the prefix's __state to the postfix, pairing each Begin with exactly
            /// one End even when Begin declined.
            /// </summary>
            private static void Prefix(ConditionalEvent __instance, out bool __state) { __state = State.BeginAiSkillDecision(__instance); }
            private static void Postfix(bool __state) { State.EndAiSkillDecision(__state); }
        }

        /// <summary>
        /// The same Begin/End bracketing is applied to each ConditionalEvent callback below, so
        /// every path into an event's decision sees the lowered control flag.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "OnUnitAttacked")]
        private static class Patch_ConditionalEvent_OnUnitAttacked
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state) { __state = State.BeginAiSkillDecision(__instance); }
            private static void Postfix(bool __state) { State.EndAiSkillDecision(__state); }
        }

        [HarmonyPatch(typeof(ConditionalEvent), "OnUnitDamaged")]
        private static class Patch_ConditionalEvent_OnUnitDamaged
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state) { __state = State.BeginAiSkillDecision(__instance); }
            private static void Postfix(bool __state) { State.EndAiSkillDecision(__state); }
        }

        [HarmonyPatch(typeof(ConditionalEvent), "OnDealDamage")]
        private static class Patch_ConditionalEvent_OnDealDamage
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state) { __state = State.BeginAiSkillDecision(__instance); }
            private static void Postfix(bool __state) { State.EndAiSkillDecision(__state); }
        }

        [HarmonyPatch(typeof(ConditionalEvent), "OnUnitAttack")]
        private static class Patch_ConditionalEvent_OnUnitAttack
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state) { __state = State.BeginAiSkillDecision(__instance); }
            private static void Postfix(bool __state) { State.EndAiSkillDecision(__state); }
        }

        [HarmonyPatch(typeof(ConditionalEvent), "CheckConditionsUpdate")]
        private static class Patch_ConditionalEvent_CheckConditionsUpdate
        {
            /// <summary>
            /// Only calls with forceFail set are affected, and only while ShouldSuppressForceFail
            /// holds.
            /// </summary>
            private static bool Prefix(ConditionalEvent __instance, bool forceFail)
            {
                if (!forceFail || !ShouldSuppressForceFail)
                    return true;
                // Returning false skips the original check for the possessed unit's own events, so
                // a forced failure cannot cancel the ability the AI is handling; other units'
                // events run normally.
                return !State.IsCurrentConditionalEvent(__instance);
            }
        }
    }
}
