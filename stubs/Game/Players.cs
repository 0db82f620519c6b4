// Stand-in for the game's player classes: Player, CharacterData, HealthHandler (damage, death, revive, heal,
// knockback), GeneralInput, PlayerActions, CharacterStatModifiers, PlayerManager, OutOfBoundsHandler and the
// face item equipper. A host builds a player by adding these components to one object.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using Photon.Pun;
using UnityEngine;

/// <summary>The colours a player is drawn with.</summary>
public class PlayerSkin
{
    public Color color;
}

/// <summary>A player. It joins PlayerManager.instance on Awake, taking the next playerID and that team.</summary>
public class Player : MonoBehaviour
{
    private static readonly PlayerSkin[] Skins =
    {
        new PlayerSkin { color = new Color(1f, 0.55f, 0.2f) },
        new PlayerSkin { color = new Color(0.25f, 0.55f, 1f) },
        new PlayerSkin { color = new Color(0.35f, 0.85f, 0.3f) },
        new PlayerSkin { color = new Color(0.8f, 0.35f, 0.9f) }
    };

    public int playerID;
    public int teamID;
    public CharacterData data;

    private void Awake()
    {
        data = GetComponent<CharacterData>();
        PlayerManager manager = PlayerManager.instance;
        if (manager == null || manager.players.Contains(this)) return;
        playerID = teamID = manager.players.Count;
        manager.players.Add(this);
    }

    private void OnDestroy()
    {
        if (PlayerManager.instance != null) PlayerManager.instance.players.Remove(this);
    }

    public PlayerSkin GetTeamColors()
    {
        return Skins[Mathf.Abs(teamID) % Skins.Length];
    }
}

/// <summary>A player's state. Awake wires the player's parts from its own object and children, so add it last.</summary>
public class CharacterData : MonoBehaviour
{
    public Player player;
    public PhotonView view;
    public HealthHandler healthHandler;
    public Block block;
    public GeneralInput input;
    public CharacterStatModifiers stats;
    public WeaponHandler weaponHandler;
    public PlayerActions playerActions;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public bool isPlaying;
    public List<CardInfo> currentCards = new List<CardInfo>();

    private void Awake()
    {
        player = GetComponent<Player>();
        view = GetComponent<PhotonView>();
        healthHandler = GetComponent<HealthHandler>();
        block = GetComponentInChildren<Block>();
        input = GetComponent<GeneralInput>();
        stats = GetComponent<CharacterStatModifiers>();
        weaponHandler = GetComponentInChildren<WeaponHandler>();
        if (playerActions == null) playerActions = new PlayerActions();
        if (player) player.data = this;
        if (player && weaponHandler && weaponHandler.gun) weaponHandler.gun.player = player;
    }
}

/// <summary>A player's health: damage, death, respawn, revive, healing and knockback.</summary>
public class HealthHandler : MonoBehaviour
{
    public bool isRespawning;
    /// <summary>Health regained per second.</summary>
    public float regeneration;
    public SpriteRenderer hpSprite;
    private Vector3 startHealthSpriteScale;

    private void Awake()
    {
        if (!hpSprite) hpSprite = GetComponentInChildren<SpriteRenderer>();
        if (hpSprite) startHealthSpriteScale = hpSprite.transform.localScale;
    }

    private void Update()
    {
        if (regeneration > 0f) Heal(regeneration * Time.deltaTime);
    }

    /// <summary>The networked entry: every client applies the hit through DoDamage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        DoDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, lethal);
    }

    /// <summary>Takes damage.magnitude from a live playing player; below zero health the player dies (a non-lethal hit stops at 0).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        CharacterData data = GetComponent<CharacterData>();
        if (data == null || !data.isPlaying || data.dead || isRespawning) return;
        data.health -= damage.magnitude;
        if (!lethal && data.health < 0f) data.health = 0f;
        if (data.health < 0f) RPCA_Die(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection)
    {
        CharacterData data = GetComponent<CharacterData>();
        if (data == null || data.dead) return;
        data.dead = true;
    }

    /// <summary>A death that is followed by a respawn: the player is respawning until revived.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die_Phoenix(Vector2 deathDirection)
    {
        CharacterData data = GetComponent<CharacterData>();
        if (data == null || data.dead) return;
        isRespawning = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive()
    {
        CharacterData data = GetComponent<CharacterData>();
        if (data == null) return;
        data.health = data.maxHealth;
        data.dead = false;
        isRespawning = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float healAmount)
    {
        CharacterData data = GetComponent<CharacterData>();
        if (data == null || data.dead || healAmount <= 0f || data.health >= data.maxHealth) return;
        data.health = Mathf.Min(data.maxHealth, data.health + healAmount);
    }

    /// <summary>
    /// Knockback: the force acts for one physics step on unit mass (on the player's Rigidbody2D if it has one, else
    /// on its position). A blocking player ignores it unless ignoreBlock.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeForce(Vector2 force, bool ignoreBlock = false)
    {
        CharacterData data = GetComponent<CharacterData>();
        if (!ignoreBlock && data != null && data.block && data.block.IsBlocking()) return;
        Vector2 velocity = force * Time.fixedDeltaTime;
        Rigidbody2D body = GetComponent<Rigidbody2D>();
        if (body) body.velocity += velocity / body.mass;
        else transform.position += (Vector3)(velocity * Time.fixedDeltaTime);
    }
}

/// <summary>
/// The player's input state, read each frame for this client's players: from the controller's trigger for a player
/// with a device, else from mouse and keyboard. A remote player's state comes over the network and is left as set.
/// </summary>
public class GeneralInput : MonoBehaviour
{
    public bool shootIsPressed;
    public bool shootWasPressed;
    public bool shootWasReleased;
    public Vector3 direction;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        CharacterData data = GetComponent<CharacterData>();
        if (data == null || data.view == null || !data.view.IsMine) return;
        InputDevice device = data.playerActions != null ? data.playerActions.Device : null;
        bool shoot = device != null ? device.ShootHeld : Input.GetMouseButton(0);
        shootWasPressed = shoot && !shootIsPressed;
        shootWasReleased = !shoot && shootIsPressed;
        shootIsPressed = shoot;
        direction = device == null ? new Vector3(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S), 0f) : Vector3.zero;
    }

    private static float Axis(KeyCode positive, KeyCode negative)
    {
        return (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);
    }
}

/// <summary>The player's bound actions.</summary>
public class PlayerActions : PlayerActionSet
{
}

/// <summary>Stat changes of a card, or a player's totals: health is a multiplier, regen in health per second.</summary>
public class CharacterStatModifiers : MonoBehaviour
{
    public float health = 1f;
    public float lifeSteal;
    public float regen;
    public GameObject AddObjectToPlayer;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Destroys every player object and empties the list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePlayers()
    {
        foreach (Player player in players.ToArray())
        {
            if (player) Destroy(player.gameObject);
        }
        players.Clear();
    }
}

/// <summary>Warns a player who left the map; the out-of-bounds damage that follows has no attacker.</summary>
public class OutOfBoundsHandler : MonoBehaviour
{
    private CharacterData data;
    /// <summary>Where the warning was last shown, and until when it shows.</summary>
    public Vector2 warningPosition;
    public float warningUntil;

    private void Awake()
    {
        data = GetComponentInParent<CharacterData>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DisplayOutOfBounds(Vector2 position)
    {
        if (!data) data = GetComponentInParent<CharacterData>();
        warningPosition = position;
        warningUntil = Time.time + 0.5f;
    }
}

public enum CharacterItemType
{
    Eyes,
    Mouth,
    Detail
}

/// <summary>A face item: its sprite, offset and scale.</summary>
public class CharacterItem : MonoBehaviour
{
    public Sprite sprite;
    public Vector2 offset;
    public float scale = 1f;
}

/// <summary>Puts face items on a player: a copy of the item goes under itemParent, replacing the item in the same slot.</summary>
public class CharacterCreatorItemEquipper : MonoBehaviour
{
    public Transform itemParent;
    public float scaleM = 1f;
    private readonly Dictionary<string, GameObject> equipped = new Dictionary<string, GameObject>();

    private void Awake()
    {
        if (!itemParent) itemParent = transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Equip(CharacterItem newSprite, CharacterItemType itemType, Vector2 offset = default, int slotNr = 0)
    {
        string slot = itemType + ":" + slotNr;
        GameObject old;
        if (equipped.TryGetValue(slot, out old) && old) Destroy(old);
        equipped.Remove(slot);
        if (!newSprite) return;
        GameObject item = Instantiate(newSprite.gameObject);
        item.transform.parent = itemParent;
        item.transform.localPosition = (Vector3)((newSprite.offset + offset) * scaleM);
        item.transform.localScale = Vector3.one * (newSprite.scale * scaleM);
        equipped[slot] = item;
    }
}
