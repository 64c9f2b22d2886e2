// Stand-in for the game Valheim, which is not rebuilt here: plain classes whose answers are computed from their
// own state, so that the plug-in's patches have something to change. Harmony binds the patches by name, so the
// parameter and field names that the patches use are kept, and each patched method has one overload.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic, unlike string.GetHashCode: the same string always gives the same int.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text)
            {
                // The game computes this hash another way, hashing even and odd characters
                // separately and combining the two, so the values here differ from the game's;
                // compare only hashes made by this method.
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// Localize in this stub translates a text only when the whole of it is a single $token,
    /// whereas the game's Localize also replaces each $token inside a longer text.
    /// </summary>
    public void AddWord(string key, string text) => m_translations[key] = text;

    // "$token" reads as its text; anything else as itself.
    public string Localize(string text) =>
        text != null && text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out string word) ? word : text;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    // The vanilla prefabs that the mod names.
    private void Awake()
    {
        instance = this;
        foreach (string item in new[]
                 {
                     "MeadBaseTasty", "Honey", "Thistle", "YmirRemains", "WitheredBone", "Ectoplasm", "GreydwarfEye",
                     "Thunderstone", "Feathers", "TrollHide", "Coal", "TrophySurtling", "Mushroom", "FishRaw", "CopperOre"
                 })
        {
            var prefab = new GameObject(item);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + item.ToLowerInvariant();
            shared.m_teleportable = item != "CopperOre";
            m_items.Add(prefab);
        }
        m_StatusEffects.Add(new SE_Rested
            { name = "Rested", m_name = "$se_rested", m_ttl = 480f, m_icon = new Sprite { name = "Rested" } });
        m_StatusEffects.Add(new StatusEffect { name = "Wet", m_name = "$se_wet", m_ttl = 120f });
        new GameObject("fermenter").AddComponent<Fermenter>();
        new GameObject("piece_MeadCauldron").AddComponent<CraftingStation>();
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_consumeStatusEffect;
            public bool m_teleportable = true;
        }
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

// Visual effects: nothing is shown here.
[Serializable]
public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent)
    {
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public EffectList m_startEffects = new EffectList();

    public int NameHash() => name.GetStableHashCode();

    public float GetRemaningTime() => m_ttl - m_time;

    // A ttl that has run out; an effect with none lasts until it is removed.
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    // Its stop effects would play here: nothing is shown.
    public void Stop()
    {
    }

    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
    }

    public virtual void ModifyNoise(float baseNoise, ref float noise)
    {
    }
}

public class SE_Stats : StatusEffect
{
    public float m_raiseSkillModifier;
    public float m_noiseModifier;

    public override void ModifyRaiseSkill(Skills.SkillType skill, ref float value) => value += m_raiseSkillModifier;

    public override void ModifyNoise(float baseNoise, ref float noise) => noise += baseNoise * m_noiseModifier;
}

public class SE_Rested : SE_Stats
{
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    // A copy set up for this character, or the one it has already, its clock reset when resetTime is set.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0,
        float skillLevel = 0f, short source = 0)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            have.m_time = resetTime ? 0f : have.m_time;
            return have;
        }
        StatusEffect added = UnityEngine.Object.Instantiate(statusEffect);
        added.m_character = m_character;
        added.m_time = 0f;
        m_statusEffects.Add(added);
        return added;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false) =>
        AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime);

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null)
        {
            return false;
        }
        m_statusEffects.Remove(effect);
        effect.Stop();
        return true;
    }

    public void ModifyRaiseSkill(Skills.SkillType skill, ref float value)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyRaiseSkill(skill, ref value);
        }
    }

    public void ModifyNoise(float baseNoise, ref float noise)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.ModifyNoise(baseNoise, ref noise);
        }
    }

    // Time passes: an effect that is done is removed and stopped.
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.m_time += dt;
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
                effect.Stop();
            }
        }
    }
}

public class Character : MonoBehaviour
{
    private SEMan m_seman;
    private float m_noiseRange;

    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this));

    public void AddNoise(float range)
    {
        float noise = range;
        GetSEMan().ModifyNoise(range, ref noise);
        m_noiseRange = Math.Max(noise, 0f);
    }

    public float GetNoiseRange() => m_noiseRange;
}

public class Humanoid : Character
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    // A portal refuses whoever carries an item that it does not take.
    public bool IsTeleportable(bool showMessage) => m_inventory.All(i => i.m_shared.m_teleportable);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private Skills m_skills;

    public Skills GetSkills() => m_skills ?? (m_skills = new Skills(this));

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        float modifier = 1f;
        GetSEMan().ModifyRaiseSkill(skill, ref modifier);
        GetSkills().RaiseSkill(skill, value * modifier);
    }
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Axes
    }

    private readonly Player m_player;
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public Skills(Player player)
    {
        m_player = player;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f) => m_levels[skillType] = GetSkillLevel(skillType) + factor;

    // Death costs part of every skill.
    public void OnDeath()
    {
        foreach (SkillType skill in m_levels.Keys.ToList())
        {
            m_levels[skill] *= 0.95f;
        }
    }

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;
}
