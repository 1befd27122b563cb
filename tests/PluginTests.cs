/*
 * Tests the plug-in through the example's own helpers. Each test spawns items, calls
 * SyncScrapValuesClientRpc on one shared RoundManager, then checks the scan nodes and the captured
 * console output. The tests expect three things: Awake hooks a prefix and a postfix onto that RPC,
 * store items get a scan node that carries the synced value, and the gate is released only when
 * ids were synced, exactly four steps are registered and the gate is still closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dawn;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Harmony patches for the whole process, so the plug-in is loaded once, as the example loads it, and
// the tests of this one class run one after another on the shared console log.
public sealed class PluginTests
{
    /// <summary>
    /// Static fields initialise in textual order, so Log must stay above AwakeLog, whose LoadPlugin
    /// writes to it.
    /// </summary>
    private static readonly StringWriter Log = new StringWriter();
    private static readonly RoundManager RoundManager = new RoundManager();
    private static readonly string AwakeLog = LoadPlugin();

    public PluginTests()
    {
        Log.GetStringBuilder().Clear();
        // xUnit builds a new instance for each test, so every test starts with an empty log and a
        // closed gate.
        RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned = false;
    }

    private static string LoadPlugin()
    {
        // The console is redirected before Awake runs, so the plug-in's startup message lands in
        // AwakeLog.
        Console.SetOut(Log);
        Program.LoadPlugin();
        return Log.ToString();
    }

    private static List<GameObject> Sync(int[] values, params string[] itemNames)
    {
        List<GameObject> items = new List<GameObject>();
        foreach (string itemName in itemNames)
        {
            // Items spawned here are always store items, with no scan node of their own.
            items.Add(Program.SpawnItem(itemName, false, items.Count));
        }

        RoundManager.SyncScrapValuesClientRpc(Program.ReferencesTo(items), values);
        return items;
    }

    private static ScanNodeProperties NodeOf(GameObject item)
    {
        return (ScanNodeProperties)item.GetComponentInChildren(typeof(ScanNodeProperties), false);
    }

    [Fact]
    public void AwakePatchesTheScrapSyncWithPrefixAndPostfix()
    {
        Assert.Contains("Enabled spawned store-item scan-node compatibility.", AwakeLog);
        Patches patches = Harmony.GetPatchInfo(typeof(RoundManager).GetMethod(nameof(RoundManager.SyncScrapValuesClientRpc)));
        Assert.Equal("BeforeSyncScrapValuesClientRpc", Assert.Single(patches.Prefixes).PatchMethod.Name);
        Assert.Equal("AfterSyncScrapValuesClientRpc", Assert.Single(patches.Postfixes).PatchMethod.Name);
    }

    [Fact]
    public void StoreItemGetsScanDataAndScrapKeepsItsOwnNode()
    {
        List<GameObject> items = new List<GameObject> { Program.SpawnItem("Shovel", false, 0), Program.SpawnItem("Gold bar", true, 1) };
        RoundManager.SyncScrapValuesClientRpc(Program.ReferencesTo(items), new[] { 30, 80 });

        ScanNodeProperties added = NodeOf(items[0]);
        Assert.Same(items[0], added.gameObject);
        Assert.Equal(("Shovel", "Value: 30", 30), (added.headerText, added.subText, added.scrapValue));
        // The node added to a store item sits on the item itself and is expected to carry these
        // fixed scan settings.
        Assert.Equal((2, true, 1, 13), (added.nodeType, added.requiresLineOfSight, added.minRange, added.maxRange));
        ScanNodeProperties own = NodeOf(items[1]);
        // Scrap's node lives on its child ScanNode object, so its owner is not the item.
        Assert.NotSame(items[1], own.gameObject);
        Assert.Equal(("Gold bar", "Value: 80", 80), (own.headerText, own.subText, own.scrapValue));
        Assert.Contains("Added missing scan data to 1 spawned item(s): Shovel" + Environment.NewLine, Log.ToString());
    }

    [Fact]
    public void ScanDataRulesForShortValuesEmptyNamesManyItemsAndUnresolvedReferences()
    {
        List<GameObject> items = Sync(new[] { 1, 2, 3, 4, 5, 6 }, "A", "B", "", "D", "E", "F", "G");

        // Values are matched by position: the seventh item has none and keeps the prefix's defaults.
        Assert.Equal(("Value: 6", 6), (NodeOf(items[5]).subText, NodeOf(items[5]).scrapValue));
        // With seven items and six values, the RPC loop stops at index 6. The last item therefore
        // keeps the prefix's subText "Value: " and a scrapValue of 0.
        Assert.Equal(("Value: ", 0), (NodeOf(items[6]).subText, NodeOf(items[6]).scrapValue));
        // An empty item name falls back to the object's name.
        Assert.Equal("Item2", NodeOf(items[2]).headerText);
        // The log names at most six items and then appends "...".
        Assert.Contains("Added missing scan data to 7 spawned item(s): A, B, Item2, D, E, F, ..." + Environment.NewLine, Log.ToString());

        // A reference that does not resolve is skipped, and the others still get nodes.
        GameObject unspawned = new GameObject("Unspawned");
        // Without a call to Spawn the id stays 0, and Spawn never hands out 0, so TryGet fails for
        // this reference.
        unspawned.AddComponent(typeof(NetworkObject));
        GameObject spawned = Program.SpawnItem("Lamp", false, 1);
        RoundManager.SyncScrapValuesClientRpc(Program.ReferencesTo(new List<GameObject> { unspawned, spawned }), new[] { 5, 9 });
        Assert.Null(NodeOf(unspawned));
        Assert.Equal(("Lamp", 9), (NodeOf(spawned).headerText, NodeOf(spawned).scrapValue));
    }

    [Fact]
    public void SyncWithIdsReleasesDawnLibGateWhenFourStepsAreHeld()
    {
        Sync(new[] { 10 }, "Shovel");

        Assert.True(RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned);
        Assert.Contains("Released DawnLib's stalled round-loading gate after scrap synchronization.", Log.ToString());
    }

    [Fact]
    public void DawnLibGateRulesForNoIdsOtherStepCountsAndAnOpenGate()
    {
        // No items means an empty id array, so the gate must stay closed.
        Sync(new int[0]);
        Assert.False(RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned);

        // Five steps instead of four must keep the gate closed. The finally block restores the
        // shared static list for later tests.
        RoundLoadingStepRegistrationHandler.orderedRoundLoadingSteps.Add("ExtraStep");
        try
        {
            Sync(new[] { 10 }, "Shovel");
            Assert.False(RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned);
        }
        finally
        {
            RoundLoadingStepRegistrationHandler.orderedRoundLoadingSteps.Remove("ExtraStep");
        }

        // A gate that is already open must not produce the release message.
        RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned = true;
        Sync(new[] { 10 }, "Shovel");
        Assert.True(RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned);
        Assert.DoesNotContain("Released DawnLib's stalled round-loading gate", Log.ToString());
    }
}
