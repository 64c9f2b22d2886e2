// Stand-in for Jotunn, the Valheim modding library: a small working replacement for the managers that register
// items, recipes, fermenter conversions, status effects and translations with the game, and hook its start.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        // Hooks the game's start, as Jotunn hooks the game.
        private void Awake() =>
            new Harmony(ModGuid).Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(Managers.PrefabManager), nameof(Managers.PrefabManager.ObjectDBAwake)));
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        ClientMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    // A declaration for the server's version check: no server runs here.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    // A declaration for the configuration manager: no server runs here.
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }

    public static class CraftingStations
    {
        public const string MeadKetill = "piece_MeadCauldron";
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;

        // The game's requirement, or null with a warning when the game has no such item.
        internal Piece.Requirement GetRequirement()
        {
            ItemDrop item = ObjectDB.instance.GetItemPrefab(Item)?.GetComponent<ItemDrop>();
            if (item == null)
            {
                Main.Log.LogWarning($"Requirement '{Item}' is no item of the game; left out.");
                return null;
            }
            return new Piece.Requirement { m_resItem = item, m_amount = Amount };
        }
    }

    public class FermenterConversionConfig
    {
        public string FromItem;
        public string ToItem;
        public int ProducedItems;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public CustomRecipe Recipe;

        /// <summary>
        /// fixReference is ignored in this stub, whereas in Jotunn a true value makes it replace
        /// mock references (JVLmock_ prefabs) inside the prefab with the game's real objects.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
        }

        // A clone of the vanilla prefab with the config's name, description, icon and recipe.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject vanilla = Managers.PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            if (vanilla == null)
            {
                return;
            }
            ItemPrefab = UnityEngine.Object.Instantiate(vanilla);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name;
            shared.m_description = itemConfig.Description;
            shared.m_icons = new[] { itemConfig.Icon };
            var recipe = new Recipe { name = "Recipe_" + name, m_item = ItemDrop };
            Recipe = new CustomRecipe { Recipe = recipe, Station = itemConfig.CraftingStation, Requirements = itemConfig.Requirements };
        }
    }

    public class CustomRecipe
    {
        public Recipe Recipe;
        internal string Station;
        internal RequirementConfig[] Requirements;
    }

    public class CustomItemConversion
    {
        internal readonly FermenterConversionConfig Config;

        public CustomItemConversion(FermenterConversionConfig config)
        {
            Config = config;
        }
    }

    public class CustomStatusEffect
    {
        internal readonly StatusEffect StatusEffect;

        /// <summary>
        /// As with CustomItem, fixReference is ignored in this stub, whereas Jotunn would resolve
        /// mock references in the effect when it is true.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }
    }

    public class CustomLocalization
    {
        // English is the game's language here; other languages are kept out of it.
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (language != "English")
            {
                return;
            }
            foreach (KeyValuePair<string, string> token in tokens)
            {
                Localization.instance.AddWord(token.Key, token.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomItemConversion> conversions = new List<CustomItemConversion>();
        private readonly List<CustomStatusEffect> effects = new List<CustomStatusEffect>();

        public void AddItem(CustomItem item) => items.Add(item);

        public void AddItemConversion(CustomItemConversion conversion) => conversions.Add(conversion);

        public void AddStatusEffect(CustomStatusEffect statusEffect) => effects.Add(statusEffect);

        // Puts all that it was handed into the game: a requirement or conversion naming an item the game lacks is
        // left out.
        internal void Register(ObjectDB db)
        {
            db.m_StatusEffects.AddRange(effects.Select(e => e.StatusEffect));
            foreach (CustomItem item in items)
            {
                db.m_items.Add(item.ItemPrefab);
                if (item.Recipe != null)
                {
                    item.Recipe.Recipe.m_craftingStation = PrefabManager.Cache.GetPrefab<CraftingStation>(item.Recipe.Station);
                    item.Recipe.Recipe.m_resources = item.Recipe.Requirements.Select(r => r.GetRequirement())
                        .Where(r => r != null).ToArray();
                    db.m_recipes.Add(item.Recipe.Recipe);
                }
            }
            Fermenter fermenter = PrefabManager.Cache.GetPrefab<Fermenter>("fermenter");
            foreach (FermenterConversionConfig config in conversions.Select(c => c.Config))
            {
                ItemDrop from = db.GetItemPrefab(config.FromItem)?.GetComponent<ItemDrop>();
                ItemDrop to = db.GetItemPrefab(config.ToItem)?.GetComponent<ItemDrop>();
                if (from == null || to == null)
                {
                    Main.Log.LogWarning($"Conversion '{config.FromItem}' -> '{config.ToItem}' names no item of the game; left out.");
                    continue;
                }
                fermenter.m_conversion.Add(new Fermenter.ItemConversion
                    { m_from = from, m_to = to, m_producedItems = config.ProducedItems });
            }
        }
    }

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;
        public static event Action OnPrefabsRegistered;

        internal static void ObjectDBAwake(ObjectDB __instance)
        {
            OnVanillaPrefabsAvailable?.Invoke();
            ItemManager.Instance.Register(__instance);
            OnPrefabsRegistered?.Invoke();
        }

        public static class Cache
        {
            // The first Object of the type with that name: the prefab, not a later copy of it.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                UnityEngine.Object.All.OfType<T>().FirstOrDefault(o => o.name == name);
        }
    }

    // A renderer is not rebuilt: a render is a new blank Sprite named after what it shows.
    public class RenderManager
    {
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(RenderRequest renderRequest) => new Sprite { name = renderRequest.Target.name };

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            /// <summary>
            /// Width, Height and Rotation go unused in this stub, whereas Jotunn's RenderManager
            /// uses them for the sprite's size and the angle from which the target is drawn.
            /// </summary>
            public int Width = 128;
            public int Height = 128;
            public Quaternion Rotation = IsometricRotation;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;
    }
}
