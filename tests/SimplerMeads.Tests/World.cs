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
        public static readonly string[] Bottles =
        {
            "smr_exp_buff", "smr_no_skill_buff", "smr_teleport_anything", "smr_silent", "smr_warm_buff", "smr_rested_buff"
        };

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
