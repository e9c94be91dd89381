/*
 * Lets a player who possesses a unit share its control with the unit's AI, following a ten-option
 * gameplay setting, and can give every spawned unit two extra abilities behind two toggles. Awake
 * builds the settings objects and applies the patches. The OnStorageReady prefixes append those
 * settings to the settings handler's arrays, and a GetSinglePhrase prefix supplies their labels.
 * EnterUnit fills the static State with the possessed unit's components, the LateUpdate and
 * GeneralInput.Update patches decide each frame whether the player or the AI drives movement,
 * attack and skills, and ExitUnit clears State. A Spawn postfix instantiates the enabled ability
 * prefabs under each new unit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using InControl;
using Landfall.TABS_Input;
using UnityEngine;

namespace Obvotor.TABS.PossessionModes
{
    /// <summary>
    /// BepInEx entry point. All state is static, and State tracks only one possessed unit at a
    /// time.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PossessionModesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "obvotor.tabs.possessionmodes";
        public const string PluginName = "TABS Possession Modes";
        public const string PluginVersion = "1.5.1";
        private const string SettingKey = "MOD_POSSESS_MODE";

        /// <summary>
        /// Assigned in Awake. The patches log through it, so they rely on Awake having run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The possession mode setting object. Its currentValue is an index into the options array
        /// built in CreateSetting and is read through CurrentMode.
        /// </summary>
        internal static SettingsInstance ModSetting;
        /// <summary>
        /// Seconds without player input after which hybrid mode and the per-channel modes hand a
        /// channel back to the AI. It is read with a 0.05 floor and falls back to 0.1 when unbound.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> HybridIdleDelay;

        /// <summary>
        /// Filled once in Awake with the two ability toggles. The bug-settings patch and the Spawn
        /// postfix walk it in insertion order.
        /// </summary>
        private static readonly List<AbilityGrant> Grants = new List<AbilityGrant>();

        /// <summary>
        /// Pairs a toggle setting with the name of the combat move prefab it grants, and caches the
        /// prefab lookup.
        /// </summary>
        private sealed class AbilityGrant
        {
            internal readonly string SettingKey;
            internal readonly string AbilityName;
            internal readonly SettingsInstance Setting;
            /// <summary>
            /// Prefab from the content database, null until a search succeeds.
            /// </summary>
            internal GameObject Prefab;
            /// <summary>
            /// Set only after a search finds the prefab, so a failed search is tried again on the
            /// next EnsurePrefab call.
            /// </summary>
            internal bool Found;
            /// <summary>
            /// Limits the grant log line to the first unit that receives this ability.
            /// </summary>
            internal bool Logged;

            internal AbilityGrant(string settingKey, string abilityName, SettingsInstance setting)
            {
                SettingKey = settingKey;
                AbilityName = abilityName;
                Setting = setting;
            }

            /// <summary>
            /// True when the toggle's value is nonzero. Index 1 is the on label in the options
            /// pair.
            /// </summary>
            internal bool Enabled
            {
                get
                {
                    if (Setting != null)
                    {
                        return Setting.currentValue != 0;
                    }
                    // Fallback used when no setting object was supplied. A missing handler, a
                    // missing key or any exception reads as off.
                    try
                    {
                        var handler = ServiceLocator.GetService<GlobalSettingsHandler>();
                        SettingsInstance instance = handler == null ? null : handler.GetSettingsInstance(SettingKey);
                        return instance != null && instance.currentValue != 0;
                    }
                    catch (Exception) { return false; }
                }
            }
        }

        /// <summary>
        /// Labels used when the locale field reads as Chinese, or when reading it throws. The keys
        /// are the setting keys and option keys registered in Awake.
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
                { "MOD_POSSESS_MODE_TOOLTIP", "控制兵种时生效" },
                { "swordartparry", "所有兵种获得剑师格挡" },
                { "SWORDARTPARRY_OFF", "关" },
                { "SWORDARTPARRY_ON", "开" },
                { "painterdodge", "所有兵种获得画家躲闪" },
                { "PAINTERDODGE_OFF", "关" },
                { "PAINTERDODGE_ON", "开" },
            };

        /// <summary>
        /// Labels for every other locale. It holds the same keys as ChineseText, so each label
        /// resolves in either language.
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
                { "MOD_POSSESS_MODE_TOOLTIP", "Active while possessing a unit" },
                { "swordartparry", "All units get teacher parry" },
                { "SWORDARTPARRY_OFF", "Off" },
                { "SWORDARTPARRY_ON", "On" },
                { "painterdodge", "All units get painter dodge" },
                { "PAINTERDODGE_OFF", "Off" },
                { "PAINTERDODGE_ON", "On" },
            };

        /// <summary>
        /// Order matters here. The settings and grants must exist before PatchAll, because the
        /// OnStorageReady prefixes append whatever these fields hold at that moment and skip when
        /// ModSetting is null or Grants is empty.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Binds to the plugin's BepInEx config file under the General section, with a default
            // idle delay of 0.1 seconds.
            HybridIdleDelay = Config.Bind(
                "General",
                "HybridIdleDelay",
                0.1f,
                "半操控模式下，停止输入后多久恢复兵种 AI（秒）。");

            ModSetting = CreateSetting();
            Grants.Add(CreateAbilityGrant("swordartparry", "SwordArtParry", "SWORDARTPARRY_OFF", "SWORDARTPARRY_ON"));
            Grants.Add(CreateAbilityGrant("painterdodge", "ProjectileDodge_Painter", "PAINTERDODGE_OFF", "PAINTERDODGE_ON"));

            // PatchAll applies every nested [HarmonyPatch] class in this assembly, including both
            // OnStorageReady prefixes and the Spawn patch whose target is resolved by reflection.
            var harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
            Logger.LogInfo("TABS Possession Modes loaded. Setting: 設定-游戏 -> 操控模式; [DLC] BUG -> 剑师格挡 / 画家躲闪.");
        }

        /// <summary>
        /// Builds the possession mode setting for both platforms as an integer choice with
        /// localized option labels. It starts at 0, the vanilla option.
        /// </summary>
        private static SettingsInstance CreateSetting()
        {
            var setting = new SettingsInstance();
            setting.m_settingsKey = SettingKey;
            setting.m_platform = SettingsInstance.Platform.Both;
            setting.settingsType = SettingsInstance.SettingsType.Integer;
            setting.localizeOptions = true;
            // The array index is the mode number used everywhere else: 0 vanilla, 1 hybrid, 2
            // spectator, 3 AI ability, 4 dual, 5 move and attack, 6 attack and ability, 7 move and
            // ability, 8 move, 9 attack. Reordering these entries changes what every stored value
            // means.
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
            setting.defaultValue = 0;
            setting.currentValue = 0;
            setting.toolTip = "MOD_POSSESS_MODE_TOOLTIP";
            return setting;
        }

        /// <summary>
        /// Builds a two-option integer toggle, with off at index 0 and on at index 1, defaulting to
        /// off, and wraps it together with the name of the ability to grant.
        /// </summary>
        private static AbilityGrant CreateAbilityGrant(string settingKey, string abilityName, string offKey, string onKey)
        {
            var setting = new SettingsInstance();
            setting.m_settingsKey = settingKey;
            setting.m_platform = SettingsInstance.Platform.Both;
            setting.settingsType = SettingsInstance.SettingsType.Integer;
            setting.localizeOptions = true;
            setting.options = new[] { offKey, onKey };
            setting.defaultValue = 0;
            setting.currentValue = 0;
            setting.toolTip = string.Empty;
            return new AbilityGrant(settingKey, abilityName, setting);
        }

        /// <summary>
        /// Returns the mode index from 0 to 9. Out-of-range values are clamped, so a stored 12 acts
        /// as 9 and -1 acts as 0.
        /// </summary>
        internal static int CurrentMode
        {
            get
            {
                if (ModSetting != null)
                {
                    return Mathf.Clamp(ModSetting.currentValue, 0, 9);
                }
                // Used only when ModSetting is null. Any failure reads as mode 0, which leaves the
                // vanilla behaviour untouched.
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
        /// Returns at once after a prefab has been found. Otherwise it searches again, so a grant
        /// requested while the database instance is missing, or lacks the move, can still resolve
        /// on a later call.
        /// </summary>
        private static void EnsurePrefab(AbilityGrant grant)
        {
            if (grant.Found || grant.Prefab != null)
            {
                return;
            }
            grant.Prefab = FindAbilityPrefab(grant.AbilityName);
            if (grant.Prefab == null)
            {
                return;
            }
            grant.Found = true;
            // A prefab without a SpecialAbility component is still cached, but GrantAbility will
            // then return without instantiating it.
            if (grant.Prefab.GetComponent<Landfall.TABS.UnitEditor.SpecialAbility>() == null)
            {
                Log.LogWarning("Ability prefab '" + grant.AbilityName + "' has no SpecialAbility component.");
            }
        }

        /// <summary>
        /// Instantiates the grant's prefab as a child of the unit, unless the unit already has a
        /// SpecialAbility, active or inactive, whose entity GUID matches the prefab's. Granting
        /// twice therefore does not stack copies.
        /// </summary>
        private static void GrantAbility(Landfall.TABS.Unit unit, AbilityGrant grant)
        {
            EnsurePrefab(grant);
            if (grant.Prefab == null)
            {
                return;
            }

            Landfall.TABS.UnitEditor.SpecialAbility ability = grant.Prefab.GetComponent<Landfall.TABS.UnitEditor.SpecialAbility>();
            // Without an entity there is no GUID to compare against, so nothing is granted.
            if (ability == null || ability.Entity == null)
            {
                return;
            }
            Landfall.TABS.DatabaseID guid = ability.Entity.GUID;
            Landfall.TABS.UnitEditor.SpecialAbility[] existing = unit.GetComponentsInChildren<Landfall.TABS.UnitEditor.SpecialAbility>(true);
            for (int i = 0; i < existing.Length; i++)
            {
                if (existing[i] != null && existing[i].Entity != null && existing[i].Entity.GUID == guid)
                {
                    return;
                }
            }

            // Parenting to the unit's transform puts the copy into the unit's hierarchy, where the
            // GUID check above finds it on any later call.
            GameObject granted = (GameObject)UnityEngine.Object.Instantiate(grant.Prefab, unit.transform.position, unit.transform.rotation, unit.transform);
            // The suffix only marks granted copies. The duplicate check relies on the GUID, not on
            // this name.
            granted.name = grant.AbilityName + "_AllUnits";
            // Only the first successful grant of each ability is logged, rather than one line per
            // spawned unit.
            if (!grant.Logged)
            {
                grant.Logged = true;
                Log.LogInfo("Granted " + grant.AbilityName + " to unit '" + unit.name + "'.");
            }
        }

        /// <summary>
        /// Returns the first combat move whose name matches, ignoring case. It returns null when
        /// the database is missing, nothing matches or the lookup throws.
        /// </summary>
        private static GameObject FindAbilityPrefab(string name)
        {
            try
            {
                DM.ContentDatabase database = DM.ContentDatabase.Instance();
                if (database == null) { return null; }
                GameObject[] moves = database.GetAllCombatMoves();
                for (int i = 0; i < moves.Length; i++)
                {
                    GameObject move = moves[i];
                    if (move != null && string.Equals(move.name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.LogInfo("Found ability prefab: " + move.name);
                        return move;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not find ability '" + name + "': " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Runs before the settings handler's storage-ready method, so the possession mode setting
        /// is already in the gameplay array when the original method runs.
        /// </summary>
        [HarmonyPatch(typeof(GlobalSettingsHandler), "OnStorageReady")]
        private static class Patch_GlobalSettingsHandler_OnStorageReady
        {
            /// <summary>
            /// Private fields read by reflection. A null FieldInfo makes the prefix return early
            /// instead of throwing.
            /// </summary>
            private static readonly FieldInfo GameplayField =
                AccessTools.Field(typeof(GlobalSettingsHandler), "m_gameplaySettings");
            private static readonly FieldInfo DictField =
                AccessTools.Field(typeof(GlobalSettingsHandler), "m_settingsDict");

            /// <summary>
            /// Appends ModSetting to the gameplay settings array when no entry carries its key, so
            /// later calls leave the array unchanged. Exceptions are logged and swallowed inside
            /// the prefix.
            /// </summary>
            private static void Prefix(GlobalSettingsHandler __instance)
            {
                try
                {
                    if (GameplayField == null || ModSetting == null)
                    {
                        return;
                    }
                    SettingsInstance[] current = GameplayField.GetValue(__instance) as SettingsInstance[];
                    if (current == null)
                    {
                        return;
                    }

                    bool present = false;
                    for (int i = 0; i < current.Length; i++)
                    {
                        if (current[i] != null && current[i].m_settingsKey == SettingKey)
                        {
                            present = true;
                            break;
                        }
                    }

                    // The dictionary lookup only decides whether the addition is logged. Both
                    // branches append in the same way.
                    bool dictHas = false;
                    if (DictField != null)
                    {
                        Dictionary<string, SettingsInstance> dict =
                            DictField.GetValue(__instance) as Dictionary<string, SettingsInstance>;
                        dictHas = dict != null && dict.ContainsKey(SettingKey);
                    }

                    if (!present && !dictHas)
                    {
                        // Arrays cannot grow, so a copy one slot longer replaces the field. For a
                        // 20-entry array the setting lands at index 20.
                        SettingsInstance[] updated = new SettingsInstance[current.Length + 1];
                        Array.Copy(current, updated, current.Length);
                        updated[current.Length] = ModSetting;
                        GameplayField.SetValue(__instance, updated);
                        Log.LogInfo("Added possession mode setting to Settings -> Gameplay.");
                    }
                    else if (!present)
                    {
                        SettingsInstance[] updated = new SettingsInstance[current.Length + 1];
                        Array.Copy(current, updated, current.Length);
                        updated[current.Length] = ModSetting;
                        GameplayField.SetValue(__instance, updated);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Failed to add gameplay setting: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Intercepts the two-argument phrase lookup so the mod's keys get text without entries in
        /// the game's localization data.
        /// </summary>
        [HarmonyPatch(typeof(Localizer), "GetSinglePhrase", new[] { typeof(string), typeof(string[]) })]
        private static class Patch_Localizer_GetSinglePhrase
        {
            // Returning false skips the original method and uses __result. Keys that are not in
            // the tables fall through to the game's own lookup.
            private static bool Prefix(string phraseID, ref string __result)
            {
                string text;
                if (TryGetText(phraseID, out text))
                {
                    __result = text;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Chooses a table from the Localizer's static m_locale field, which is read by reflection
        /// on every call. Any locale other than Chinese uses the English table.
        /// </summary>
        private static bool TryGetText(string key, out string text)
        {
            if (string.IsNullOrEmpty(key))
            {
                text = null;
                return false;
            }

            // A missing field or a null value gives English, because the type test fails. Only an
            // exception falls back to Chinese.
            bool useChinese = true;
            try
            {
                FieldInfo field = AccessTools.Field(typeof(Localizer), "m_locale");
                object locale = field == null ? null : field.GetValue(null);
                useChinese = locale is Localizer.Language && (Localizer.Language)locale == Localizer.Language.Chinese;
            }
            catch (Exception) { useChinese = true; }

            return (useChinese ? ChineseText : EnglishText).TryGetValue(key, out text);
        }

        /// <summary>
        /// A second prefix on the same method. It adds the ability toggles to the bug settings
        /// array independently of the gameplay patch.
        /// </summary>
        [HarmonyPatch(typeof(GlobalSettingsHandler), "OnStorageReady")]
        private static class Patch_GlobalSettingsHandler_OnStorageReady_Bugs
        {
            private static readonly FieldInfo BugsField =
                AccessTools.Field(typeof(GlobalSettingsHandler), "m_bugsSettings");

            private static void Prefix(GlobalSettingsHandler __instance)
            {
                try
                {
                    if (BugsField == null || Grants.Count == 0) { return; }
                    SettingsInstance[] current = BugsField.GetValue(__instance) as SettingsInstance[];
                    if (current == null) { return; }

                    // Collects only the grants whose key is not already in the array, so a
                    // repeated call adds nothing. When both keys are missing, add holds two
                    // settings in Grants order.
                    List<SettingsInstance> add = new List<SettingsInstance>();
                    for (int i = 0; i < Grants.Count; i++)
                    {
                        string key = Grants[i].SettingKey;
                        bool present = false;
                        for (int j = 0; j < current.Length; j++)
                        {
                            if (current[j] != null && current[j].m_settingsKey == key) { present = true; break; }
                        }
                        if (!present) { add.Add(Grants[i].Setting); }
                    }
                    if (add.Count == 0) { return; }

                    // For a 5-entry array and two additions, the new array has 7 slots, with the
                    // toggles at indexes 5 and 6.
                    SettingsInstance[] updated = new SettingsInstance[current.Length + add.Count];
                    Array.Copy(current, updated, current.Length);
                    for (int i = 0; i < add.Count; i++) { updated[current.Length + i] = add[i]; }
                    BugsField.SetValue(__instance, updated);
                    Log.LogInfo("Added " + add.Count + " setting(s) to Settings -> [DLC] BUG: swordartparry, painterdodge.");
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Failed to add [DLC] BUG setting: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Patches the one UnitBlueprint.Spawn method that TargetMethod picks by its parameter
        /// shape.
        /// </summary>
        [HarmonyPatch]
        private static class Patch_UnitBlueprint_Spawn
        {
            private static MethodBase TargetMethod()
            {
                List<MethodInfo> methods = AccessTools.GetDeclaredMethods(typeof(Landfall.TABS.UnitBlueprint));
                for (int i = 0; i < methods.Count; i++)
                {
                    MethodBase method = methods[i];
                    if (method.Name != "Spawn") { continue; }
                    ParameterInfo[] parameters = method.GetParameters();
                    // Matches a method with nine parameters whose fourth is a by-ref Unit. The
                    // first declared method that matches is used.
                    if (parameters.Length == 9
                        && parameters[3].ParameterType.IsByRef
                        && parameters[3].ParameterType.GetElementType() == typeof(Landfall.TABS.Unit))
                    {
                        return method;
                    }
                }
                Log.LogError("Could not locate UnitBlueprint.Spawn overload.");
                return null;
            }

            /// <summary>
            /// Receives the spawn result as object and acts only when it is a GameObject array.
            /// Each element that has a Unit gets every enabled grant whose prefab is found.
            /// </summary>
            private static void Postfix(object __result)
            {
                try
                {
                    if (Grants.Count == 0 || !(__result is GameObject[])) { return; }
                    GameObject[] objects = (GameObject[])__result;
                    for (int i = 0; i < objects.Length; i++)
                    {
                        if (objects[i] == null) { continue; }
                        Landfall.TABS.Unit unit = objects[i].GetComponent<Landfall.TABS.Unit>();
                        if (unit == null) { continue; }
                        for (int g = 0; g < Grants.Count; g++)
                        {
                            // EnsurePrefab runs even for disabled grants, so the database search
                            // happens on the first spawn whatever the toggles are set to.
                            EnsurePrefab(Grants[g]);
                            if (Grants[g].Enabled && Grants[g].Prefab != null)
                            {
                                GrantAbility(unit, Grants[g]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Failed to grant abilities: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Records the newly possessed unit's components into State and sets the starting control
        /// split for the current mode.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "EnterUnit")]
        private static class Patch_CameraAbilityPossess_EnterUnit
        {
            private static void Postfix(CameraAbilityPossess __instance, Landfall.TABS.Unit unitAPI)
            {
                if (unitAPI == null)
                {
                    return;
                }

                // The mode is read once here. Switching modes during a possession changes the
                // per-frame logic but not these entry steps.
                int mode = CurrentMode;
                State.Possess = __instance;
                State.Unit = unitAPI;
                State.UnitAPI = unitAPI.GetComponent<Landfall.TABS.AI.UnitAPI>();
                State.PlayerActions = State.GetPlayerActions(__instance);
                State.GeneralInput = unitAPI.GetComponentInChildren<GeneralInput>();
                State.WeaponHandler = unitAPI.GetComponentInChildren<WeaponHandler>();
                State.ConditionalEvents = unitAPI.GetComponentsInChildren<ConditionalEvent>(true);
                State.HybridControlActive = false;
                // LastPlayerInputTime is set to now, so in hybrid mode a LateUpdate within the
                // idle delay hands control to the player. The three channel times start far in the
                // past, so no channel counts as recently used by the player.
                State.LastPlayerInputTime = Time.unscaledTime;
                State.LastPlayerMoveTime = -1000f;
                State.LastPlayerAttackTime = -1000f;
                State.LastPlayerSkillTime = -1000f;

                // Hybrid and spectator start with the AI active, the unit's own input off and
                // rotating mouse look on. Modes 4 and above only activate the AI and leave the
                // split to the per-channel patches. Modes 0 and 3 change nothing here.
                if (mode == 1 || mode == 2)
                {
                    if (State.UnitAPI != null)
                    {
                        State.UnitAPI.SetActive(true, true);
                    }
                    if (State.GeneralInput != null)
                    {
                        State.GeneralInput.hasControl = false;
                    }
                    State.SetRotatingMouseLook(true);
                }
                else if (mode >= 4)
                {
                    if (State.UnitAPI != null)
                    {
                        State.UnitAPI.SetActive(true, true);
                    }
                }
            }
        }

        /// <summary>
        /// A postfix, so State is cleared after the original exit has run. Clearing also re-enables
        /// any attack actions that are still disabled.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "ExitUnit")]
        private static class Patch_CameraAbilityPossess_ExitUnit
        {
            private static void Postfix()
            {
                State.Clear();
            }
        }

        /// <summary>
        /// Decides control for the possessed unit before the camera's LateUpdate each frame. The
        /// postfix re-enables the attack actions afterwards, so they stay disabled only during the
        /// camera's own LateUpdate.
        /// </summary>
        [HarmonyPatch(typeof(CameraAbilityPossess), "LateUpdate")]
        private static class Patch_CameraAbilityPossess_LateUpdate
        {
            private static void Prefix(CameraAbilityPossess __instance)
            {
                int mode = CurrentMode;
                // Vanilla and AI-ability modes need no per-frame camera changes. Mode 3 acts only
                // through the skill patches.
                if (State.Unit == null || mode == 0 || mode == 3)
                {
                    return;
                }

                // Reads the actions from the camera again if they were not found on entry, and
                // caches them.
                PlayerActions actions = State.PlayerActions ?? State.GetPlayerActions(__instance);
                State.PlayerActions = actions;

                // Modes 4 and above only record which channels the player is using. The UnitAPI
                // and GeneralInput patches then consult those times.
                if (mode >= 4)
                {
                    State.UpdateChannelInput(actions);
                    return;
                }

                // In spectator mode the player's three attack actions are disabled for the
                // camera's LateUpdate on every frame.
                if (mode == 2)
                {
                    State.SuppressPlayerAttackActions(__instance, actions);
                    return;
                }

                // Hybrid mode from here on. Example with the default 0.1 s delay: the player
                // releases all input at 10.00 s. At 10.08 the player still controls the unit, and
                // at 10.11 control switches to the AI.
                if (State.HasPlayerInput(actions))
                {
                    State.LastPlayerInputTime = Time.unscaledTime;
                }

                // State.IdleDelay has a 0.05 floor, so a configured 0.02 acts as 0.05.
                bool playerControlsUnit = Time.unscaledTime - State.LastPlayerInputTime <= State.IdleDelay;
                // ApplyHybridControl runs only when control changes hands, not on every frame.
                if (playerControlsUnit != State.HybridControlActive)
                {
                    State.ApplyHybridControl(playerControlsUnit);
                }

                // While the AI drives in hybrid mode, the attack actions are disabled for the
                // camera's LateUpdate.
                if (!playerControlsUnit)
                {
                    State.SuppressPlayerAttackActions(__instance, actions);
                }
            }

            private static void Postfix()
            {
                State.RestorePlayerAttackActions();
            }
        }

        /// <summary>
        /// Adjusts the possessed unit's GeneralInput around its Update. Instances belonging to
        /// other units pass through unchanged.
        /// </summary>
        [HarmonyPatch(typeof(GeneralInput), "Update")]
        private static class Patch_GeneralInput_Update
        {
            /// <summary>
            /// __state is assigned before any return, because an out parameter must be set on every
            /// path and the postfix needs the pre-Update direction.
            /// </summary>
            private static void Prefix(GeneralInput __instance, out Vector3 __state)
            {
                __state = __instance.inputDirection;
                if (State.GeneralInput == null || !ReferenceEquals(__instance, State.GeneralInput))
                {
                    return;
                }

                int mode = CurrentMode;
                // Spectator mode forces hasControl off on every frame. Hybrid mode re-applies
                // HybridControlActive on every frame.
                if (mode == 2)
                {
                    __instance.hasControl = false;
                    return;
                }

                if (mode == 1)
                {
                    __instance.hasControl = State.HybridControlActive;
                }
            }

            /// <summary>
            /// In modes 4 and above, when the AI owns movement and the player is not holding a move
            /// input, the direction written by Update is discarded and the pre-Update value is
            /// kept. While the player holds move, Update's value stands.
            /// </summary>
            private static void Postfix(GeneralInput __instance, Vector3 __state)
            {
                if (CurrentMode < 4) { return; }
                if (State.GeneralInput == null || !ReferenceEquals(__instance, State.GeneralInput)) { return; }
                if (State.AiCanMove && !State.PlayerMoveHeld)
                {
                    __instance.inputDirection = __state;
                }
            }
        }

        /// <summary>
        /// Skips the AI's speed change for the possessed unit when movement is not the AI's
        /// channel. Other units, and modes below 4, run normally.
        /// </summary>
        [HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetMovementSpeed")]
        private static class Patch_UnitAPI_SetMovementSpeed
        {
            private static bool Prefix(Landfall.TABS.AI.UnitAPI __instance)
            {
                if (CurrentMode < 4 || !State.IsCurrentUnitApi(__instance)) { return true; }
                return State.AiCanMove;
            }
        }

        /// <summary>
        /// Applies the same gate to look direction, using AiCanLook, so the AI stops turning the
        /// unit while the player has moved recently.
        /// </summary>
        [HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetLookDirection")]
        private static class Patch_UnitAPI_SetLookDirection
        {
            private static bool Prefix(Landfall.TABS.AI.UnitAPI __instance)
            {
                if (CurrentMode < 4 || !State.IsCurrentUnitApi(__instance)) { return true; }
                return State.AiCanLook;
            }
        }

        /// <summary>
        /// The call still runs, but with startAttack forced false while attacking is the player's
        /// channel.
        /// </summary>
        [HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), "SetAttackTarget")]
        private static class Patch_UnitAPI_SetAttackTarget
        {
            private static void Prefix(Landfall.TABS.AI.UnitAPI __instance, ref bool startAttack)
            {
                if (CurrentMode >= 4 && State.IsCurrentUnitApi(__instance) && !State.AiCanAttack)
                {
                    startAttack = false;
                }
            }
        }

        /// <summary>
        /// Blocks the possessed unit's attacks with a forced weapon in spectator mode, and in
        /// hybrid mode while the AI drives. Attacks with ForceWeapon.None always pass.
        /// </summary>
        [HarmonyPatch(typeof(WeaponHandler), "Attack")]
        private static class Patch_WeaponHandler_Attack
        {
            private static bool Prefix(WeaponHandler __instance, Vector3 position, Rigidbody targetRig, Vector3 forceDirection, WeaponHandler.ForceWeapon forceWeapon)
            {
                if (forceWeapon == WeaponHandler.ForceWeapon.None)
                {
                    return true;
                }
                if (State.WeaponHandler == null || !ReferenceEquals(__instance, State.WeaponHandler))
                {
                    return true;
                }

                return !IsSuppressed;
            }
        }

        /// <summary>
        /// Brackets each ConditionalEvent entry point with Begin and End, so the possessed unit's
        /// events see hasControl false while the AI owns skills. The depth counter in State keeps
        /// nested calls balanced.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "Update")]
        private static class Patch_ConditionalEvent_Update
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state)
            {
                __state = State.BeginAiSkillDecision(__instance);
            }

            private static void Postfix(bool __state)
            {
                State.EndAiSkillDecision(__state);
            }
        }

        /// <summary>
        /// Applies the same bracket to the attacked callback.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "OnUnitAttacked")]
        private static class Patch_ConditionalEvent_OnUnitAttacked
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state)
            {
                __state = State.BeginAiSkillDecision(__instance);
            }

            private static void Postfix(bool __state)
            {
                State.EndAiSkillDecision(__state);
            }
        }

        /// <summary>
        /// Applies the same bracket to the damaged callback.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "OnUnitDamaged")]
        private static class Patch_ConditionalEvent_OnUnitDamaged
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state)
            {
                __state = State.BeginAiSkillDecision(__instance);
            }

            private static void Postfix(bool __state)
            {
                State.EndAiSkillDecision(__state);
            }
        }

        /// <summary>
        /// Applies the same bracket to the deal-damage callback.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "OnDealDamage")]
        private static class Patch_ConditionalEvent_OnDealDamage
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state)
            {
                __state = State.BeginAiSkillDecision(__instance);
            }

            private static void Postfix(bool __state)
            {
                State.EndAiSkillDecision(__state);
            }
        }

        /// <summary>
        /// Applies the same bracket to the attack callback.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "OnUnitAttack")]
        private static class Patch_ConditionalEvent_OnUnitAttack
        {
            private static void Prefix(ConditionalEvent __instance, out bool __state)
            {
                __state = State.BeginAiSkillDecision(__instance);
            }

            private static void Postfix(bool __state)
            {
                State.EndAiSkillDecision(__state);
            }
        }

        /// <summary>
        /// When a forced failure of the condition check arrives for one of the possessed unit's
        /// events while skill decisions belong to the AI, the original check is skipped.
        /// </summary>
        [HarmonyPatch(typeof(ConditionalEvent), "CheckConditionsUpdate")]
        private static class Patch_ConditionalEvent_CheckConditionsUpdate
        {
            private static bool Prefix(ConditionalEvent __instance, bool forceFail)
            {
                if (!forceFail || !ShouldSuppressForceFail)
                {
                    return true;
                }

                return !State.IsCurrentConditionalEvent(__instance);
            }
        }

        /// <summary>
        /// True in spectator mode, and in hybrid mode while the AI drives.
        /// </summary>
        private static bool IsSuppressed
        {
            get
            {
                int mode = CurrentMode;
                if (mode == 2) { return true; }
                return mode == 1 && !State.HybridControlActive;
            }
        }

        /// <summary>
        /// True whenever skill decisions belong to the AI: AI-ability mode, spectator mode, hybrid
        /// mode while the AI drives, or modes 4 and above while AiCanSkill holds. Modes 0, 5, 8 and
        /// 9 always return false.
        /// </summary>
        private static bool ShouldSuppressForceFail
        {
            get
            {
                int mode = CurrentMode;
                if (mode == 3 || IsSuppressed) { return true; }
                return mode >= 4 && State.AiCanSkill;
            }
        }

        /// <summary>
        /// Per-possession state shared by all the patches. EnterUnit fills it and ExitUnit clears
        /// it, and it describes one possessed unit at a time.
        /// </summary>
        private static class State
        {
            private static readonly FieldInfo PlayerCameraField = AccessTools.Field(typeof(CameraAbilityPossess), "m_playerCamera");
            private static readonly FieldInfo RotatingMouseLookField = AccessTools.Field(typeof(CameraAbilityPossess), "m_rotatingMouseLook");
            internal static CameraAbilityPossess Possess;
            internal static Landfall.TABS.Unit Unit;
            internal static Landfall.TABS.AI.UnitAPI UnitAPI;
            internal static PlayerActions PlayerActions;
            internal static GeneralInput GeneralInput;
            internal static WeaponHandler WeaponHandler;
            internal static ConditionalEvent[] ConditionalEvents;
            internal static bool HybridControlActive;
            internal static float LastPlayerInputTime;
            internal static float LastPlayerMoveTime;
            internal static float LastPlayerAttackTime;
            internal static float LastPlayerSkillTime;
            /// <summary>
            /// Actions this class disabled, kept parallel to SuppressedEnabled, so
            /// RestorePlayerAttackActions undoes exactly the changes that were made.
            /// </summary>
            private static readonly List<PlayerAction> SuppressedActions = new List<PlayerAction>();
            private static readonly List<bool> SuppressedEnabled = new List<bool>();
            /// <summary>
            /// Nesting depth of ConditionalEvent calls bracketed by BeginAiSkillDecision. Only the
            /// outermost call changes hasControl.
            /// </summary>
            private static int aiSkillDecisionDepth;
            /// <summary>
            /// Records whether the outermost Begin turned hasControl off and must turn it back on.
            /// </summary>
            private static bool aiSkillRestoreControl;

            internal static float IdleDelay
            {
                get
                {
                    return HybridIdleDelay == null ? 0.1f : Mathf.Max(0.05f, HybridIdleDelay.Value);
                }
            }

            /// <summary>
            /// True when the given time falls within the idle delay. The -1000 start values set on
            /// entry are never recent.
            /// </summary>
            private static bool PlayerRecently(float time)
            {
                return Time.unscaledTime - time <= IdleDelay;
            }

            /// <summary>
            /// A move axis beyond 0.05 in either direction counts as held, so small drift is
            /// ignored.
            /// </summary>
            internal static bool PlayerMoveHeld
            {
                get
                {
                    return PlayerActions != null
                        && (Mathf.Abs(PlayerActions.m_move.X) > 0.05f || Mathf.Abs(PlayerActions.m_move.Y) > 0.05f);
                }
            }

            internal static bool PlayerAttackHeld
            {
                get
                {
                    return PlayerActions != null
                        && (IsPressed(PlayerActions.m_possessAttack1) || IsPressed(PlayerActions.m_possessAttack2));
                }
            }

            internal static bool PlayerSkillHeld
            {
                get
                {
                    return PlayerActions != null && IsPressed(PlayerActions.m_possessAttack3);
                }
            }

            /// <summary>
            /// Mode 4 always gives movement to the AI. Modes 5, 7 and 8 give it to the AI only
            /// after the player has not moved for the idle delay. Every other mode keeps movement
            /// from the AI.
            /// </summary>
            internal static bool AiCanMove
            {
                get
                {
                    int mode = CurrentMode;
                    if (mode == 4) { return true; }
                    if (mode == 5 || mode == 7 || mode == 8) { return !PlayerRecently(LastPlayerMoveTime); }
                    return false;
                }
            }

            /// <summary>
            /// Attack belongs to the AI in mode 4, and in modes 5, 6 and 9 once the player's attack
            /// buttons have been idle for the delay.
            /// </summary>
            internal static bool AiCanAttack
            {
                get
                {
                    int mode = CurrentMode;
                    if (mode == 4) { return true; }
                    if (mode == 5 || mode == 6 || mode == 9) { return !PlayerRecently(LastPlayerAttackTime); }
                    return false;
                }
            }

            /// <summary>
            /// Skills belong to the AI in modes 3 and 4, and in modes 6 and 7 once the skill button
            /// has been idle for the delay.
            /// </summary>
            internal static bool AiCanSkill
            {
                get
                {
                    int mode = CurrentMode;
                    if (mode == 3 || mode == 4) { return true; }
                    if (mode == 6 || mode == 7) { return !PlayerRecently(LastPlayerSkillTime); }
                    return false;
                }
            }

            /// <summary>
            /// Looking needs mode 4 or above, no recent player movement, and at least one channel
            /// that the AI currently owns. For example, mode 9 with an idle player lets the AI set
            /// the look direction.
            /// </summary>
            internal static bool AiCanLook
            {
                get
                {
                    if (CurrentMode < 4) { return false; }
                    if (PlayerRecently(LastPlayerMoveTime)) { return false; }
                    return AiCanMove || AiCanAttack || AiCanSkill;
                }
            }

            /// <summary>
            /// Stamps the time of each channel the player is using this frame. Rotating mouse look
            /// is on only while the player is not moving.
            /// </summary>
            internal static void UpdateChannelInput(PlayerActions actions)
            {
                PlayerActions = actions;
                float now = Time.unscaledTime;
                if (PlayerMoveHeld) { LastPlayerMoveTime = now; }
                if (PlayerAttackHeld) { LastPlayerAttackTime = now; }
                if (PlayerSkillHeld) { LastPlayerSkillTime = now; }
                SetRotatingMouseLook(!PlayerMoveHeld);
            }

            /// <summary>
            /// Compares by reference against the possessed unit's UnitAPI. It returns false for
            /// other units and when nothing is possessed.
            /// </summary>
            internal static bool IsCurrentUnitApi(Landfall.TABS.AI.UnitAPI api)
            {
                return api != null && UnitAPI != null && ReferenceEquals(api, UnitAPI);
            }

            /// <summary>
            /// Reads the camera's private m_playerCamera field and returns its Actions. It returns
            /// null when the camera or the field is missing.
            /// </summary>
            internal static PlayerActions GetPlayerActions(CameraAbilityPossess possess)
            {
                if (possess == null || PlayerCameraField == null)
                {
                    return null;
                }
                TFBGames.PlayerCamera playerCamera = PlayerCameraField.GetValue(possess) as TFBGames.PlayerCamera;
                return playerCamera == null ? null : playerCamera.Actions;
            }

            /// <summary>
            /// Writes the possess camera's private m_rotatingMouseLook field. It does nothing when
            /// nothing is possessed or the field was not found.
            /// </summary>
            internal static void SetRotatingMouseLook(bool value)
            {
                if (Possess != null && RotatingMouseLookField != null)
                {
                    RotatingMouseLookField.SetValue(Possess, value);
                }
            }

            /// <summary>
            /// Any move axis beyond 0.05, or a pressed possess attack button or move-fast action,
            /// counts as player input for hybrid mode.
            /// </summary>
            internal static bool HasPlayerInput(PlayerActions actions)
            {
                if (actions == null)
                {
                    return false;
                }

                if (Mathf.Abs(actions.m_move.X) > 0.05f || Mathf.Abs(actions.m_move.Y) > 0.05f)
                {
                    return true;
                }

                if (IsPressed(actions.m_possessAttack1) ||
                    IsPressed(actions.m_possessAttack2) ||
                    IsPressed(actions.m_possessAttack3) ||
                    IsPressed(actions.m_moveFast))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Counts an action that is held now or was pressed this frame.
            /// </summary>
            private static bool IsPressed(PlayerAction action)
            {
                return action != null && (action.IsPressed || action.WasPressed);
            }

            /// <summary>
            /// Switches hybrid mode between player and AI. Player control turns the AI off, enables
            /// the unit's input and turns rotating mouse look off; AI control does the reverse.
            /// </summary>
            internal static void ApplyHybridControl(bool controlling)
            {
                HybridControlActive = controlling;
                if (Unit != null)
                {
                    Landfall.TABS.AI.UnitAPI api = Unit.GetComponent<Landfall.TABS.AI.UnitAPI>();
                    if (api != null)
                    {
                        api.SetActive(!controlling, true);
                    }
                }

                if (GeneralInput != null)
                {
                    GeneralInput.hasControl = controlling;
                }
                SetRotatingMouseLook(!controlling);
            }

            /// <summary>
            /// Restores first, because an action left disabled from the last call would otherwise
            /// be skipped by AddIfEnabled and never re-enabled. It then disables those of the three
            /// attack actions that are currently enabled.
            /// </summary>
            internal static void SuppressPlayerAttackActions(CameraAbilityPossess possess, PlayerActions actions)
            {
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
            /// Actions that are already disabled are skipped, so an action turned off elsewhere
            /// stays off after the restore.
            /// </summary>
            private static void AddIfEnabled(PlayerAction action)
            {
                if (action == null || !action.Enabled)
                {
                    return;
                }

                SuppressedActions.Add(action);
                SuppressedEnabled.Add(true);
                action.Enabled = false;
            }

            /// <summary>
            /// Re-enables every recorded action. A failure on one does not stop the rest, and both
            /// lists are emptied afterwards.
            /// </summary>
            internal static void RestorePlayerAttackActions()
            {
                for (int i = 0; i < SuppressedActions.Count; i++)
                {
                    try
                    {
                        SuppressedActions[i].Enabled = SuppressedEnabled[i];
                    }
                    catch (Exception) { }
                }
                SuppressedActions.Clear();
                SuppressedEnabled.Clear();
            }

            /// <summary>
            /// Brackets only the possessed unit's events, and only when the AI owns skills. Other
            /// calls leave the depth unchanged.
            /// </summary>
            internal static bool BeginAiSkillDecision(ConditionalEvent conditionalEvent)
            {
                if (!AiCanSkill || GeneralInput == null || !IsCurrentConditionalEvent(conditionalEvent))
                {
                    return false;
                }

                // Example: Update at depth 0 turns hasControl off, and a nested OnUnitAttacked
                // raises the depth to 2. Its End drops the depth to 1 without restoring, and
                // Update's End drops it to 0 and turns hasControl back on.
                if (aiSkillDecisionDepth == 0 && GeneralInput.hasControl)
                {
                    GeneralInput.hasControl = false;
                    aiSkillRestoreControl = true;
                }
                aiSkillDecisionDepth++;
                return true;
            }

            internal static void EndAiSkillDecision(bool began)
            {
                // Ignores Ends whose own Begin returned early, so another unit's event nested
                // inside one of ours cannot end our bracket, and Ends after Clear.
                if (!began || aiSkillDecisionDepth == 0)
                {
                    return;
                }

                aiSkillDecisionDepth--;
                if (aiSkillDecisionDepth == 0)
                {
                    if (aiSkillRestoreControl && GeneralInput != null)
                    {
                        GeneralInput.hasControl = true;
                    }
                    aiSkillRestoreControl = false;
                }
            }

            /// <summary>
            /// Searches linearly, by reference, through the events collected on entry, including
            /// inactive ones.
            /// </summary>
            internal static bool IsCurrentConditionalEvent(ConditionalEvent conditionalEvent)
            {
                if (ConditionalEvents == null || conditionalEvent == null)
                {
                    return false;
                }

                for (int i = 0; i < ConditionalEvents.Length; i++)
                {
                    if (ReferenceEquals(ConditionalEvents[i], conditionalEvent))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Restores any disabled attack actions before dropping the references, and resets the
            /// skill bracket so an unfinished bracket cannot carry over into the next possession.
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
    }
}
