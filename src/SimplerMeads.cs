using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SimplerMeads
{
    // Everything that makes one of the six mead bases exist, gathered in one place.
    //
    // Each mead is one line in Recipes.All, and the two things that have to agree - the
    // recipe the craft station will accept and the conversion the fermenter will
    // accept - both read it from here.
    internal sealed class MeadBase
    {
        public string Prefab;    // what it is called in the game
        public string Name;      // the display name token
        public string Bottle;    // the mead it ferments into
        public string Section;   // the config file section for it
        public int DefaultYield;
        public Dictionary<string, int> DefaultIngredients;

        public ConfigEntry<string> Ingredients; // what the base costs
        public ConfigEntry<int> Yield;          // how many meads one base makes

        // The recipe the game itself holds, once it is there to hold.
        public Recipe Live;

        // What, right now, this mead costs - the ingredient list in the config file,
        // parsed each time it is asked for.
        //
        // It is a property and not a field on purpose: the config file can be edited any
        // time the game is running, so the value lives in Ingredients and nowhere else.
        public Dictionary<string, int> CurrentIngredients =>
            Recipes.Parse(Ingredients?.Value ?? string.Empty, DefaultIngredients);

        /// <summary>
        /// Read once, when AddMeadBases clones the base. Later edits reach the game only through
        /// ApplyToLive.
        /// </summary>
        public RequirementConfig[] ToRequirements() =>
            CurrentIngredients.Select(i => new RequirementConfig { Item = i.Key, Amount = i.Value }).ToArray();
    }

    // The parts of the plugin that deal with recipes.
    internal static class Recipes
    {
        // What the game starts every mead base from.
        internal const string VanillaBase = "MeadBaseTasty";

        // What is written to the config file for a recipe:
        // "Honey:10,Thistle:10,YmirRemains:2".
        internal static string Format(Dictionary<string, int> ingredients) =>
            string.Join(",", ingredients.Select(i => $"{i.Key}:{i.Value}"));

        // What the file makes of what is written there - which keeps the fallback when it
        // cannot be read, rather than letting a typo cost a mead its recipe.
        internal static Dictionary<string, int> Parse(string value, Dictionary<string, int> fallback)
        {
            var result = new Dictionary<string, int>();
            // Null is treated as empty, which ends in the fallback.
            foreach (string pair in (value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':');
                // An entry needs exactly one colon, a non-empty name and a whole amount above
                // zero. "Honey:0", "Honey:-3" and "Honey:1:2" are all dropped.
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int amount) && amount > 0 &&
                    parts[0].Trim().Length > 0)
                {
                    // A name listed twice keeps its last amount.
                    result[parts[0].Trim()] = amount;
                }
            }
            // The fallback applies only when nothing at all could be read. One bad entry among
            // good ones is just dropped: "Honey:10,Thistle:x" gives Honey 10 alone. The fallback
            // dictionary itself is returned, not a copy.
            return result.Count > 0 ? result : fallback;
        }

        // Put what the config file says into the recipe the game is holding, which the
        // craft station reads at the moment you open it.
        //
        // A name that is not any item the game has is left out rather than left in: a
        // requirement with no item to point at is how a recipe comes to be that can never
        // be met.
        internal static void ApplyToLive(MeadBase mead, BepInEx.Logging.ManualLogSource log)
        {
            // Until AddMeadBases has set Live and ObjectDB exists, edits are not applied here. The
            // clone reads the config when it is made, so nothing is lost before then.
            if (mead.Live == null || ObjectDB.instance == null)
            {
                return;
            }
            var requirements = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> pair in mead.CurrentIngredients)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pair.Key);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null)
                {
                    log.LogError($"{mead.Section}: the game has no item called '{pair.Key}', so that " +
                                 "ingredient is being left out. Check the spelling.");
                    continue;
                }
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = pair.Value,
                    m_amountPerLevel = 1,
                    m_recover = true,
                });
            }
            // If every name is unknown, the array the game holds is left exactly as it was.
            if (requirements.Count == 0)
            {
                log.LogError($"{mead.Section}: no usable ingredients, keeping the previous recipe.");
                return;
            }
            // The whole array is replaced, so a removed ingredient disappears from the recipe.
            mead.Live.m_resources = requirements.ToArray();
        }

        /// <summary>
        /// Each Section must match the section name that CreateConfig uses for that mead's
        /// Duration, so both land under one heading. It is also the prefix of its log messages.
        /// </summary>
        internal static readonly MeadBase[] All =
        {
            new MeadBase {
                // Prefab is also the name of the icon Sprite in the bundle. Bottle must be one of
                // BottlePrefabs, because its consume effect is copied onto the base.
                Prefab = "smr_base_kvasir", Name = "$smr_base_kvasir", Bottle = "smr_exp_buff",
                Section = "Tonic of Kvasir", DefaultYield = 4,
                DefaultIngredients = new Dictionary<string, int> {
                    { "Honey", 10 }, { "Thistle", 10 }, { "YmirRemains", 2 }
                }
            },
            new MeadBase {
                Prefab = "smr_base_mimir", Name = "$smr_base_mimir", Bottle = "smr_no_skill_buff",
                Section = "Mead of Mimir", DefaultYield = 4,
                DefaultIngredients = new Dictionary<string, int> {
                    { "Honey", 10 }, { "WitheredBone", 10 }, { "Ectoplasm", 2 }
                }
            },
            new MeadBase {
                Prefab = "smr_base_bifrost", Name = "$smr_base_bifrost", Bottle = "smr_teleport_anything",
                Section = "Bifrost Mead", DefaultYield = 4,
                DefaultIngredients = new Dictionary<string, int> {
                    { "Honey", 10 }, { "GreydwarfEye", 10 }, { "Thunderstone", 2 }
                }
            },
            new MeadBase {
                Prefab = "smr_base_soft_tread", Name = "$smr_base_soft_tread", Bottle = "smr_silent",
                Section = "Soft Tread Mead", DefaultYield = 4,
                DefaultIngredients = new Dictionary<string, int> {
                    { "Honey", 10 }, { "Feathers", 5 }, { "TrollHide", 2 }
                }
            },
            new MeadBase {
                Prefab = "smr_base_hearthfire", Name = "$smr_base_hearthfire", Bottle = "smr_warm_buff",
                Section = "Hearthfire Mead", DefaultYield = 4,
                DefaultIngredients = new Dictionary<string, int> {
                    { "Honey", 10 }, { "Coal", 10 }, { "TrophySurtling", 1 }
                }
            },
            new MeadBase {
                Prefab = "smr_base_comforts", Name = "$smr_base_comforts", Bottle = "smr_rested_buff",
                Section = "Comforts of Home", DefaultYield = 4,
                DefaultIngredients = new Dictionary<string, int> {
                    { "Honey", 10 }, { "Mushroom", 10 }, { "Thistle", 5 }, { "FishRaw", 2 }
                }
            }
        };
    }

    // ---------------------------------------------------------------------------------
    // The plugin itself
    // ---------------------------------------------------------------------------------

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    internal class SimplerMeads : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, and BepInEx names the config file after it. Changing it patches
        /// under a new id and starts a fresh config file.
        /// </summary>
        public const string PluginGUID = "peldelia.SimplerMeads";
        public const string PluginName = "Simpler Meads";
        /// <summary>
        /// With VersionStrictness.Minor, clients and server must agree on the first two numbers.
        /// </summary>
        public const string PluginVersion = "1.2.0";

        private const string BundleName = "simpler_meads";

        // Everything Unity loads comes out of the bundle by name.
        private AssetBundle assets;

        private ConfigEntry<int> kvasirDuration;
        private ConfigEntry<float> kvasirSkillGainBonus;
        private ConfigEntry<int> mimirDuration;
        private ConfigEntry<int> bifrostDuration;
        private ConfigEntry<int> softTreadDuration;
        private ConfigEntry<int> hearthfireDuration;
        private ConfigEntry<int> comfortsDuration;
        private ConfigEntry<int> cooldownDuration;
        private ConfigEntry<bool> logSkillGains;
        private ConfigEntry<bool> logNoise;

        private void Awake()
        {
            CreateConfig();
            // Nothing after this runs without the bundle: no effects, items, event handlers or
            // Harmony patches.
            if (!LoadBundle())
            {
                Logger.LogError("No asset bundle - Simpler Meads is loaded but inactive.");
                return;
            }
            AddStatusEffects();
            AddMeads();
            // The bases are cloned from a vanilla item, so they wait for this event. Config values
            // and icons need the registered prefabs, so they wait for the later one.
            PrefabManager.OnVanillaPrefabsAvailable += AddMeadBases;
            PrefabManager.OnPrefabsRegistered += ApplyConfigValues;
            PrefabManager.OnPrefabsRegistered += RenderIcons;
            AddLocalizations();
            // Set before PatchAll, because the patches write to patchLog.
            patchLog = Logger;
            new Harmony(PluginGUID).PatchAll();
        }

        // ------------------------------------------------------------------------------
        // Configuration
        // ------------------------------------------------------------------------------

        private void CreateConfig()
        {
            // A new attributes object for each entry, so no two entries share one.
            ConfigurationManagerAttributes adminOnly() => new ConfigurationManagerAttributes { IsAdminOnly = true };

            kvasirDuration = Config.Bind("Tonic of Kvasir", "Duration", 300,
                new ConfigDescription("How many seconds Tonic of Kvasir lasts.", null, adminOnly()));

            // The bonus is the game's own skill-raise modifier, added to the normal rate.
            // Set it to 0 and the tonic does nothing.
            kvasirSkillGainBonus = Config.Bind("Tonic of Kvasir", "SkillGainBonus", 2f,
                new ConfigDescription("Extra skill experience, added to the normal rate. 2 means experience is gained " +
                                      "three times as fast; 0 disables the bonus.", new AcceptableValueRange<float>(0f, 5f),
                    adminOnly()));

            mimirDuration = Config.Bind("Mead of Mimir", "Duration", 120,
                new ConfigDescription("How many seconds Mead of Mimir lasts.", null, adminOnly()));

            bifrostDuration = Config.Bind("Bifrost Mead", "Duration", 120,
                new ConfigDescription("How many seconds Bifrost Mead lasts.", null, adminOnly()));

            softTreadDuration = Config.Bind("Soft Tread Mead", "Duration", 300,
                new ConfigDescription("How many seconds Soft Tread Mead lasts.", null, adminOnly()));

            hearthfireDuration = Config.Bind("Hearthfire Mead", "Duration", 180,
                new ConfigDescription("How many seconds Hearthfire Mead lasts.", null, adminOnly()));

            comfortsDuration = Config.Bind("Comforts of Home", "Duration", 600,
                new ConfigDescription("How many seconds Comforts of Home lasts. This is a minimum, not an exact " +
                                      "duration: the game raises it when you drink it somewhere comfortable.", null, adminOnly()));

            // Off by default, because it writes every skill gain - which is every swing of
            // a pickaxe, every log chopped and every arrow fired - to the log.
            logSkillGains = Config.Bind("Debug", "LogSkillGains", false,
                new ConfigDescription("Write every skill gain to the log: which skill, how much, and the level before " +
                                      "and after. Useful for checking Tonic of Kvasir is doing what it claims. Noisy - " +
                                      "leave off unless you are measuring something.", null));

            foreach (MeadBase mead in Recipes.All)
            {
                mead.Ingredients = Config.Bind(mead.Section, "Ingredients", Recipes.Format(mead.DefaultIngredients),
                    new ConfigDescription("What the mead base costs, as Item:Amount separated by commas. Names are the " +
                                          "game's internal ones. Anything unreadable falls back to the default rather " +
                                          "than leaving the mead uncraftable.", null, adminOnly()));
                mead.Yield = Config.Bind(mead.Section, "Yield", mead.DefaultYield,
                    new ConfigDescription("How many meads one fermented base produces. Applies on restart - the " +
                                          "fermenter is told this once, when the conversion is registered.",
                        new AcceptableValueRange<int>(1, 20), adminOnly()));
                mead.Ingredients.SettingChanged += (_, __) => Recipes.ApplyToLive(mead, Logger);
            }

            // Off by default: writes every noise with how loud it was and how far it
            // actually carries.
            logNoise = Config.Bind("Debug", "LogNoise", false,
                new ConfigDescription("Write every noise you make to the log: how loud the action was, and how far it " +
                                      "actually carries after modifiers. Soft Tread should turn the second number into 0. " +
                                      "Very noisy - leave off unless you are measuring something.", null));

            cooldownDuration = Config.Bind("Utility Cooldown", "Duration", 120,
                new ConfigDescription("How many seconds before another utility mead can be drunk once one wears off.", null,
                    adminOnly()));
        }

        // ------------------------------------------------------------------------------
        // Assets
        // ------------------------------------------------------------------------------

        private bool LoadBundle()
        {
            try
            {
                Assembly executing = Assembly.GetExecutingAssembly();
                // Matched by suffix, because embedded resource names carry the assembly's
                // namespace in front. The first match wins.
                string resource = executing.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(BundleName, StringComparison.Ordinal));
                if (resource == null)
                {
                    Logger.LogError($"Bundle '{BundleName}' is not embedded in the assembly.");
                    return false;
                }
                using (Stream stream = executing.GetManifestResourceStream(resource))
                using (var memory = new MemoryStream())
                {
                    // LoadFromMemory takes a byte array, so the resource stream is copied out
                    // whole first.
                    stream.CopyTo(memory);
                    assets = AssetBundle.LoadFromMemory(memory.ToArray());
                }
                // LoadFromMemory gives null on a bad bundle rather than throwing, so this is the
                // check that catches it.
                return assets != null;
            }
            catch (Exception e)
            {
                Logger.LogError($"Could not load the asset bundle: {e}");
                return false;
            }
        }

        private void AddStatusEffects()
        {
            foreach (string name in StatsEffects)
            {
                // LoadAsset returns null when the asset is not of the asked type, and Register
                // logs that as missing.
                Register(assets.LoadAsset<SE_Stats>(name), name);
            }
            foreach (string name in PlainEffects)
            {
                Register(assets.LoadAsset<StatusEffect>(name), name);
            }
            // Comforts of Home, which stands in for the base game's own Rested effect.
            Register(assets.LoadAsset<SE_Rested>("SMR_Rested"), "SMR_Rested");
        }

        private void Register(StatusEffect effect, string name)
        {
            if (effect == null)
            {
                Logger.LogError($"Status effect '{name}' missing from the bundle.");
                return;
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, true));
        }

        private void AddMeads()
        {
            foreach (string name in BottlePrefabs)
            {
                GameObject prefab = assets.LoadAsset<GameObject>(name);
                if (prefab == null)
                {
                    Logger.LogError($"Mead prefab '{name}' missing from the bundle.");
                    continue;
                }
                var item = new CustomItem(prefab, true);
                ItemManager.Instance.AddItem(item);
                // Only the bottles are rendered. The bases keep the Sprite loaded from the bundle.
                rendered.Add(item);
            }
        }

        // The mead bases are cloned from the vanilla base, so they wait until the vanilla
        // prefabs exist to clone them from.
        private void AddMeadBases()
        {
            // Unsubscribing first means the bases are cloned and registered only once, even if the
            // event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddMeadBases;

            foreach (MeadBase mead in Recipes.All)
            {
                Sprite icon = assets.LoadAsset<Sprite>(mead.Prefab);
                if (icon == null)
                {
                    Logger.LogError($"Icon '{mead.Prefab}' missing from the bundle - is the PNG imported as a " +
                                    "Sprite rather than a Texture?");
                    // A missing icon skips the whole base: no item, no recipe, no fermenter
                    // conversion. Live stays null, so ingredient edits for it do nothing.
                    continue;
                }
                var config = new ItemConfig
                {
                    Name = mead.Name,
                    Description = "$item_meadbase_description",
                    Icon = icon,
                    CraftingStation = CraftingStations.MeadKetill,
                    Requirements = mead.ToRequirements()
                };
                var item = new CustomItem(mead.Prefab, Recipes.VanillaBase, config);
                if (item.ItemPrefab == null)
                {
                    Logger.LogError($"Could not clone '{Recipes.VanillaBase}' into '{mead.Prefab}'.");
                    continue;
                }
                GameObject bottle = assets.LoadAsset<GameObject>(mead.Bottle);
                // With the bottle absent from the bundle, the base keeps the consume effect it was
                // cloned with.
                if (bottle != null)
                {
                    item.ItemDrop.m_itemData.m_shared.m_consumeStatusEffect =
                        bottle.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect;
                }
                ItemManager.Instance.AddItem(item);
                // Null when the item has no recipe; ApplyToLive then ignores this mead.
                mead.Live = item.Recipe?.Recipe;

                ItemManager.Instance.AddItemConversion(new CustomItemConversion(new FermenterConversionConfig
                {
                    FromItem = mead.Prefab,
                    ToItem = mead.Bottle,
                    ProducedItems = mead.Yield.Value
                }));
            }
        }

        // The bottles, which AddMeads registers as items straight from the bundle. The
        // bases are added in AddMeadBases.
        private static readonly string[] BottlePrefabs =
        {
            "smr_exp_buff", "smr_no_skill_buff", "smr_teleport_anything",
            "smr_silent", "smr_warm_buff", "smr_rested_buff"
        };

        // Loaded as SE_Stats, because their modifiers are set from the config.
        private static readonly string[] StatsEffects = { "SMR_Exp_Buff", "SMR_Noise_Reduction" };

        private static readonly string[] PlainEffects =
        {
            "SMR_Soft_Death", "SMR_Teleport_Anything", "SMR_Quick_Dry", "SMR_Potion_Cooldown"
        };

        // The bottles whose icons are rendered once the prefabs are registered.
        private static readonly List<CustomItem> rendered = new List<CustomItem>();

        // Read each time Comforts of Home is drunk, so a change takes effect then.
        private static float comfortsSeconds = 600f;

        // The name hashes of the mod's effects, as StatusEffect.NameHash() gives them.
        private static class Effect
        {
            /// <summary>
            /// These must be hashed the way StatusEffect.NameHash() hashes a name. Renaming an
            /// effect in the bundle means changing its string here too.
            /// </summary>
            internal static readonly int Kvasir = "SMR_Exp_Buff".GetStableHashCode();
            internal static readonly int SoftTread = "SMR_Noise_Reduction".GetStableHashCode();
            internal static readonly int Mimir = "SMR_Soft_Death".GetStableHashCode();
            internal static readonly int Bifrost = "SMR_Teleport_Anything".GetStableHashCode();
            internal static readonly int Hearthfire = "SMR_Quick_Dry".GetStableHashCode();
            internal static readonly int Comforts = "SMR_Rested".GetStableHashCode();
            internal static readonly int Cooldown = "SMR_Potion_Cooldown".GetStableHashCode();

            // The four whose ending starts the cooldown. A list rather than four checks, so
            // that adding a fifth utility does not mean editing patch code.
            internal static readonly int[] Utility = { Kvasir, SoftTread, Mimir, Bifrost };
        }

        private void ApplyConfigValues()
        {
            // One-shot, like AddMeadBases. Bind has already hooked SettingChanged, so later edits
            // still arrive.
            PrefabManager.OnPrefabsRegistered -= ApplyConfigValues;

            SE_Stats kvasir = PrefabManager.Cache.GetPrefab<SE_Stats>("SMR_Exp_Buff");
            Bind(kvasirDuration, v => kvasir.m_ttl = v);
            Bind(kvasirSkillGainBonus, v => kvasir.m_raiseSkillModifier = v);

            var mimir = PrefabManager.Cache.GetPrefab<StatusEffect>("SMR_Soft_Death");
            Bind(mimirDuration, v => mimir.m_ttl = v);

            var bifrost = PrefabManager.Cache.GetPrefab<StatusEffect>("SMR_Teleport_Anything");
            Bind(bifrostDuration, v => bifrost.m_ttl = v);

            SE_Stats softTread = PrefabManager.Cache.GetPrefab<SE_Stats>("SMR_Noise_Reduction");
            Bind(softTreadDuration, v => softTread.m_ttl = v);

            var hearthfire = PrefabManager.Cache.GetPrefab<StatusEffect>("SMR_Quick_Dry");
            Bind(hearthfireDuration, v => hearthfire.m_ttl = v);

            // Nothing is written to the effect itself. The Comforts patch reads comfortsSeconds
            // each time it runs.
            Bind(comfortsDuration, v => comfortsSeconds = v);

            Bind(logSkillGains, v => logGains = v);
            Bind(logNoise, v => logNoiseOn = v);

            // Comforts of Home needs an icon to show in the HUD, so it borrows the real
            // Rested effect's when it has none of its own.
            var comforts = PrefabManager.Cache.GetPrefab<SE_Rested>("SMR_Rested");
            // Checked once. If ObjectDB is not up yet at this point, the warning is logged and the
            // icon stays empty for the session.
            if (comforts.m_icon == null)
            {
                StatusEffect rested = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectRested);
                if (rested != null && rested.m_icon != null)
                {
                    comforts.m_icon = rested.m_icon;
                }
                else
                {
                    Logger.LogWarning("Could not borrow vanilla's Rested icon; Comforts of Home will run " +
                                      "but stay hidden in the HUD.");
                }
            }

            var cooldown = PrefabManager.Cache.GetPrefab<StatusEffect>("SMR_Potion_Cooldown");
            Bind(cooldownDuration, v => cooldown.m_ttl = v);
        }

        /// <summary>
        /// Applies the current value immediately, then again on every change, for as long as the
        /// entry exists.
        /// </summary>
        private static void Bind<T>(ConfigEntry<T> entry, Action<T> apply)
        {
            apply(entry.Value);
            entry.SettingChanged += (_, __) => apply(entry.Value);
        }

        private void RenderIcons()
        {
            PrefabManager.OnPrefabsRegistered -= RenderIcons;
            foreach (CustomItem item in rendered)
            {
                StartCoroutine(RenderItem(item));
            }
        }

        private static IEnumerator RenderItem(CustomItem item)
        {
            // Waits one frame before rendering, so the render does not happen inside the
            // registration event.
            yield return null;
            // Only the first icon is replaced, with a 64×64 render turned a further 90° from the
            // isometric view.
            item.ItemDrop.m_itemData.m_shared.m_icons[0] = RenderManager.Instance.Render(
                new RenderManager.RenderRequest(item.ItemPrefab)
                {
                    Width = 64,
                    Height = 64,
                    Rotation = RenderManager.IsometricRotation * Quaternion.Euler(0f, -90f, 0f)
                });
        }

        private void AddLocalizations()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            localization.AddTranslation("English", new Dictionary<string, string>
            {
                { "smr_exp_buff", "Tonic of Kvasir" },
                { "smr_exp_buff_description", "Kvasir's blood made the mead of wisdom. A mouthful sharpens the eye, and a day's work teaches what a season otherwise would." },
                { "smr_exp_buff_effect", "Kvasir" },
                { "smr_exp_effect_tooltip", "Skills improve faster." },
                { "smr_no_skill_buff", "Mead of Mimir" },
                { "smr_no_skill_buff_description", "Mimir's head kept its counsel long after his body was lost. Drink before a bad idea and what you have learned will outlast you." },
                { "smr_softdeath_effect", "Mimir" },
                { "smr_teleport_anything", "Bifrost Mead" },
                { "smr_teleport_anything_description", "The burning bridge carries what it is given. Step through a portal with ore and metal still on your back." },
                { "smr_teleport_anything_effect", "Bifrost" },
                { "smr_teleport_anything_tooltip", "Portals accept every burden." },
                { "smr_silent", "Soft Tread Mead" },
                { "smr_silent_description", "Walk, mine and fell timber without a sound carrying. The quiet ones are rarely the ones found." },
                { "smr_noise_reduction", "Soft Tread" },
                { "smr_noise_reduction_effect_tooltip", "You make no noise moving, mining or chopping." },
                { "smr_warm_buff", "Hearthfire Mead" },
                { "smr_warm_buff_description", "Carries the warmth of a hearth out into the rain. Wet clothes dry on you as you walk." },
                { "smr_fire_effect", "Hearthfire" },
                { "smr_fire_tooltip", "You cannot become wet." },
                { "smr_rested_buff", "Comforts of Home" },
                { "smr_rested_buff_description", "A roof, a fire and a bed, bottled. Take the comforts of home wherever you go." },
                { "smr_potion_cooldown_effect", "Potion Cooldown" },
                { "smr_potion_cooldown_tooltip", "You cannot drink another utility mead yet." },
                { "smr_base_kvasir", "Mead Base: Kvasir" },
                { "smr_base_mimir", "Mead Base: Mimir" },
                { "smr_base_bifrost", "Mead Base: Bifrost" },
                { "smr_base_soft_tread", "Mead Base: Soft Tread" },
                { "smr_base_hearthfire", "Mead Base: Hearthfire" },
                { "smr_base_comforts", "Mead Base: Comforts of Home" }
            });
        }

        /// <summary>
        /// Static, because the patch classes are static and read these directly.
        /// </summary>
        private static bool logGains = false,
                            logNoiseOn = false;

        // The plugin's log, for the patch classes, which have no Logger of their own;
        // set in Awake.
        private static BepInEx.Logging.ManualLogSource patchLog;

        // Set while Player.RaiseSkill runs, so that BoostBypassedSkillGains does not
        // apply the modifier a second time to the gain it passes on.
        private static bool inPlayerRaiseSkill = false;

        // --- Bifrost carries what it is given -----------------------------------------
        //
        // IsTeleportable decides whether a portal will take you; with Bifrost active the
        // answer is always yes.
        [HarmonyPatch(typeof(Humanoid), "IsTeleportable", new Type[] { typeof(bool) })]
        private static class BifrostCarriesAnything
        {
            // A postfix, so the game's own answer is computed first and only overridden here.
            private static void Postfix(Humanoid __instance, ref bool __result)
            {
                // It only ever turns a refusal into a yes; a portal that already allows you is
                // left as it is.
                if (!__result && __instance.GetSEMan().HaveStatusEffect(Effect.Bifrost))
                {
                    __result = true;
                }
            }
        }

        // --- Mimir keeps what you learned ---------------------------------------------
        //
        // Skills.OnDeath is where the skill loss happens; while Mead of Mimir is active
        // it does not run at all.
        [HarmonyPatch(typeof(Skills), "OnDeath")]
        private static class MimirKeepsWhatYouLearned
        {
            private static bool Prefix(Player ___m_player)
            {
                // Returning false skips Skills.OnDeath entirely, so nothing it does on death
                // happens while Mimir is active. With no player, the original always runs.
                return ___m_player == null || !___m_player.GetSEMan().HaveStatusEffect(Effect.Mimir);
            }
        }

        // --- Comforts of Home and Hearthfire ------------------------------------------
        //
        // Comforts of Home is never added itself: it plays its start effects and gives
        // the game's own Rested effect the configured time from now. Hearthfire dries
        // you off when drunk and refuses Wet for as long as it lasts.
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect",
            new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class ComfortsAndHearthfire
        {
            private static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result,
                Character ___m_character)
            {
                Character character = ___m_character;
                if (statusEffect == null)
                {
                    // A null effect goes straight to the game's own method untouched.
                    return true;
                }
                int hash = statusEffect.NameHash();
                if (hash == Effect.Comforts)
                {
                    if (character != null)
                    {
                        statusEffect.m_startEffects.Create(character.transform.position, character.transform.rotation,
                            character.transform);
                    }
                    // Uses the existing Rested if there is one, so drinking while rested only
                    // resets its clock and does not stack a second one.
                    StatusEffect rested = __instance.GetStatusEffect(SEMan.s_statusEffectRested) ??
                                          __instance.AddStatusEffect(SEMan.s_statusEffectRested, true);
                    if (rested != null)
                    {
                        // Rested is given exactly the configured time from now, whatever it had
                        // left. With m_ttl 600 and 200 remaining, elapsed is 400 and m_ttl becomes
                        // 400 + 600 = 1000, which leaves 600. A Rested with more than
                        // comfortsSeconds left is cut back to it.
                        float elapsed = rested.m_ttl - rested.GetRemaningTime();
                        rested.m_ttl = elapsed + comfortsSeconds;
                    }
                    __result = rested;
                    // Returning false skips the original, so the Comforts effect itself is never
                    // put on the character. The caller gets the Rested effect back instead.
                    return false;
                }
                if (hash == Effect.Hearthfire)
                {
                    // Drying happens before Hearthfire is added, and the original still runs
                    // (true), so Hearthfire itself is applied normally.
                    __instance.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    return true;
                }
                // While Hearthfire is on, Wet is refused outright. The caller gets null, as if
                // nothing had been added.
                if (hash == SEMan.s_statusEffectWet && __instance.HaveStatusEffect(Effect.Hearthfire))
                {
                    __result = null;
                    return false;
                }
                return true;
            }
        }

        // --- Debug-only instrumentation ---------------------------------------------
        //
        // Logs the game's own numbers, so whether a change is having the effect it claims
        // can be read rather than taken on trust. Both are off by default.

        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        private static class LogSkillGain
        {
            private static void Prefix(Player __instance, Skills.SkillType skill, float value)
            {
                // This is set before the logging check so that BoostBypassedSkillGains sees it
                // even with logging off. Otherwise every player skill gain would be multiplied
                // twice.
                inPlayerRaiseSkill = true;
                if (!logGains || skill == Skills.SkillType.None)
                {
                    return;
                }
                // Reported from the game's own modifier rather than guessed at: this is
                // SEMan.ModifyRaiseSkill applied to the same value.
                float modifier = 1f;
                // This gives the same number the game multiplies by. The original then applies it
                // itself, so only the log uses it here.
                __instance.GetSEMan().ModifyRaiseSkill(skill, ref modifier);
                patchLog.LogInfo($"skill {skill}: {value:0.###} x{modifier:0.##} " +
                                 $"= {value * modifier:0.###}");
            }

            // A Finalizer runs even when the original throws, so the flag is always
            // cleared when the outer call ends.
            private static void Finalizer()
            {
                // Clearing here is what ends the bypass-skip window; without it, no later
                // Skills.RaiseSkill call would ever be boosted.
                inPlayerRaiseSkill = false;
            }
        }

        // Skill gains that reach Skills.RaiseSkill without going through
        // Player.RaiseSkill miss the game's own modifier; this applies it to them.
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class BoostBypassedSkillGains
        {
            private static void Prefix(Player ___m_player, Skills.SkillType skillType, ref float factor)
            {
                // Gains that come through Player.RaiseSkill were already modified there. Skills
                // with no player behind them, or SkillType.None, are passed on as they are.
                if (inPlayerRaiseSkill || ___m_player == null || skillType == Skills.SkillType.None)
                {
                    return;
                }
                float modifier = 1f;
                ___m_player.GetSEMan().ModifyRaiseSkill(skillType, ref modifier);
                // The modifier starts at 1 and the effects add to it. With SkillGainBonus at 2, a
                // factor of 0.5 becomes 0.5 × 3 = 1.5.
                float boosted = factor * modifier;
                if (logGains)
                {
                    patchLog.LogInfo($"skill {skillType}: {factor:0.###} x{modifier:0.##} " +
                                     $"= {boosted:0.###}   (side door)");
                }
                factor = boosted;
            }
        }

        // Logs each noise the local player makes, with how far it carries after
        // modifiers.
        [HarmonyPatch(typeof(Character), "AddNoise")]
        private static class LogNoiseRange
        {
            private static void Postfix(Character __instance, float range)
            {
                // Only the local player's noises are logged; other characters are ignored.
                if (!logNoiseOn || __instance != Player.m_localPlayer)
                {
                    return;
                }
                // Only changes the label; the range shown is the game's own.
                bool immune = __instance.GetSEMan().HaveStatusEffect(Effect.SoftTread);
                patchLog.LogInfo($"noise: made {range:0.#} -> carries " +
                                 $"{__instance.GetNoiseRange():0.#}" +
                                 (immune ? "   (Soft Tread active)" : string.Empty));
            }
        }

        // --- Utility cooldown -------------------------------------------------------

        [HarmonyPatch(typeof(StatusEffect), "Stop")]
        private static class UtilityCooldown
        {
            private static void Postfix(StatusEffect __instance)
            {
                // Only when it has run its full time.
                if (!__instance.IsDone())
                {
                    return;
                }
                // Only Kvasir, Soft Tread, Mimir and Bifrost start the cooldown. Hearthfire is not
                // in the list, and Comforts is never added, so neither does.
                if (Array.IndexOf(Effect.Utility, __instance.NameHash()) < 0)
                {
                    return;
                }
                Character user = __instance.m_character;
                if (user != null)
                {
                    // Added by name hash, so the cooldown effect has to be registered under
                    // exactly "SMR_Potion_Cooldown".
                    user.GetSEMan().AddStatusEffect(Effect.Cooldown, true);
                }
            }
        }
    }
}
