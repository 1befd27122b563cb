// Stand-in for the game's types that the plug-in finds by name: the scrap sync RPC, scan nodes and
// grabbable items. Only what the plug-in and the example call; the game itself is not rebuilt.
using Unity.Netcode;
using UnityEngine;

public class Item
{
    public string itemName;
}

public class GrabbableObject : Component
{
    public Item itemProperties;
}

public class ScanNodeProperties : Component
{
    public string headerText;
    public string subText;
    public int nodeType;
    public bool requiresLineOfSight;
    public int minRange;
    public int maxRange;
    public int scrapValue;
}

public class RoundManager
{
    // Applies the synced values: the scan node of each resolved object gets the value at the same
    // position; an object with no node, or with no value at its position, is left as it is.
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int index = 0; index < spawnedScrap.Length && index < allScrapValue.Length; index++)
        {
            if (!spawnedScrap[index].TryGet(out NetworkObject networkObject))
            {
                continue;
            }

            ScanNodeProperties node = (ScanNodeProperties)networkObject.gameObject.GetComponentInChildren(typeof(ScanNodeProperties), false);
            if (node != null)
            {
                node.scrapValue = allScrapValue[index];
                node.subText = "Value: " + allScrapValue[index];
            }
        }
    }
}
