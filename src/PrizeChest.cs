/*
 * Holds a chest's type, source, upgrade flags and reward items as ChestHelper builds them.
 */
using System.Collections.Generic;
public class PrizeChest 
{
    public bool isVideoUpgrade;
    public bool isUpgraded;
    public ChestType type;
    public string chestSource = string.Empty;
    public List<ChestItem> chestItems = new List<ChestItem>();

    /// <summary>
    /// Counts items from startAt onward that are not new and are SKIN or FREE_POINTS. Duplicate
    /// PART items and GOLD items are not counted.
    /// </summary>
    public int GetDuplicateCount(int startAt=0)
    {
        int total = 0;
        for (int i = startAt; i < chestItems.Count; i++)
        {
            ChestItem item = chestItems[i];
            if (!item.isNew)
            {
                if (item.type == ChestItemType.SKIN || item.type == ChestItemType.FREE_POINTS)
                {
                    total++;
                }
            }
        }
        return total;
    }
}
