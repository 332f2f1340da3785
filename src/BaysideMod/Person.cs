/*
 * Plain data record for one person: avatar layer paths and colours, drug preferences, quality
 * standard, spending range, order counts and an order day and time. Every field is public and most
 * have defaults, so a new instance is usable before anything is set.
 */
using S1API.Economy;
using S1API.GameTime;
using S1API.Products;
using S1API.Properties.Interfaces;
using UnityEngine;

namespace BaysideMod;

internal sealed class Person
{
    public string Id; public string First, Last;
    public float Gender;
    public string Hair;
    public float Height = 1f, Weight = 0.45f;
    public Color32 Skin = new Color32(200, 160, 130, 255);
    public Color HairCol = new Color(0.10f, 0.07f, 0.05f);
    public string Face = "Avatar/Layers/Face/Face_Neutral";
    public string Head;
    public string Top = "Avatar/Layers/Top/T-Shirt"; public Color TopCol = Color.white;
    public string Bottom = "Avatar/Layers/Bottom/Jeans"; public Color BottomCol = new Color(0.12f, 0.14f, 0.20f);
    public string Shoes = "Avatar/Accessories/Feet/Sneakers/Sneakers"; public Color ShoeCol = Color.white;
    public Color HeadCol = Color.black, ChestCol = Color.black;
    public string Chest;
    /// <summary>
    /// Likes starts as an empty array, not null, so code can loop over it without a null check.
    /// </summary>
    public PropertyBase[] Likes = System.Array.Empty<PropertyBase>();
    /// <summary>
    /// By default the person has a single preference, marijuana paired with 0.6.
    /// </summary>
    public (DrugType, float)[] Affinities = { (DrugType.Marijuana, 0.6f) };
    public CustomerStandard Standards = CustomerStandard.Moderate;
    public float MinSpend = 350f, MaxSpend = 900f;
    public int MinOrders = 2, MaxOrders = 4;
    public Day OrderDay = Day.Friday;
    public int OrderTime = 1600;
}
