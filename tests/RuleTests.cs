// The rules and error paths that the jobs rest on.
using System;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using Xunit;

[Collection("game")]
public sealed class RuleTests : IDisposable
{
    private readonly Host host;

    public RuleTests(Host host) { this.host = host; }

    public void Dispose() { host.Reset(); }

    [Fact]
    public void Mode_is_clamped_so_twelve_acts_as_nine_and_minus_one_as_vanilla()
    {
        // Mode 12 is expected to act like 9. In the idle frame the AI attacks but neither moves
        // nor fires, which matches the row for mode 9 in the split test.
        Unit high = host.Enter(12, 10f);
        Frame idle = host.Run(high, 11f);
        Assert.True(!idle.AiMove && idle.AiAttack && !idle.Fired);
        host.Possess.ExitUnit();

        // Mode -1 is expected to act like 0. A full second idle still leaves the player in control
        // with no AI.
        Unit low = host.Enter(-1, 20f);
        Frame late = host.Run(low, 21f);
        Assert.True(late.Control && !late.AiActive);
    }

    [Fact]
    public void Idle_delay_is_never_less_than_a_twentieth_of_a_second()
    {
        // 0.02 is below the floor. No input is given, so 10.04 is 0.04 after entering at 10, still
        // under 0.05, and 10.06 is past it.
        host.Delay = 0.02f;
        Unit unit = host.Enter(1, 10f);
        Assert.True(host.Run(unit, 10.04f).Control);
        Assert.False(host.Run(unit, 10.06f).Control);
        // Reset clears Delay as well, so it has to be set again for the second half.
        host.Reset();
        host.Delay = 0.02f;
        Unit split = host.Enter(5, 20f);
        // Split mode 5 measures its movement channel from this input at 20, with the same 0.05
        // floor.
        host.Run(split, 20f, move: true);
        Assert.False(host.Run(split, 20.04f).AiMove);
        Assert.True(host.Run(split, 20.06f).AiMove);
    }

    [Fact]
    public void A_null_locale_reads_as_english()
    {
        Localizer.m_locale = null;
        Assert.Equal("Possession Mode", Localizer.GetSinglePhrase("MOD_POSSESS_MODE", null));
    }

    [Fact]
    public void An_attack_without_a_forced_weapon_always_passes()
    {
        Unit unit = host.Enter(2, 10f);
        var weapons = unit.GetComponent<WeaponHandler>();
        // Left is refused in spectator mode while None passes, so only one attack is counted.
        weapons.Attack(Vector3.zero, null, Vector3.zero, WeaponHandler.ForceWeapon.Left);
        weapons.Attack(Vector3.zero, null, Vector3.zero, WeaponHandler.ForceWeapon.None);
        Assert.Equal(1, weapons.attackCount);
    }

    [Fact]
    public void Another_units_input_ai_and_events_pass_through_untouched()
    {
        Unit other = host.Spawn("Other");
        var input = other.GetComponent<GeneralInput>();
        var api = other.GetComponent<UnitAPI>();
        var conditional = other.GetComponentInChildren<ConditionalEvent>();
        Unit unit = host.Enter(2, 10f);
        input.hasControl = true;
        input.Update();
        conditional.Update();
        Assert.True(input.hasControl);
        // Entering spectator mode does not touch the other unit. Its input keeps control, and its
        // event resets once without firing.
        Assert.Equal((0, 1), (conditional.fireCount, conditional.resetCount));

        // The mode changes mid-possession, yet the other unit's API calls still land exactly once
        // each.
        host.Set("MOD_POSSESS_MODE", 6);
        host.Run(unit, 10f, attack: true);
        api.SetMovementSpeed(1f);
        api.SetLookDirection(Vector3.zero);
        api.SetAttackTarget(null, true);
        Assert.True(api.movementCalls == 1 && api.lookCalls == 1 && api.attacking);
    }

    [Fact]
    public void A_forced_failure_is_skipped_only_for_the_possessed_units_events_while_the_ai_owns_abilities()
    {
        ConditionalEvent other = host.Spawn("Other").GetComponentInChildren<ConditionalEvent>();
        ConditionalEvent own = host.Enter(3, 10f).GetComponentInChildren<ConditionalEvent>();
        own.CheckConditionsUpdate(true);
        other.CheckConditionsUpdate(true);
        // While the AI owns abilities in mode 3, a forced failure on the possessed unit neither
        // resets nor fires. The other unit resets once.
        Assert.Equal((0, 0, 1), (own.resetCount, own.fireCount, other.resetCount));

        // In mode 5 the AI does not own the skill, so the same forced failure resets the event as
        // usual.
        host.Set("MOD_POSSESS_MODE", 5);
        own.CheckConditionsUpdate(true);
        Assert.Equal(1, own.resetCount);
    }

    [Fact]
    public void Nested_event_calls_give_control_back_once_at_the_outermost_end()
    {
        Unit unit = host.Enter(3, 10f);
        var input = unit.GetComponent<GeneralInput>();
        var conditional = unit.GetComponentInChildren<ConditionalEvent>();
        bool? afterInner = null;
        conditional.onFire = () =>
        {
            // The outer fire sets afterInner first, so the inner fire returns here instead of
            // recursing again.
            if (afterInner.HasValue) { return; }
            afterInner = true;
            conditional.OnUnitAttacked();
            // Control is recorded after the inner call ends. The expected false shows the inner
            // end does not hand control back.
            afterInner = input.hasControl;
        };
        conditional.Update();
        Assert.Equal(false, afterInner);
        Assert.True(input.hasControl);
        // The count of 2 is the outer fire plus the inner fire.
        Assert.Equal(2, conditional.fireCount);
    }

    [Fact]
    public void A_combat_move_missing_from_the_database_is_searched_again_on_a_later_spawn()
    {
        // The first spawn found no abilities, yet a later spawn with the toggle on still gets
        // exactly one.
        Assert.Equal(0, host.FirstSpawnAbilities);
        host.Set("swordartparry", 1);
        Assert.Single(host.Spawn("Later").GetComponentsInChildren<SpecialAbility>(true));
    }
}
