/*
 * Data asset for one car paint: ID, display name, category, colors and an optional pattern. Its
 * price is computed on read from the upgrade manager once a car is attached.
 */
using System;
using UnityEngine;

[Serializable]
public class CarSkinDef : ScriptableObject
{
    [Space(5)]
    [Header("Info")]
    [Space(10)]
    public string uniqueID;
    public string friendlyName;
    public SkinCategory category;

    public enum SkinCategory
    {
        COMMON, RARE, LEGENDARY, FREE
    }

    public int price
    {
        get
        {
            // car is set at runtime by the paint menu; without it, price falls back to 2.
            if(car != null)
            {
                return CarUpgradeManager.Instance.GetSkinPrice(car, uniqueID);
            }
            return 2;
        }
    }

    [Space(5)]
    [Header("Colors")]
    [Space(10)]
    public int detailID;
    public Color baseColor;
    public Color secondaryColor;
    public Color thirdColor;
    public float highlightAlpha;

    [Space(5)]
    [Header("Pattern (-1 for no pattern)")]
    [Space(10)]
    public int patternID;
    public Color patternColor;
    public Sprite patternSprite;

    [NonSerialized]
    public StoredCar car;
}
