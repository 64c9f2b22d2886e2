using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace SimplerMeads.Tests
{
    // One loaded world for the whole run, made as the host makes it: BepInEx loads the plug-ins, the game
    // starts, one frame passes. The config file starts as a user left it, with one value edited.
    public sealed class World
    {
        public static readonly (string Prefab, string Bottle, string Section)[] Bases =
        {
            ("smr_base_kvasir", "smr_exp_buff", "Tonic of Kvasir"),
            ("smr_base_mimir", "smr_no_skill_buff", "Mead of Mimir"),
            ("smr_base_bifrost", "smr_teleport_anything", "Bifrost Mead"),
            ("smr_base_soft_tread", "smr_silent", "Soft Tread Mead"),
            ("smr_base_hearthfire", "smr_warm_buff", "Hearthfire Mead"),
            ("smr_base_comforts", "smr_rested_buff", "Comforts of Home")
        };

        public static readonly string[] Bottles = Bases.Select(b => b.Bottle).ToArray();

        public readonly Sprite[] IconsBeforeFrame;

        public World()
        {
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            File.WriteAllText(Path.Combine("BepInEx", "config", "peldelia.SimplerMeads.cfg"), "[Bifrost Mead]\nYield = 5\n");
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, Assembly.Load("SimplerMeads"));
            new GameObject("_GameMain").AddComponent<ObjectDB>();
            IconsBeforeFrame = Bottles.Select(b => Item(b).m_itemData.m_shared.m_icons[0]).ToArray();
            MonoBehaviour.Frame();
        }

        public static ConfigFile Config => Chainloader.Plugins.Single(p => p.GetType().Name == "SimplerMeads").Config;

        // Bind gives the entry that the plug-in bound under that section and key.
        public static ConfigEntry<T> Setting<T>(string section, string key) => Config.Bind(section, key, default(T), null);

        // A base's live recipe as the Ingredients setting writes it.
        public static string Resources(string basePrefab) => string.Join(",", ObjectDB.instance.m_recipes
            .Single(r => r.m_item == Item(basePrefab)).m_resources.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));

        public static ItemDrop Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

        public static StatusEffect Effect(string name) => ObjectDB.instance.GetStatusEffect(name.GetStableHashCode());

        public static Player NewPlayer() => new GameObject("Player").AddComponent<Player>();

        public static StatusEffect Drink(Player player, string bottle) =>
            player.GetSEMan().AddStatusEffect(Item(bottle).m_itemData.m_shared.m_consumeStatusEffect, true);

        // What the log shows while the action runs.
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }

    [CollectionDefinition("World")]
    public class WorldCollection : ICollectionFixture<World>
    {
    }
}
