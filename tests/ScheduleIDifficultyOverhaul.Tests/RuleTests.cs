/*
 * Checks three rules against a freshly loaded save: which property a typed raid command targets or
 * why it refuses, what a raid seizure removes from a property, its worker and the player, and
 * which defeating hit robs a dealer. Each test calls world.Load first, then places the player,
 * fills inventory or reassigns the worker before acting. Outcomes are compared as text, with Stock
 * turning slots into "id:quantity" lists so a whole container fits one assertion.
 */
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace ScheduleIDifficultyOverhaul.Tests;

/// <summary>
/// Rules that need the loaded stand-in save: how a typed raid picks or refuses its target, what a
/// raid seizure takes and leaves alone, and when a gang's defeat of a dealer robs it.
/// </summary>
[Collection(nameof(World))]
public sealed class RuleTests(World world)
{
    /// <summary>
    /// Both is the candidate list that refusals print; the two stock strings are what each
    /// property's storage holds after loading, so a seizure that skips a property must leave
    /// exactly these.
    /// </summary>
    private const string Both = "Bungalow (bungalow), Motel Room (motelroom)";
    private const string BungalowStock = "ogkush:5 ogkushseed:3 trashbag:4 cuke:2";
    private const string MotelStock = "pseudo:4 cocaleaf:6";

    /// <summary>
    /// before types a command first to create a conflicting event, and x, z place the player; at
    /// (0, 0) the motel entrance is nearest, at (30, 40) the Bungalow. "o" hits both production
    /// names and is ambiguous, while "a" hits the Bungalow and the Laundromat, and the business
    /// match does not block the choice.
    /// </summary>
    [Theory]
    [InlineData(null, 0f, 0f, "do raid", "Raid test started at Motel Room (motelroom)")] // nearest entrance to the origin
    [InlineData(null, 30f, 40f, "do raid nearest", "Raid test started at Bungalow (bungalow)")]
    [InlineData(null, 40f, 60f, "do raid current", "Raid test started at Bungalow (bungalow)")]
    [InlineData(null, 0f, 0f, "do raid current", "You are not inside an owned production property.")]
    [InlineData(null, 0f, 100f, "do raid current", "Laundromat is a business and cannot be raided. Use 'nearest'")]
    [InlineData(null, 0f, 0f, "do raid random", "Raid test started at ")]
    [InlineData(null, 0f, 0f, "do raid MOTELROOM", "Raid test started at Motel Room (motelroom)")] // code
    [InlineData(null, 0f, 0f, "do raid \"motel room\"", "Raid test started at Motel Room (motelroom)")] // name
    [InlineData(null, 0f, 0f, "do raid a", "Raid test started at Bungalow (bungalow)")] // a weak business match is no refusal
    [InlineData(null, 0f, 0f, "do raid o", "Property 'o' is ambiguous. Choose: " + Both)]
    [InlineData(null, 0f, 0f, "do raid barn", "No owned production property matches 'barn'. Available: " + Both)]
    [InlineData(null, 0f, 0f, "do raid laun", "'laun' matches excluded businesses (Laundromat).")]
    [InlineData("do raid Bungalow", 0f, 0f, "do raid Motel Room", "A property raid is already active.")]
    [InlineData("do gang mexican player", 0f, 0f, "do raid Bungalow", "A gang attack is active. Use do cancel")]
    public void TypedRaidPicksItsTargetOrSaysWhyNot(string? before, float x, float z, string line, string reply)
    {
        world.Load();
        Player.Local.transform.position = new Vector3(x, 0f, z);
        if (before != null) world.Type(before);
        var raids = world.Part<PropertyRaids>("raids");
        // Read before typing so the last assertion can tell a refusal from a start: after "do raid
        // Bungalow" a refused second raid must leave HasActiveEvent true, and after a gang attack
        // it must stay false.
        var active = raids.HasActiveEvent;
        var said = world.Type(line);
        Assert.Contains(reply, said);
        // A refusal leaves things as they were; a start makes the raid active.
        Assert.Equal(reply.StartsWith("Raid test started") || active, raids.HasActiveEvent);
    }

    /// <summary>A 180 s deadline on a late float clock (1906.1 + 180 - 1906.1 = 180.0001) still shows 180s.</summary>
    [Fact]
    public void DefenseTimerShowsWholeSecondsOnALateClock()
    {
        world.Load();
        var raids = world.Part<PropertyRaids>("raids");
        // Starting at 1906.1 makes the float remainder 180.0001, so the status must round to 180
        // rather than show 181.
        Assert.True(raids.TryForceRaid("Bungalow", 1906.1f, true, out _));
        Assert.EndsWith("/ 180s", raids.StatusText);
    }

    /// <param name="setup">worker>code moves the Bungalow's worker (carrying 2 seeds) to that property;
    /// player puts the player, carrying 3 product, inside the target; unowned sells the target.</param>
    [Theory]
    [InlineData("bungalow", "", "1/10/2/1", "trashbag:4 cuke:2", MotelStock, "", "ogkush:3")]
    [InlineData("motelroom", "", "0/10/0/0", BungalowStock, "", "ogkushseed:2", "ogkush:3")]
    [InlineData("motelroom", "worker>motelroom", "1/12/0/0", BungalowStock, "", "", "ogkush:3")]
    [InlineData("bungalow", "worker>motelroom player", "0/11/2/1", "trashbag:4 cuke:2", MotelStock, "ogkushseed:2", "")]
    [InlineData("laundromat", "worker>laundromat player", "0/0/0/0", BungalowStock, MotelStock, "ogkushseed:2", "ogkush:3")]
    [InlineData("bungalow", "unowned player", "0/0/0/0", BungalowStock, MotelStock, "ogkushseed:2", "ogkush:3")]
    public void SeizureTakesOnlyThisPropertysContraband(string code, string setup, string report,
        string bungalowLeft, string motelLeft, string workerLeft, string playerLeft)
    {
        world.Load();
        var property = Find(code);
        // Captured before any move so later assertions follow this one worker wherever the setup
        // reassigns it.
        var worker = Find("bungalow").Employees.Single();
        var carried = PlayerInventory.Instance.GetAllInventorySlots();
        // Three product in the first carried slot; they are seized only when the setup puts the
        // player inside an owned production property.
        carried[0].SetStoredItem(Registry.GetItem("ogkush").GetDefaultInstance(3));
        foreach (var step in setup.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (step == "player") Player.Local.transform.position = property.transform.position;
            else if (step == "unowned") property.IsOwned = false;
            else
            {
                // The worker leaves the old Employees list and joins the new one so both sides
                // agree; "worker>motelroom"[7..] gives "motelroom".
                Find("bungalow").Employees.Remove(worker);
                worker.AssignedProperty = Find(step["worker>".Length..]);
                worker.AssignedProperty.Employees.Add(worker);
            }
        }

        var seized = RaidConfiscation.Seize(property);

        // Report is workers/units/growables/processes. First row: the Bungalow's 5 product and 3
        // seeds plus the worker's 2 seeds make 10 units, the player outside keeps 3; fourth row:
        // worker moved away, player inside, so 5 + 3 + 3 = 11 units and 0 workers.
        Assert.Equal(report, $"{seized.Workers}/{seized.ItemUnits}/{seized.Growables}/{seized.Processes}");
        Assert.Equal(0, seized.Failures);
        Assert.Equal(bungalowLeft, Stock(Find("bungalow").BuildableItems.OfType<PlaceableStorageEntity>().SelectMany(s => s.ItemSlots)));
        Assert.Equal(motelLeft, Stock(Find("motelroom").BuildableItems.OfType<PlaceableStorageEntity>().SelectMany(s => s.ItemSlots)));
        Assert.Equal(workerLeft, Stock(worker.Inventory.ItemSlots));
        // A worker is fired exactly when their carried items were taken.
        Assert.Equal(workerLeft == "", worker.Fired);
        Assert.Equal(playerLeft, Stock(carried));
    }

    /// <param name="hitter">Who lands the defeating punch: the attacking gang, a police officer, a
    /// civilian, or the gang after its attack was cancelled.</param>
    [Theory]
    [InlineData("gang", true)]
    [InlineData("police", false)]
    [InlineData("civilian", false)]
    [InlineData("cancelled", false)]
    public void OnlyTheAttackingGangRobsItsDealerAndOnlyOnce(string hitter, bool robs)
    {
        world.Load();
        var dealer = Dealer.AllPlayerDealers.Single(d => d.FullName == "Brad Crosby");
        // Brad Crosby holds 90 cash and 4 product in the save, which the unrobbed cases expect to
        // remain.
        Assert.Contains("sent", world.Type("do gang mexican dealer:Brad Crosby"));
        var gang = world.Part<RivalGangs>("gangs").ActiveAttackSource!;
        var source = hitter switch
        {
            "police" => PoliceOfficer.Officers.First(officer => officer.IsConscious).NetworkObject,
            "civilian" => NPCManager.NPCRegistry.Single(npc => npc.FullName == "Kyle Cooper").NetworkObject,
            _ => gang,
        };
        // Cancelling after the source is chosen keeps the gang as hitter while no attack is
        // active, so the punch must not rob.
        if (hitter == "cancelled") world.Type("do cancel");
        // Counted after setup so only the hit's robbery is measured.
        var events = DealerRobbery.EventCount;

        Hit(dealer, source);

        Assert.False(dealer.IsConscious);
        Assert.Equal(events + (robs ? 1 : 0), DealerRobbery.EventCount);
        Assert.Equal(robs ? 0f : 90f, dealer.Cash);
        Assert.Equal(robs ? "" : "ogkush:4", Stock(dealer.GetAllSlots()));
        if (!robs) return;
        // Brought round with new takings and beaten again by the same gang: no second robbery.
        dealer.Health.Revive();
        // Fresh takings of 17 after revival; a second defeat by the same gang must leave them and
        // the event count unchanged.
        dealer.RpcLogic___SetCash_431000436(17f);
        Hit(dealer, gang);
        Assert.False(dealer.IsConscious);
        Assert.Equal(events + 1, DealerRobbery.EventCount);
        Assert.Equal(17f, dealer.Cash);
    }

    /// <summary>
    /// Single throws when no property or more than one has the code, failing the test at once.
    /// </summary>
    private static Property Find(string code) => Property.Properties.Single(property => property.PropertyCode == code);

    /// <summary>
    /// Empty slots are skipped, so fully emptied storage yields "", which the expectations use for
    /// "nothing left".
    /// </summary>
    private static string Stock(IEnumerable<ItemSlot> slots) => string.Join(" ", slots
        .Where(slot => slot.ItemInstance != null).Select(slot => $"{slot.ItemInstance.ID}:{slot.ItemInstance.Quantity}"));

    /// <summary>One punch that always knocks the dealer down, as the smoke fixture deals it.</summary>
    private static void Hit(Dealer dealer, NetworkObject source) =>
        dealer.ReceiveImpact(new Impact(dealer.transform.position + Vector3.up, Vector3.zero, 0f,
            Math.Max(dealer.Health.Health, dealer.Health.MaxHealth) + 50f, EImpactType.Punch, source));
}
