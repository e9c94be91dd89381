// Stand-in for the game's own types that the plug-in uses: settings, localization, the possess
// camera, a unit's input, weapons, AI and conditional events, unit spawning and the content
// database. Only the members the plug-in calls, plus what the start and the tests need to drive
// them. There is no battle simulation: the host (the start or a test) runs the frame steps.
// Methods that the plug-in patches are never inlined, so a patch always applies.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using Landfall.TABS_Input;
using UnityEngine;

public class SettingsInstance
{
    public enum Platform { Both }

    public enum SettingsType { Integer }

    public string m_settingsKey;
    public Platform m_platform;
    public SettingsType settingsType;
    public bool localizeOptions;
    public string[] options;
    public int defaultValue;
    public int currentValue;
    public string toolTip;

    internal static SettingsInstance Toggle(string key)
    {
        return new SettingsInstance
        {
            m_settingsKey = key,
            settingsType = SettingsType.Integer,
            localizeOptions = true,
            options = new[] { key + "_OFF", key + "_ON" },
            toolTip = string.Empty,
        };
    }
}

/// <summary>Holds the settings screen's arrays; OnStorageReady indexes them by key.</summary>
public class GlobalSettingsHandler
{
    private SettingsInstance[] m_gameplaySettings = { SettingsInstance.Toggle("CAMERA_SHAKE") };
    private SettingsInstance[] m_bugsSettings = { SettingsInstance.Toggle("BUG_RAGDOLL") };
    private readonly Dictionary<string, SettingsInstance> m_settingsDict = new Dictionary<string, SettingsInstance>();

    public SettingsInstance[] GameplaySettings { get { return m_gameplaySettings; } }
    public SettingsInstance[] BugsSettings { get { return m_bugsSettings; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStorageReady()
    {
        foreach (SettingsInstance[] settings in new[] { m_gameplaySettings, m_bugsSettings })
        {
            foreach (SettingsInstance setting in settings)
            {
                if (!m_settingsDict.ContainsKey(setting.m_settingsKey)) { m_settingsDict.Add(setting.m_settingsKey, setting); }
            }
        }
    }

    public SettingsInstance GetSettingsInstance(string key)
    {
        SettingsInstance setting;
        return m_settingsDict.TryGetValue(key, out setting) ? setting : null;
    }
}

public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

    public static void RegisterService<T>(T service) where T : class { Services[typeof(T)] = service; }

    public static T GetService<T>() where T : class
    {
        object service;
        return Services.TryGetValue(typeof(T), out service) ? (T)service : null;
    }
}

/// <summary>The game's phrase lookup, with its own text for the stand-in's own settings.</summary>
public static class Localizer
{
    public enum Language { English, Chinese }

    /// <summary>Nullable here so that a locale that is not yet loaded can be represented.</summary>
    public static Language? m_locale = Language.English;

    private static readonly Dictionary<string, string[]> GameText = new Dictionary<string, string[]>
    {
        { "CAMERA_SHAKE", new[] { "Camera Shake", "镜头晃动" } },
        { "CAMERA_SHAKE_OFF", new[] { "Off", "关" } },
        { "CAMERA_SHAKE_ON", new[] { "On", "开" } },
        { "BUG_RAGDOLL", new[] { "Floppy Ragdolls", "软体布娃娃" } },
        { "BUG_RAGDOLL_OFF", new[] { "Off", "关" } },
        { "BUG_RAGDOLL_ON", new[] { "On", "开" } },
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetSinglePhrase(string phraseID, string[] replacements)
    {
        string[] text;
        if (phraseID == null || !GameText.TryGetValue(phraseID, out text)) { return phraseID; }
        return text[m_locale == Language.Chinese ? 1 : 0];
    }
}

/// <summary>
/// The camera ability that puts the player into a unit. Its PlayerCamera sits on the same object.
/// </summary>
public class CameraAbilityPossess : MonoBehaviour
{
    private TFBGames.PlayerCamera m_playerCamera;
    private bool m_rotatingMouseLook;

    public Unit CurrentUnit { get; private set; }
    public bool RotatingMouseLook { get { return m_rotatingMouseLook; } }

    /// <summary>Gives the unit to the player: its input gets control and its AI is switched off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterUnit(Unit unitAPI)
    {
        m_playerCamera = GetComponent<TFBGames.PlayerCamera>();
        CurrentUnit = unitAPI;
        m_rotatingMouseLook = false;
        GeneralInput input = unitAPI.GetComponentInChildren<GeneralInput>();
        if (input != null)
        {
            input.playerActions = m_playerCamera.Actions;
            input.hasControl = true;
        }
        UnitAPI api = unitAPI.GetComponent<UnitAPI>();
        if (api != null) { api.SetActive(false, false); }
    }

    /// <summary>Gives the unit back to its AI.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitUnit()
    {
        if (CurrentUnit == null) { return; }
        GeneralInput input = CurrentUnit.GetComponentInChildren<GeneralInput>();
        if (input != null)
        {
            input.hasControl = false;
            input.playerActions = null;
        }
        UnitAPI api = CurrentUnit.GetComponent<UnitAPI>();
        if (api != null) { api.SetActive(true, false); }
        CurrentUnit = null;
    }

    /// <summary>Makes the player's attacks with a forced weapon while an attack action is enabled and pressed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (CurrentUnit == null || m_playerCamera == null) { return; }
        WeaponHandler weapons = CurrentUnit.GetComponentInChildren<WeaponHandler>();
        PlayerActions actions = m_playerCamera.Actions;
        if (weapons == null) { return; }
        if (actions.m_possessAttack1.Enabled && actions.m_possessAttack1.IsPressed)
        {
            weapons.Attack(CurrentUnit.transform.position, null, Vector3.zero, WeaponHandler.ForceWeapon.Right);
        }
        if (actions.m_possessAttack2.Enabled && actions.m_possessAttack2.IsPressed)
        {
            weapons.Attack(CurrentUnit.transform.position, null, Vector3.zero, WeaponHandler.ForceWeapon.Left);
        }
    }
}

/// <summary>A unit's movement input, written from the player's actions while it has control.</summary>
public class GeneralInput : MonoBehaviour
{
    public bool hasControl;
    public Vector3 inputDirection;
    public PlayerActions playerActions;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!hasControl || playerActions == null) { return; }
        inputDirection = new Vector3(playerActions.m_move.X, 0f, playerActions.m_move.Y);
    }
}

public class WeaponHandler : MonoBehaviour
{
    public enum ForceWeapon { None, Right, Left }

    public int attackCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(Vector3 position, Rigidbody targetRig, Vector3 forceDirection, ForceWeapon forceWeapon)
    {
        attackCount++;
    }
}

/// <summary>
/// Fires its unit's ability when its conditions are checked without a forced failure. Its entry
/// points force a failure while the unit's input has control, so the player's unit waits for the
/// player.
/// </summary>
public class ConditionalEvent : MonoBehaviour
{
    public int fireCount;
    public int resetCount;
    /// <summary>Runs when the ability fires.</summary>
    public Action onFire;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { CheckConditionsUpdate(PlayerHasControl()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUnitAttacked() { CheckConditionsUpdate(PlayerHasControl()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUnitDamaged() { CheckConditionsUpdate(PlayerHasControl()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDealDamage() { CheckConditionsUpdate(PlayerHasControl()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUnitAttack() { CheckConditionsUpdate(PlayerHasControl()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckConditionsUpdate(bool forceFail)
    {
        if (forceFail)
        {
            resetCount++;
            return;
        }
        fireCount++;
        if (onFire != null) { onFire(); }
    }

    private bool PlayerHasControl()
    {
        GeneralInput input = GetComponentInParent<GeneralInput>();
        return input != null && input.hasControl;
    }
}

namespace TFBGames
{
    public class PlayerCamera : MonoBehaviour
    {
        public PlayerActions Actions = new PlayerActions();
    }
}

namespace Landfall.TABS_Input
{
    /// <summary>The player's actions, whose state the host sets each frame.</summary>
    public class PlayerActions
    {
        public PlayerTwoAxisAction m_move = new PlayerTwoAxisAction();
        public PlayerAction m_possessAttack1 = new PlayerAction();
        public PlayerAction m_possessAttack2 = new PlayerAction();
        public PlayerAction m_possessAttack3 = new PlayerAction();
        public PlayerAction m_moveFast = new PlayerAction();
    }
}

namespace Landfall.TABS
{
    public class Unit : MonoBehaviour { }

    public struct DatabaseID
    {
        private static long next;
        private readonly long value;

        private DatabaseID(long value) { this.value = value; }

        public static DatabaseID NewID() { return new DatabaseID(++next); }

        public static bool operator ==(DatabaseID a, DatabaseID b) { return a.value == b.value; }
        public static bool operator !=(DatabaseID a, DatabaseID b) { return a.value != b.value; }
        public override bool Equals(object obj) { return obj is DatabaseID && ((DatabaseID)obj).value == value; }
        public override int GetHashCode() { return value.GetHashCode(); }
    }

    public class DatabaseEntity
    {
        public DatabaseID GUID = DatabaseID.NewID();
    }

    public class UnitBlueprint
    {
        public string Name;

        /// <summary>Builds one unit: its AI, input and weapons, and an ability with a conditional event.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, int team, ref Unit unit, float sizeMultiplier, bool isClone, bool playSound, Transform parent, bool addToTeam)
        {
            var root = new GameObject(Name);
            root.transform.position = position;
            root.transform.rotation = rotation;
            root.transform.SetParent(parent);
            unit = root.AddComponent<Unit>();
            root.AddComponent<UnitAPI>();
            root.AddComponent<GeneralInput>();
            root.AddComponent<WeaponHandler>();
            var ability = new GameObject(Name + "_Ability");
            ability.AddComponent<ConditionalEvent>();
            ability.transform.SetParent(root.transform);
            return new[] { root };
        }
    }
}

namespace Landfall.TABS.AI
{
    /// <summary>The unit's AI. It records what it was last told to do.</summary>
    public class UnitAPI : MonoBehaviour
    {
        public bool active = true;
        public int movementCalls;
        public int lookCalls;
        public float movementSpeed;
        public Vector3 lookDirection;
        public Rigidbody attackTarget;
        public bool attacking;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value, bool immediate) { active = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMovementSpeed(float speed)
        {
            movementCalls++;
            movementSpeed = speed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLookDirection(Vector3 direction)
        {
            lookCalls++;
            lookDirection = direction;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(Rigidbody target, bool startAttack)
        {
            attackTarget = target;
            attacking = startAttack;
        }
    }
}

namespace Landfall.TABS.UnitEditor
{
    public class SpecialAbility : MonoBehaviour
    {
        public DatabaseEntity Entity;
    }
}

namespace DM
{
    public class ContentDatabase
    {
        private static readonly ContentDatabase instance = new ContentDatabase();

        /// <summary>The combat move prefabs, each with a SpecialAbility and its own GUID.</summary>
        public readonly List<GameObject> CombatMoves = new List<GameObject> { Move("SwordArtParry"), Move("ProjectileDodge_Painter") };

        public static ContentDatabase Instance() { return instance; }

        public GameObject[] GetAllCombatMoves() { return CombatMoves.ToArray(); }

        private static GameObject Move(string name)
        {
            var move = new GameObject(name);
            move.AddComponent<SpecialAbility>().Entity = new DatabaseEntity();
            move.AddComponent<ConditionalEvent>();
            return move;
        }
    }
}
