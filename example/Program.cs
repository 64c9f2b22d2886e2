// The start: does the host's part - BepInEx loads the plug-ins, the game starts, one frame passes - then prints
// what the game now holds.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

// Loads the Jotunn and SimplerMeads plug-ins before the game starts, so that Jotunn's Awake has
// already patched ObjectDB.Awake with PrefabManager.ObjectDBAwake. Adding ObjectDB then runs that
// Awake at once: it sets ObjectDB.instance, builds the vanilla prefabs, and through the postfix
// hands the mod's items, recipes, conversions and effects to the game. One Frame then steps any
// coroutine the plug-ins started, and the rest only reads the results, turning $tokens into
// English through Localization.
Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, Assembly.Load("SimplerMeads"));
new GameObject("_GameMain").AddComponent<ObjectDB>();
MonoBehaviour.Frame();

string English(string token) => Localization.instance.Localize(token);
ObjectDB db = ObjectDB.instance;
Console.WriteLine("\nMeads and bases:");
foreach (GameObject item in db.m_items.Where(i => i.name.StartsWith("smr_")))
{
    Console.WriteLine($"  {English(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)} ({item.name})");
}
Console.WriteLine("Recipes:");
foreach (Recipe recipe in db.m_recipes)
{
    string ingredients = string.Join(", ", recipe.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
    Console.WriteLine($"  {English(recipe.m_item.m_itemData.m_shared.m_name)}: {ingredients} at {recipe.m_craftingStation.name}");
}
Console.WriteLine("Fermenter:");
// GetPrefab finds the Fermenter by its GameObject's name, which ObjectDB.Awake sets to
// "fermenter".
foreach (Fermenter.ItemConversion conversion in PrefabManager.Cache.GetPrefab<Fermenter>("fermenter").m_conversion)
{
    Console.WriteLine($"  {conversion.m_from.name} -> {conversion.m_producedItems} x {conversion.m_to.name}");
}
Console.WriteLine("Effects:");
foreach (StatusEffect effect in db.m_StatusEffects.Where(e => e.name.StartsWith("SMR_")))
{
    Console.WriteLine($"  {English(effect.m_name)} ({effect.name}): {effect.m_ttl} s");
}
Console.WriteLine($"Config file: {Chainloader.Plugins.Last().Config.ConfigFilePath}");
