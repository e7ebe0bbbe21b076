namespace ScheduleIDifficultyOverhaul.Tests;

/// <summary>
/// The pure rules the jobs rest on: pressure and heat, the event gate and clock, raid outcome,
/// interval and property matching, police goals, patrol spreading, gang and contraband rules, and
/// the console command parser.
/// </summary>
public sealed class PolicyTests
{
    [Theory]
    [InlineData(5, 4, 0f, true, .375f)]      // the documented example
    [InlineData(10, 7, 1f, true, 1f)]        // every weight at full
    [InlineData(20, 1, 0f, true, .55f)]      // rank capped at 10
    [InlineData(-5, 0, 0f, true, 0f)]        // negative rank and no property floor at zero
    [InlineData(0, 13, 0f, true, .20f)]      // properties capped at 7 owned
    [InlineData(0, 1, 3f, true, .25f)]       // heat capped at 1
    [InlineData(0, 1, float.NaN, true, 0f)]  // unknown heat counts as none
    [InlineData(10, 7, 1f, false, 0f)]       // scaling off
    public void PressureWeighsRankPropertiesAndHeat(int rank, int properties, float heat, bool scale, float expected) =>
        Assert.Equal(expected, DifficultyPolicy.Pressure(rank, properties, heat, scale), 4);

    [Theory]
    [InlineData(0f, 1f, 3, .0045f)]          // pursuit 3 rises .0015 × 3 a second
    [InlineData(0f, 1f, 9, .006f)]           // pursuit counted at most 4
    [InlineData(0f, 10f, 2, .006f)]          // a tick counts at most 2 s
    [InlineData(.5f, -1f, 2, .5f)]           // negative time changes nothing
    [InlineData(.5f, 1f, 1, .4995f)]         // below pursuit 2 heat decays
    [InlineData(0f, 1f, 0, 0f)]              // decay floors at zero
    [InlineData(1f, 2f, 4, 1f)]              // rise caps at one
    [InlineData(float.NaN, 1f, 2, .003f)]    // unknown heat starts from zero
    public void HeatRisesWithPursuitAndDecaysOtherwise(float previous, float seconds, int pursuit, float expected) =>
        Assert.Equal(expected, DifficultyPolicy.Heat(previous, seconds, pursuit), 5);

    [Theory]
    [InlineData(float.NaN, 5f, 5f)]
    [InlineData(float.PositiveInfinity, 5f, 5f)]
    [InlineData(20f, 5f, 10f)]
    [InlineData(-1f, 5f, 0f)]
    [InlineData(float.NaN, 50f, 10f)]        // the fallback is clamped too
    public void FiniteFallsBackAndClamps(float value, float fallback, float expected) =>
        Assert.Equal(expected, DifficultyPolicy.Finite(value, fallback, 0f, 10f));

    [Theory]
    [InlineData(1f, .65f)]
    [InlineData(2f, .65f)]
    [InlineData(float.NaN, 1f)]
    public void IntervalScaleShrinksWithPressure(float pressure, float expected) =>
        Assert.Equal(expected, DifficultyPolicy.IntervalScale(pressure), 4);

    /// <param name="steps">Observations "time:active" in order; R resets the gate.</param>
    [Theory]
    [InlineData("", 119f, false, 120f, 60f, false)]           // startup grace counts from zero
    [InlineData("", 120f, false, 120f, 60f, true)]
    [InlineData("", 119f, false, float.NaN, 60f, false)]      // unknown grace falls back to 120
    [InlineData("", 1800f, false, 5000f, 60f, true)]          // grace capped at 1800
    [InlineData("", 500f, true, 0f, 60f, false)]              // never while an event is active
    [InlineData("10:1 20:0", 79f, false, 0f, 60f, false)]     // recovery after active to inactive
    [InlineData("10:1 20:0", 80f, false, 0f, 60f, true)]
    [InlineData("10:1 20:0", 139f, false, 0f, float.NaN, false)] // unknown recovery falls back to 120
    [InlineData("10:0 20:0", 21f, false, 0f, 60f, true)]     // no transition, no recovery
    [InlineData("10:1 20:0 70:0", 80f, false, 0f, 60f, true)] // staying inactive does not extend it
    [InlineData("10:1 20:0 R", 21f, false, 0f, 60f, true)]   // reset clears recovery
    public void GateWaitsForGraceAndRecoveryOnlyAfterAnEventEnds(string steps, float now, bool active, float grace, float recovery, bool expected)
    {
        var gate = new EventGate();
        foreach (var step in steps.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (step == "R") { gate.Reset(); continue; }
            var parts = step.Split(':');
            gate.Observe(float.Parse(parts[0]), parts[1] == "1", recovery);
        }
        Assert.Equal(expected, gate.CanStart(now, active, grace));
    }

    [Theory]
    [InlineData(.5f, true, .5f)]
    [InlineData(5f, true, 2f)]               // a hitch adds at most 2 s
    [InlineData(-1f, true, 0f)]
    [InlineData(float.NaN, true, 0f)]
    [InlineData(1f, false, 0f)]              // frozen when not playing
    public void ClockAdvancesOnlyWhilePlayingAndAtMostTwoSeconds(float seconds, bool playing, float expected)
    {
        var clock = new EventClock();
        clock.Advance(seconds, playing);
        Assert.Equal(expected, clock.Now);
    }

    [Theory]
    [InlineData(0, 0, 0, true, "Cancelled")]   // no squad
    [InlineData(4, 4, 1, false, "Cancelled")]  // an unavailable member beats kills
    [InlineData(4, 4, 0, true, "Repelled")]    // a full kill beats the deadline
    [InlineData(4, 3, 0, false, "Continuing")]
    [InlineData(4, 3, 0, true, "Failed")]
    public void RaidOutcomeOrdersCancelRepelAndDeadline(int squad, int kills, int unavailable, bool deadline, string expected) =>
        Assert.Equal(Enum.Parse<RaidOutcome>(expected), RaidPolicy.Evaluate(squad, kills, unavailable, deadline));

    [Theory]
    [InlineData(900f, 1500f, .5f, 1200f)]    // the documented examples
    [InlineData(900f, 600f, .5f, 900f)]
    [InlineData(10f, 100f, 0f, 30f)]         // minimum at least 30
    [InlineData(100000f, 200000f, .5f, 86400f)]
    [InlineData(900f, 1500f, 2f, 1500f)]     // sample clamped to 0..1
    [InlineData(900f, 1500f, -1f, 900f)]
    [InlineData(float.NaN, 2000f, 0f, 900f)] // unknown minimum falls back to 900
    [InlineData(900f, float.PositiveInfinity, 1f, 1500f)] // unknown maximum to 1500
    public void RaidIntervalClampsAndInterpolates(float minimum, float maximum, float sample, float expected) =>
        Assert.Equal(expected, RaidPolicy.Interval(minimum, maximum, sample), 3);

    [Theory]
    [InlineData("motelroom", "motelroom", "Motel Room", 0)]
    [InlineData("MOTEL ROOM", "motelroom", "Motel Room", 1)]
    [InlineData("  motel ", "motelroom", "Motel Room", 2)]   // trimmed, then code substring
    [InlineData("l r", "motelroom", "Motel Room", 3)]
    [InlineData("Room", null, "Motel Room", 3)]              // a missing code is skipped
    [InlineData("barn", "motelroom", "Motel Room", -1)]
    [InlineData("  ", "motelroom", "Motel Room", -1)]
    [InlineData(null, "motelroom", "Motel Room", -1)]
    public void PropertyMatchRanksCodeBeforeNameAndExactBeforeSubstring(string? query, string? code, string name, int expected) =>
        Assert.Equal(expected, RaidPolicy.PropertyMatchRank(query!, code!, name));

    [Theory]
    [InlineData(30f, 30f, false, 25f, false, false, true)]
    [InlineData(29f, 30f, false, 25f, false, false, false)]   // delay not yet passed
    [InlineData(0f, 30f, false, 25f, false, true, true)]      // forcing skips the delay
    [InlineData(99f, 30f, true, 99f, false, true, false)]     // never a raid member
    [InlineData(99f, 30f, false, 99f, true, true, false)]     // never in sight, even forced
    [InlineData(99f, 30f, false, 24.9f, false, true, false)]  // never within 25 units
    [InlineData(99f, 30f, false, float.NaN, false, true, false)]
    [InlineData(29f, float.NaN, false, 99f, false, false, false)] // unknown delay falls back to 30
    [InlineData(4f, 1f, false, 99f, false, false, false)]     // delay at least 5
    [InlineData(3600f, 9999f, false, 99f, false, false, true)] // delay at most 3600
    public void OfficerReplacedOnlyOutOfSightAfterTheDelay(float elapsed, float delay, bool raidMember, float distance, bool visible, bool forced, bool expected) =>
        Assert.Equal(expected, PolicePolicy.CanReplace(elapsed, delay, raidMember, distance, visible, forced));

    [Theory]
    [InlineData("patrol", 0, 1f, 100, 0, 0)]     // switched off
    [InlineData("patrol", 6, 0f, 100, 0, 6)]
    [InlineData("patrol", 6, .99f, 100, 0, 9)]   // pressure adds up to 4, truncated
    [InlineData("patrol", 6, 1f, 7, 0, 7)]       // never more than the natives
    [InlineData("patrol", 50, float.NaN, 100, 0, 40)]
    [InlineData("wave", 0, 0f, 10, 0, 1)]
    [InlineData("wave", 50, 0f, 100, 0, 40)]
    [InlineData("wave", 5, 0f, -1, 0, 0)]
    [InlineData("population", 10, 0f, 0, 0, 30)]
    [InlineData("population", 50, 0f, 0, 0, 40)]
    [InlineData("outside", 4, 1f, 8, 10, 0)]     // eight stay out of outside capacity
    [InlineData("outside", 4, .5f, 20, 10, 7)]
    [InlineData("outside", 4, 1f, 20, 30, 12)]   // high capped at capacity
    [InlineData("outside", 10, 1f, 20, 4, 10)]   // high raised to low
    [InlineData("outside", 4, float.NaN, 20, 10, 4)]
    [InlineData("additional", 10, 0f, 6, 2, 6)]  // own patrols do not count against the goal
    [InlineData("additional", 3, 0f, 10, 0, 0)]
    [InlineData("additional", 10, 0f, 6, -5, 4)]
    [InlineData("reinforcement", 0, 0f, 100, 0, 1)]
    [InlineData("reinforcement", 20, 1f, 100, 0, 20)] // 16 plus 4 for pressure
    [InlineData("reinforcement", 4, .99f, 100, 0, 7)]
    [InlineData("reinforcement", 4, 1f, 5, 0, 5)]
    [InlineData("reinforcement", 4, 0f, -1, 0, 0)]
    public void PoliceGoalsClampToTheForce(string rule, int a, float pressure, int b, int c, int expected) =>
        Assert.Equal(expected, rule switch
        {
            "patrol" => PolicePolicy.PatrolGoal(a, pressure, b),
            "wave" => PolicePolicy.WaveSize(a, b),
            "population" => PolicePolicy.PopulationGoal(a),
            "outside" => PolicePolicy.OutsideGoal(a, c, pressure, b),
            "additional" => PolicePolicy.AdditionalPatrolGoal(a, b, c),
            _ => PolicePolicy.ReinforcementGoal(a, pressure, b),
        });

    [Theory]
    [InlineData(50, 37, 6, 3)]    // the documented example
    [InlineData(30, 0, 0, 1)]     // a zero budget still creates one
    [InlineData(30, 0, 20, 6)]    // budget at most 6
    [InlineData(10, -5, 40, 6)]   // target at least 30, negative current counts as none
    [InlineData(40, 45, 6, 0)]
    public void PopulationCreatesTheMissingOfficersInBatches(int requested, int current, int budget, int expected) =>
        Assert.Equal(expected, PolicePopulationPolicy.CreateThisPass(requested, current, budget));

    [Theory]
    [InlineData(7, 6)]
    [InlineData(8, 8)]
    [InlineData(-3, 0)]
    public void PairedOfficerGoalRoundsDownToPairs(int requested, int expected) =>
        Assert.Equal(expected, PatrolSpreadPolicy.PairedOfficerGoal(requested));

    [Theory]
    [InlineData(1, 9, false, 0f, 2, 1, true, 99f, true)]   // fewer source groups first
    [InlineData(2, 1, false, 0f, 2, 2, true, 99f, true)]   // then fewer route groups
    [InlineData(2, 2, true, 0f, 2, 2, false, 99f, true)]   // then compact
    [InlineData(2, 2, true, 5f, 2, 2, true, 4f, true)]     // then clearance
    [InlineData(2, 2, true, 4f, 2, 2, true, 4f, false)]    // a tie is not better
    [InlineData(2, 2, true, float.NaN, 2, 2, true, 0f, false)]
    [InlineData(2, 2, true, 1f, 2, 2, true, float.PositiveInfinity, true)]
    [InlineData(2, 2, true, 1f, 2, 2, true, -9f, true)]    // negative clearance counts as zero
    public void PlacementOrdersSourceRoutesCompactThenClearance(int sourceGroups, int routeGroups, bool compact, float clearance,
        int currentSourceGroups, int currentRouteGroups, bool currentCompact, float currentClearance, bool expected) =>
        Assert.Equal(expected, PatrolSpreadPolicy.Better(new(sourceGroups, routeGroups, compact, clearance),
            new(currentSourceGroups, currentRouteGroups, currentCompact, currentClearance)));

    [Theory]
    [InlineData(false, 0f, true, 99f, true)]   // unreserved beats reserved whatever the clearance
    [InlineData(true, 99f, false, 0f, false)]
    [InlineData(true, 5f, true, 4f, true)]
    [InlineData(false, float.NaN, false, 0f, false)]
    public void PhasePrefersUnreservedThenClearance(bool reserved, float clearance, bool currentReserved, float currentClearance, bool expected) =>
        Assert.Equal(expected, PatrolSpreadPolicy.BetterPhase(reserved, clearance, currentReserved, currentClearance));

    [Theory]
    [InlineData(3f, 3f)]
    [InlineData(-5f, 0f)]
    [InlineData(float.NaN, 0f)]
    [InlineData(float.NegativeInfinity, 0f)]
    public void FiniteDistanceCountsBadValuesAsZero(float value, float expected) =>
        Assert.Equal(expected, PatrolSpreadPolicy.FiniteDistance(value));

    /// <param name="flip">Index of the one flag turned against the robbery, or -1 for none.</param>
    [Theory]
    [InlineData(-1, true)]
    [InlineData(0, false)] [InlineData(1, false)] [InlineData(2, false)]
    [InlineData(3, false)] [InlineData(4, false)] [InlineData(5, false)]
    [InlineData(6, false)] [InlineData(7, false)] [InlineData(8, false)]
    public void DealerRobbedOnlyWhenEveryConditionHolds(int flip, bool expected)
    {
        var f = new[] { true, true, true, true, true, true, true, true, false };
        if (flip >= 0) f[flip] = !f[flip];
        Assert.Equal(expected, GangPolicy.CanRobDealer(new(f[0], f[1], f[2], f[3], f[4], f[5], f[6], f[7], f[8])));
    }

    [Theory]
    [InlineData(true, false, false, true)]
    [InlineData(false, false, false, false)]
    [InlineData(true, true, false, false)]
    [InlineData(true, false, true, false)]
    public void BenziesAvailableOnlyWhileTheStoryAllows(bool loaded, bool defeated, bool quest, bool expected) =>
        Assert.Equal(expected, GangPolicy.BenziesAvailable(loaded, defeated, quest));

    [Theory]
    [InlineData("Seed", 0, 7, "x", true)]          // any non-standard kind
    [InlineData("Standard", 0, 7, "CocaLeaf", true)] // listed ids, any case
    [InlineData("Standard", 0, 7, "cocainebase", true)]
    [InlineData("Standard", 0, 7, "liquidmeth", true)]
    [InlineData("Standard", 0, 0, "weed", false)]  // legal items never
    [InlineData("Standard", 1, 0, "x", true)]
    [InlineData("Standard", 1, 2, "x", true)]
    [InlineData("Standard", 1, 9, "x", true)]
    [InlineData("Standard", 3, 1, "x", false)]     // other categories never
    public void ContrabandSeizedByKindIdLegalityAndCategory(string kind, int legal, int category, string id, bool expected) =>
        Assert.Equal(expected, ContrabandPolicy.ShouldSeize(Enum.Parse<ContrabandKind>(kind), legal, category, id));

    [Theory]
    [InlineData("do", "Help", "", "player", false, 8)]
    [InlineData("  DO   Status ", "Status", "", "player", false, 8)]
    [InlineData("do police", "Police", "", "player", false, 8)]
    [InlineData("do police 40", "Police", "", "player", false, 40)]
    [InlineData("do raid", "Raid", "", "player", false, 8)]
    [InlineData("do raid \"Motel Room\" NOW", "Raid", "Motel Room", "player", true, 8)]
    [InlineData("do raid 'Motel  Room'", "Raid", "Motel  Room", "player", false, 8)]
    [InlineData("do raid O'Brien now", "Raid", "O'Brien", "player", true, 8)] // mid-word ' is kept
    [InlineData("do raid mo\"tel roo\"m", "Raid", "motel room", "player", false, 8)]
    [InlineData("do gang", "Gang", "random", "player", false, 8)]
    [InlineData("do gang mexican dealer:Ann Lee", "Gang", "mexican", "dealer:Ann Lee", false, 8)]
    [InlineData("do gang mexican now", "Gang", "mexican", "now", false, 8)] // now is only raid's
    public void ParserReadsCommandsWithQuotesAndDefaults(string text, string kind, string argument, string target, bool immediate, int count)
    {
        Assert.True(DifficultyCommands.TryParse(text, out var command));
        Assert.Equal(new DifficultyCommand(Enum.Parse<CommandKind>(kind), argument, target, immediate, count), command);
    }

    [Theory]
    [InlineData("do status now", "do status takes no arguments.")]
    [InlineData("do police 0", "Use: do police [count from 1 to 40]")]
    [InlineData("do police 41", "Use: do police [count from 1 to 40]")]
    [InlineData("do police +5", "Use: do police [count from 1 to 40]")]
    [InlineData("do police 5 6", "Use: do police [count from 1 to 40]")]
    [InlineData("do raid \"Motel", "Unclosed quote. Use: do raid \"Motel Room\" now")]
    [InlineData("do Fly", "Unknown difficulty command 'Fly'. Use: do help")]
    public void ParserAnswersEachErrorWithTheRightForm(string text, string message)
    {
        Assert.True(DifficultyCommands.TryParse(text, out var command));
        Assert.Equal(new DifficultyCommand(CommandKind.Error, message), command);
    }

    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("help")]
    [InlineData("dont do raid")]
    [InlineData("doo raid")]
    [InlineData("say \"hi")]   // unclosed quote, but not a do command
    public void ParserLeavesOtherTextToTheGame(string text) =>
        Assert.False(DifficultyCommands.TryParse(text, out _));
}
