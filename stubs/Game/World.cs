// Stand-in for the game's world classes: maps, crates (NetworkPhysicsObject), breakable objects (DamagableEvent,
// Destructible) and held items.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The root of a loaded map.</summary>
public class Map : MonoBehaviour
{
}

/// <summary>A loaded map as the map manager keeps it.</summary>
public class MapWrapper
{
    public Map Map;
}

public class MapManager : MonoBehaviour
{
    public static MapManager instance;
    public MapWrapper currentMap;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>A networked physics crate (needs a Rigidbody2D): bullets and walking players push it, and it hurts players it hits.</summary>
public class NetworkPhysicsObject : MonoBehaviour
{
    /// <summary>Force of a walking player's push.</summary>
    private const float PushForce = 50f;

    /// <summary>A bullet's push: the force acts on the body for one physics step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletPush(Vector2 force, Vector2 localPoint, CharacterData asker)
    {
        Rigidbody2D body = GetComponent<Rigidbody2D>();
        if (body) body.velocity += force * Time.fixedDeltaTime / body.mass;
    }

    /// <summary>A player walking into the crate pushes it along their move direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Push(CharacterData data)
    {
        Rigidbody2D body = GetComponent<Rigidbody2D>();
        if (body && data && data.input) body.velocity += (Vector2)data.input.direction * PushForce * Time.fixedDeltaTime / body.mass;
    }

    /// <summary>A collision with a player (the other party of the host's collision message) hurts that player.</summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        CharacterData player = collision.gameObject ? collision.gameObject.GetComponentInParent<CharacterData>() : null;
        if (player) OnPlayerCollision(collision.relativeVelocity, player);
    }

    /// <summary>The crate hit a player at the collision's relative velocity: the damage is that momentum, with no attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerCollision(Vector2 collision, CharacterData player)
    {
        Rigidbody2D body = GetComponent<Rigidbody2D>();
        if (!body || !player || !player.healthHandler) return;
        player.healthHandler.CallTakeDamage(collision * body.mass, player.transform.position);
    }
}

/// <summary>Something in the world that takes damage.</summary>
public abstract class Damagable : MonoBehaviour
{
}

/// <summary>A breakable object with health: it dies (and is deactivated) when its health runs out.</summary>
public class DamagableEvent : Damagable
{
    public float health = 100f;
    public bool dead;
    public bool disabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null)
    {
        if (dead || disabled) return;
        health -= damage.magnitude;
        if (health <= 0f) Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die()
    {
        if (dead) return;
        dead = true;
        gameObject.SetActive(false);
    }
}

/// <summary>An object that breaks (is deactivated) under a hit of at least threshold.</summary>
public class Destructible : Damagable
{
    public float threshold = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon, Player damagingPlayer, bool lethal, bool ignoreBlock)
    {
        if (damage.magnitude >= threshold) gameObject.SetActive(false);
    }
}

/// <summary>An item a player can hold.</summary>
public class Holdable : MonoBehaviour
{
}
