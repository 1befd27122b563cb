// Does the host's part, and no more: as the game it creates the RoundManager, as BepInEx and Unity it
// loads the plug-in, and as the game at a round's start it spawns the items named in its arguments
// (name=value for a store item, scrap:name=value for scrap with its own scan node) and syncs them.
using System;
using System.Collections.Generic;
using System.Reflection;
using Dawn;
using LethalQuantitiesFixed;
using Unity.Netcode;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        RoundManager roundManager = new RoundManager();
        LoadPlugin();

        List<GameObject> items = new List<GameObject>();
        List<int> values = new List<int>();
        foreach (string argument in args)
        {
            bool scrap = argument.StartsWith("scrap:", StringComparison.Ordinal);
            string item = scrap ? argument.Substring("scrap:".Length) : argument;
            int separator = item.LastIndexOf('=');
            items.Add(SpawnItem(item.Substring(0, separator), scrap, items.Count));
            values.Add(int.Parse(item.Substring(separator + 1)));
        }

        Console.WriteLine("DawnLib round-loading gate before the sync: " + RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned);
        roundManager.SyncScrapValuesClientRpc(ReferencesTo(items), values.ToArray());
        Console.WriteLine("DawnLib round-loading gate after the sync: " + RoundLoadingStepRegistrationHandler.scrapAndMapObjectsSpawned);

        foreach (GameObject item in items)
        {
            ScanNodeProperties node = (ScanNodeProperties)item.GetComponentInChildren(typeof(ScanNodeProperties), false);
            Console.WriteLine(node == null
                ? item.name + ": no scan node"
                : item.name + ": " + node.headerText + " | " + node.subText + " | " + node.scrapValue);
        }
    }

    // As BepInEx and Unity: creates the plug-in and calls its Awake.
    public static void LoadPlugin()
    {
        RuntimeCompatibilityPlugin plugin = new RuntimeCompatibilityPlugin();
        typeof(RuntimeCompatibilityPlugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    // A store item has no scan node; ordinary scrap has one, with its item name, on a child object.
    public static GameObject SpawnItem(string itemName, bool scrap, int position)
    {
        GameObject item = new GameObject("Item" + position);
        ((GrabbableObject)item.AddComponent(typeof(GrabbableObject))).itemProperties = new Item { itemName = itemName };
        if (scrap)
        {
            GameObject scanNode = new GameObject("ScanNode");
            ((ScanNodeProperties)scanNode.AddComponent(typeof(ScanNodeProperties))).headerText = itemName;
            item.children.Add(scanNode);
        }

        ((NetworkObject)item.AddComponent(typeof(NetworkObject))).Spawn();
        return item;
    }

    public static NetworkObjectReference[] ReferencesTo(List<GameObject> items)
    {
        return items.ConvertAll(item => new NetworkObjectReference((NetworkObject)item.GetComponent(typeof(NetworkObject)))).ToArray();
    }
}
