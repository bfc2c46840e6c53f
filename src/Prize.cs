/*
 * A serializable reward entry: a key, how to read its value, the amount, and whether the amount
 * adds to or replaces the stored value.
 */
using UnityEngine;

[System.Serializable]
public class Prize
{
    public enum ValueType
    {
        INT = 0,
        FLOAT = 1,
        CURRENCY_SOFT = 2,
        CURRENCY_HARD = 3
    }

    public string key;
    public ValueType valueType;
    public float value = 1f;

    [Tooltip("Increase value instead of set")]
    public bool increaseValue = true;
}
