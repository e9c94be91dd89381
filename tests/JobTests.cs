// One test a job, through the plug-in as the game runs it.
using System;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

/// <summary>
/// Receives the Host from the "game" collection, and xunit never runs two tests of one collection
/// at the same time. Every test here drives that single Host.
/// </summary>
[Collection("game")]
public sealed class JobTests : IDisposable
{
    private readonly Host host;

    public JobTests(Host host) { this.host = host; }

    /// <summary>
    /// xunit calls this after each test. Resetting here means the mode, settings and possessed unit
    /// that one test sets up are gone before the next test starts.
    /// </summary>
    public void Dispose() { host.Reset(); }

    [Fact]
    public void Loading_applies_the_patches_and_binds_the_idle_delay()
    {
        Assert.Equal("Possession Mode", Localizer.GetSinglePhrase("MOD_POSSESS_MODE", null));
        // Binding a key that is already bound returns the existing entry. The value read here is
        // therefore the 0.1 set at load, not the 5 default passed in this call.
        Assert.Equal(0.1f, host.Plugin.Config.Bind("General", "HybridIdleDelay", 5f, string.Empty).Value);
    }

    [Fact]
    public void Storage_ready_appends_the_mode_setting_once_to_gameplay()
    {
        var handler = new GlobalSettingsHandler();
        // A second storage-ready call makes Assert.Single fail if the mode setting were appended
        // again.
        handler.OnStorageReady();
        handler.OnStorageReady();
        SettingsInstance mode = Assert.Single(handler.GameplaySettings, s => s.m_settingsKey == "MOD_POSSESS_MODE");
        // Ten options line up with the modes 0 to 9 that Enter takes in the tests below. The
        // default of 0 is the vanilla case.
        Assert.Equal(10, mode.options.Length);
        Assert.Equal(0, mode.defaultValue);
        // Looking the setting up by key must give back the very instance in the gameplay list.
        Assert.Same(mode, handler.GetSettingsInstance("MOD_POSSESS_MODE"));
    }

    [Fact]
    public void Storage_ready_appends_the_two_toggles_once_to_the_bug_settings()
    {
        var handler = new GlobalSettingsHandler();
        handler.OnStorageReady();
        handler.OnStorageReady();
        // The exact sequence expects the game's ragdoll entry first and each toggle only once
        // after it, even after two storage-ready calls.
        Assert.Equal(new[] { "BUG_RAGDOLL", "swordartparry", "painterdodge" }, handler.BugsSettings.Select(s => s.m_settingsKey));
    }

    [Fact]
    public void Labels_come_in_english_and_chinese_and_other_keys_keep_the_game_text()
    {
        Assert.Equal("Hybrid (AI when idle)", Localizer.GetSinglePhrase("MOD_POSSESS_MODE_HYBRID", null));
        Assert.Equal("Camera Shake", Localizer.GetSinglePhrase("CAMERA_SHAKE", null));
        // From here phrases are read in Chinese. Both the mod's key and the game's own key change
        // language, and an unknown key comes back unchanged as the key itself.
        Localizer.m_locale = Localizer.Language.Chinese;
        Assert.Equal("挂机托管", Localizer.GetSinglePhrase("MOD_POSSESS_MODE_HYBRID", null));
        Assert.Equal("镜头晃动", Localizer.GetSinglePhrase("CAMERA_SHAKE", null));
        Assert.Equal("UNKNOWN_KEY", Localizer.GetSinglePhrase("UNKNOWN_KEY", null));
    }

    [Fact]
    public void Hybrid_gives_the_player_control_while_giving_input_and_the_ai_after_the_delay()
    {
        Unit unit = host.Enter(1, 10f);
        Frame playing = host.Run(unit, 10f, move: true, attack: true);
        Assert.True(playing.Control && !playing.AiActive && playing.PlayerAttack);
        // The second argument of Run is the frame time. 10.2 is 0.2 after the input at 10, which
        // is past the 0.1 idle delay bound at load.
        Frame idle = host.Run(unit, 10.2f);
        Assert.True(!idle.Control && idle.AiActive && idle.AiMove && idle.AiAttack && idle.Fired);
        var weapons = unit.GetComponent<WeaponHandler>();
        // Once the AI drives, an attack forced to the right weapon still goes through and is
        // counted once.
        weapons.Attack(Vector3.zero, null, Vector3.zero, WeaponHandler.ForceWeapon.Right);
        Assert.Equal(1, weapons.attackCount);
    }

    [Fact]
    public void Spectator_lets_the_ai_drive_and_disables_the_attack_actions_only_during_the_camera_update()
    {
        Unit unit = host.Enter(2, 10f);
        Frame frame = host.Run(unit, 10f, move: true, attack: true);
        Assert.True(!frame.Control && frame.AiActive && frame.AiMove && frame.AiAttack);
        Assert.False(frame.PlayerAttack);
        // The move input given in this frame reaches the unit as 0, because the AI owns movement
        // in this mode.
        Assert.Equal(0f, frame.Input);
        // After Run returns, all three attack actions are enabled again. This shows that they are
        // turned off only inside the camera update.
        Assert.True(host.Actions.m_possessAttack1.Enabled && host.Actions.m_possessAttack2.Enabled && host.Actions.m_possessAttack3.Enabled);
    }

    [Fact]
    public void Ai_ability_fires_the_ability_while_the_player_has_control()
    {
        Unit unit = host.Enter(3, 10f);
        Frame frame = host.Run(unit, 10f, move: true);
        Assert.True(frame.Control && !frame.AiActive && frame.Fired);
        // The player keeps the full move input of 1 while the ability still fires.
        Assert.Equal(1f, frame.Input);
    }

    [Theory]
    [InlineData(4, true, true, true)]
    [InlineData(5, true, true, false)]
    [InlineData(6, false, true, true)]
    [InlineData(7, true, false, true)]
    [InlineData(8, true, false, false)]
    [InlineData(9, false, true, false)]
    public void Split_modes_hand_each_idle_channel_to_the_ai_and_give_the_used_ones_to_the_player(int mode, bool aiMove, bool aiAttack, bool aiSkill)
    {
        Unit unit = host.Enter(mode, 10f);
        Frame used = host.Run(unit, 10f, move: true, attack: true, skill: true);
        // With every channel in use, only mode 4 lets the AI move, attack and fire. The AI never
        // steers the look direction in this frame.
        Assert.Equal((mode == 4, mode == 4, mode == 4, false), (used.AiMove, used.AiAttack, used.Fired, used.AiLook));
        Assert.True(used.Control && used.AiActive && used.PlayerAttack);
        Assert.Equal(1f, used.Input);

        // A direction of 5 is planted before the idle frame. Input then reads 5 where the AI keeps
        // movement and 0 where it does not.
        unit.GetComponent<GeneralInput>().inputDirection = new Vector3(5f, 0f, 0f);
        // 11 is one second after the input at 10, well past the 0.1 delay, so every channel counts
        // as idle.
        Frame idle = host.Run(unit, 11f);
        Assert.Equal((aiMove, aiAttack, aiSkill, true), (idle.AiMove, idle.AiAttack, idle.Fired, idle.AiLook));
        Assert.Equal(aiMove ? 5f : 0f, idle.Input);
    }

    [Fact]
    public void Exit_enables_the_actions_and_leaves_the_unit_to_the_game()
    {
        Unit unit = host.Enter(2, 10f);
        host.Run(unit, 10f, attack: true);
        host.Possess.ExitUnit();
        Assert.True(host.Actions.m_possessAttack1.Enabled && host.Actions.m_possessAttack2.Enabled && host.Actions.m_possessAttack3.Enabled);
        var input = unit.GetComponent<GeneralInput>();
        input.hasControl = true;
        input.playerActions = host.Actions;
        host.Actions.m_move.X = 1f;
        // After the exit this unit's input is the game's again. It reads the move action as 1 and
        // keeps control.
        input.Update();
        Assert.True(input.hasControl);
        Assert.Equal(1f, input.inputDirection.x);

        // Mode 0 at time 20 checks that possessing again after an exit gives plain player control.
        Unit next = host.Enter(0, 20f);
        Frame frame = host.Run(next, 20f, attack: true);
        Assert.True(frame.Control && !frame.AiActive && frame.PlayerAttack);
    }

    [Fact]
    public void Spawn_grants_an_enabled_ability_once_and_none_when_off()
    {
        Assert.Empty(host.Spawn("Off").GetComponentsInChildren<SpecialAbility>(true));
        host.Set("swordartparry", 1);
        Unit unit = host.Spawn("On");
        // With the toggle on, a spawn adds exactly one ability, found under this name.
        Assert.Equal("SwordArtParry_AllUnits", Assert.Single(unit.GetComponentsInChildren<SpecialAbility>(true)).name);

        // The nested Postfix is run a second time on the same game object through reflection. The
        // single ability that remains afterwards shows the unit gets no duplicate.
        typeof(Obvotor.TABS.PossessionModes.PossessionModesPlugin).GetNestedType("Patch_UnitBlueprint_Spawn", System.Reflection.BindingFlags.NonPublic)
            .GetMethod("Postfix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .Invoke(null, new object[] { new[] { unit.gameObject } });
        Assert.Single(unit.GetComponentsInChildren<SpecialAbility>(true));
    }

    [Fact]
    public void Vanilla_leaves_every_call_as_the_game_makes_it()
    {
        Unit unit = host.Enter(0, 10f);
        Frame frame = host.Run(unit, 10f, move: true, attack: true, skill: true);
        Assert.True(frame.Control && !frame.AiActive && frame.PlayerAttack && !frame.Fired);
        Assert.Equal(1f, frame.Input);
        var api = unit.GetComponent<UnitAPI>();
        api.SetMovementSpeed(1f);
        api.SetLookDirection(Vector3.zero);
        api.SetAttackTarget(null, true);
        // In vanilla each UnitAPI call lands once, and the attack target is set.
        Assert.True(api.movementCalls == 1 && api.lookCalls == 1 && api.attacking);
    }
}
