// Stand-in for the game's characters (Character, Humanoid, Player) and their items (Inventory,
// ItemDrop, HitData): health that damage really lowers, plain state flags the host sets, a status
// effect manager per character, equipment, custom data, and the local player's frame update that
// works out the environment effects (Wet, Cold, Freezing, CampFire, Resting) from the weather, the
// heat areas and the cover around the player.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxHealth = 100f;

    // Plain state the host sets; the game methods below read them.
    public bool m_dead;
    public bool m_swimming;
    public bool m_inInterior;
    public bool m_sitting;
    public bool m_sensed;
    public bool m_inAttack;
    public bool m_running;
    public bool m_teleporting;

    /// <summary>Host-readable: the total damage taken.</summary>
    public float m_totalDamageTaken;
    public int m_hitCount;

    /// <summary>Host-readable: every message shown to this character, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public float GetHealth()
    {
        return m_health;
    }

    /// <summary>
    /// Lowers health by the hit's damage (halved for Resistant, quartered for VeryResistant),
    /// records the hit, and kills the character at 0 health.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (hit == null || IsDead())
        {
            return;
        }
        float factor = mod switch
        {
            HitData.DamageModifier.Resistant => 0.5f,
            HitData.DamageModifier.VeryResistant => 0.25f,
            _ => 1f,
        };
        float damage = Mathf.Max(0f, hit.GetTotalDamage() * factor);
        m_hitCount++;
        m_totalDamageTaken += damage;
        m_health = Mathf.Max(0f, m_health - damage);
        if (m_health <= 0f)
        {
            OnDeath();
        }
    }

    public virtual void OnDeath()
    {
        m_dead = true;
        m_health = 0f;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public bool InInterior()
    {
        return m_inInterior;
    }

    public bool IsSitting()
    {
        return m_sitting;
    }

    public bool IsSensed()
    {
        return m_sensed;
    }

    public bool InAttack()
    {
        return m_inAttack;
    }

    public bool IsRunning()
    {
        return m_running;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
    }

    /// <summary>Host-readable: the last message shown, or null.</summary>
    public string GetLastMessage()
    {
        return m_messages.Count > 0 ? m_messages[m_messages.Count - 1] : null;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    public ItemDrop.ItemData RightItem => m_rightItem;

    public ItemDrop.ItemData LeftItem => m_leftItem;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>
    /// Host API: puts the item in the inventory (if not there) and equips it. A torch goes to the
    /// right hand (a shield-hand torch can be set with <paramref name="leftHand"/>).
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool leftHand = false)
    {
        if (item == null)
        {
            return false;
        }
        if (!m_inventory.ContainsItem(item))
        {
            m_inventory.AddItem(item);
        }
        item.m_equipped = true;
        if (item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
        {
            if (leftHand)
            {
                m_leftItem = item;
            }
            else
            {
                m_rightItem = item;
            }
        }
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Transform m_eye;
    public string m_playerName = "Viking";

    // Plain state the host sets.
    public bool m_inBed;
    public bool m_sleeping;

    /// <summary>How much of the sky and sides must be covered (with a roof) to count as shelter.</summary>
    public float m_shelterCoverThreshold = 0.8f;

    protected override void Awake()
    {
        base.Awake();
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        m_eye = eye.transform;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(m_localPlayer, this))
        {
            m_localPlayer = null;
        }
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    /// <summary>The player has appeared in the world; the first one spawned becomes the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
        }
        m_dead = false;
        m_teleporting = false;
        if (m_health <= 0f)
        {
            m_health = m_maxHealth;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        base.OnDeath();
        m_seman.RemoveAllStatusEffects(true);
        m_sleeping = false;
        m_inBed = false;
    }

    /// <summary>Writes the player's name, health and custom data to the package.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_playerName ?? "");
        pkg.Write(m_health);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value ?? "");
        }
    }

    /// <summary>Host API: reads back what Save wrote (replacing the custom data).</summary>
    public void Load(ZPackage pkg)
    {
        m_playerName = pkg.ReadString();
        m_health = pkg.ReadSingle();
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateEnvStatusEffects(dt);
        m_seman.Update(dt);
    }

    /// <summary>
    /// Works out the environment effects: CampFire inside a heat area, Wet in wet weather without
    /// shelter or while swimming, Freezing/Cold in freezing/cold weather away from heat, and Resting
    /// when sheltered, calm and near a fire.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvStatusEffects(float dt)
    {
        Vector3 position = transform.position;
        bool nearFire = EffectArea.IsPointInsideArea(position, EffectArea.Type.Heat, 1f) != null;
        if (nearFire)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectCampFire, true);
        }
        else
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectCampFire, true);
        }

        bool sheltered = InShelter();
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        bool wetWeather = env != null && env.m_isWet && !sheltered && !InInterior();
        if (IsSwimming() || wetWeather)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        }

        bool freezing = env != null && env.m_isFreezing && !nearFire && !sheltered && !InInterior();
        bool cold = !freezing && env != null && (env.m_isCold || env.m_isFreezing) && !nearFire && !InInterior();
        if (freezing)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectFreezing);
        }
        else
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
        }
        if (cold)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectCold);
        }
        else
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
        }

        // Resting needs shelter and calm (left operand) and a fire (right operand, a plain local).
        bool calm = sheltered && !IsSensed() && !m_seman.HaveStatusEffect(SEMan.s_statusEffectBurning);
        bool resting = calm & nearFire;
        if (resting)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectResting);
        }
        else
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting, true);
        }
    }

    /// <summary>Sheltered: a roof overhead and most rays around the upper body blocked.</summary>
    public bool InShelter()
    {
        Cover.GetCoverForPoint(transform.position + Vector3.up, out float cover, out bool underRoof);
        return underRoof && cover >= m_shelterCoverThreshold;
    }

    public bool InBed()
    {
        return m_inBed;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }

    /// <summary>Places the piece at the position (the host builds it first), as made by this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (piece == null)
        {
            return false;
        }
        piece.transform.position = position;
        piece.transform.rotation = rotation;
        piece.SetCreator(GetPlayerID());
        piece.OnPlaced();
        return true;
    }

    /// <summary>Moves the player at once; refused while dead or already teleporting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsDead() || IsTeleporting())
        {
            return false;
        }
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public long GetPlayerID()
    {
        return GetInstanceID();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item)
    {
        if (item != null)
        {
            m_inventory.Add(item);
        }
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var equipped = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_equipped)
            {
                equipped.Add(item);
            }
        }
        return equipped;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;

        public enum ItemType
        {
            None = 0,
            OneHandedWeapon = 3,
            Helmet = 6,
            Chest = 7,
            Legs = 11,
            Torch = 15,
            Shoulder = 17,
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;

    public float GetTotalDamage()
    {
        return m_damage.m_damage;
    }

    public struct DamageTypes
    {
        public float m_damage;
    }

    public enum DamageModifier
    {
        Normal = 0,
        Resistant = 1,
        VeryResistant = 5,
    }

    public enum DamageType
    {
        Frost = 64,
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public enum HitType
    {
        Undefined = 0,
        PlayerHit = 1,
    }
}
