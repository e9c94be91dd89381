// Does the mod loader's and the game's part for the tests: the plug-in is created and woken once
// for the whole run (Harmony patches are process-wide), and each test drives the stand-ins.
using System;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using Obvotor.TABS.PossessionModes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Host
{
    public readonly PossessionModesPlugin Plugin;
    public readonly GlobalSettingsHandler Handler = new GlobalSettingsHandler();
    public readonly CameraAbilityPossess Possess;
    public readonly Landfall.TABS_Input.PlayerActions Actions;
    /// <summary>Abilities of the first unit spawned, while the parry move was missing from the database.</summary>
    public readonly int FirstSpawnAbilities;

    public Host()
    {
        Plugin = (PossessionModesPlugin)new GameObject("Loader").AddComponent(typeof(PossessionModesPlugin));
        typeof(PossessionModesPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
        ServiceLocator.RegisterService(Handler);
        Handler.OnStorageReady();
        var camera = new GameObject("Camera");
        Actions = camera.AddComponent<TFBGames.PlayerCamera>().Actions;
        Possess = camera.AddComponent<CameraAbilityPossess>();

        var moves = DM.ContentDatabase.Instance().CombatMoves;
        GameObject parry = moves.First(m => m.name == "SwordArtParry");
        moves.Remove(parry);
        Set("swordartparry", 1);
        FirstSpawnAbilities = Spawn("First").GetComponentsInChildren<SpecialAbility>(true).Length;
        moves.Insert(0, parry);
        Set("swordartparry", 0);
    }

    public void Set(string key, int value) { Handler.GetSettingsInstance(key).currentValue = value; }

    public float Delay { set { Plugin.Config.Bind("General", "HybridIdleDelay", 0f, string.Empty).Value = value; } }

    public Unit Spawn(string name)
    {
        Unit unit = null;
        new UnitBlueprint { Name = name }.Spawn(Vector3.zero, Quaternion.identity, 0, ref unit, 1f, false, false, null, true);
        return unit;
    }

    /// <summary>Possesses a new unit at the given time in the given mode.</summary>
    public Unit Enter(int mode, float time)
    {
        Set("MOD_POSSESS_MODE", mode);
        Time.unscaledTime = time;
        Unit unit = Spawn("Possessed");
        Possess.EnterUnit(unit);
        return unit;
    }

    /// <summary>One frame in the game's order: input, possess camera, the AI while active, events.</summary>
    public Frame Run(Unit unit, float time, bool move = false, bool attack = false, bool skill = false)
    {
        Time.unscaledTime = time;
        Actions.m_move.X = move ? 1f : 0f;
        Actions.m_possessAttack1.SetFrame(attack);
        Actions.m_possessAttack3.SetFrame(skill);
        var input = unit.GetComponent<GeneralInput>();
        var api = unit.GetComponent<UnitAPI>();
        var weapons = unit.GetComponent<WeaponHandler>();
        var events = unit.GetComponentsInChildren<ConditionalEvent>(true);
        int attacks = weapons.attackCount, moves = api.movementCalls, looks = api.lookCalls, fired = events.Sum(e => e.fireCount);
        input.Update();
        Possess.LateUpdate();
        var frame = new Frame { AiActive = api.active };
        if (api.active)
        {
            api.SetMovementSpeed(1f);
            api.SetLookDirection(new Vector3(0f, 0f, 1f));
            api.SetAttackTarget(null, true);
            frame.AiAttack = api.attacking;
        }
        foreach (ConditionalEvent e in events) { e.Update(); }
        frame.Control = input.hasControl;
        frame.Input = input.inputDirection.x;
        frame.AiMove = api.movementCalls > moves;
        frame.AiLook = api.lookCalls > looks;
        frame.PlayerAttack = weapons.attackCount > attacks;
        frame.Fired = events.Sum(e => e.fireCount) > fired;
        return frame;
    }

    /// <summary>Puts the game back as the plug-in found it after each test.</summary>
    public void Reset()
    {
        Possess.ExitUnit();
        Set("MOD_POSSESS_MODE", 0);
        Set("swordartparry", 0);
        Set("painterdodge", 0);
        Delay = 0.1f;
        Localizer.m_locale = Localizer.Language.English;
        Time.unscaledTime = 0f;
    }
}

public sealed class Frame
{
    public bool Control, AiActive, AiMove, AiLook, AiAttack, PlayerAttack, Fired;
    public float Input;
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Host> { }
