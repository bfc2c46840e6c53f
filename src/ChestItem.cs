/// <summary>
/// One reward entry of a PrizeChest. The constructor zeroes duplicateValue for new items, so only
/// duplicates carry a coin value.
/// </summary>
public class ChestItem
{
    public ChestItemType type;
    public string carName;
    public int value;
    public bool isNew;
    public bool carUnlocked;
    public int duplicateValue;

    public ChestItem(ChestItemType type, int value, string carName, bool isNew, bool carUnlocked, int duplicateValue)
    {
        this.type = type;
        this.value = value;
        this.carName = carName;
        this.isNew = isNew;
        this.carUnlocked = carUnlocked;
        this.duplicateValue = isNew ? 0 : duplicateValue;
    }
}
