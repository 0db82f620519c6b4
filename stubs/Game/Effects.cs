// Stand-in for the game's damaging effects: DamageOverTime, DamageBox, Explosion, LineRangeEffect, Saw,
// DealDamageToPlayer, BeamAttack and RayHitPoison. Each hurts players the plain way, through CallTakeDamage
// (or DoDamage for damage over time).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Shared lookups of the effects.</summary>
internal static class Reach
{
    /// <summary>Health handlers of live players within range of a point.</summary>
    internal static List<HealthHandler> PlayersNear(Vector2 point, float range)
    {
        List<HealthHandler> found = new List<HealthHandler>();
        if (PlayerManager.instance == null) return found;
        foreach (Player player in PlayerManager.instance.players)
        {
            if (player && player.data && !player.data.dead && player.data.healthHandler && Vector2.Distance(player.transform.position, point) <= range) found.Add(player.data.healthHandler);
        }
        return found;
    }

    /// <summary>The unit direction from one point to another (up when they meet).</summary>
    internal static Vector2 Away(Vector2 from, Vector2 to)
    {
        Vector2 step = to - from;
        return step.sqrMagnitude > 1e-8f ? step.normalized : new Vector2(0f, 1f);
    }

    internal static Player Spawner(Component source)
    {
        SpawnedAttack attack = source.GetComponentInParent<SpawnedAttack>();
        return attack ? attack.spawner : null;
    }

    /// <summary>Hurts (and pushes) every player but the attacker within range, per second of this frame.</summary>
    internal static void HurtAround(Component source, float range, float damagePerSecond, float forcePerSecond, Player attacker)
    {
        Vector2 center = source.transform.position;
        foreach (HealthHandler health in PlayersNear(center, range))
        {
            if (attacker && health.gameObject == attacker.gameObject) continue;
            Vector2 away = Away(center, health.transform.position);
            if (damagePerSecond > 0f) health.CallTakeDamage(away * damagePerSecond * Time.deltaTime, health.transform.position, source.gameObject, attacker);
            if (forcePerSecond != 0f) health.CallTakeForce(away * forcePerSecond * Time.deltaTime);
        }
    }
}

/// <summary>Damage spread over time on the player it sits on.</summary>
public class DamageOverTime : MonoBehaviour
{
    /// <summary>Deals damage in equal parts, one after each interval, until time is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoDamageOverTime(Vector2 damage, Vector2 position, float time, float interval, Color color, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        HealthHandler health = GetComponent<HealthHandler>();
        int ticks = Mathf.Max(1, Mathf.RoundToInt(time / Mathf.Max(0.01f, interval)));
        for (int i = 0; i < ticks; i++)
        {
            yield return new WaitForSeconds(interval);
            if (health) health.DoDamage(damage / ticks, position, color, damagingWeapon, damagingPlayer, lethal);
        }
    }
}

/// <summary>A hurting surface: hurts the player it touches, crediting the attack's spawner if any.</summary>
public class DamageBox : MonoBehaviour
{
    public float damage = 25f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(GameObject other)
    {
        HealthHandler health = other ? other.GetComponentInParent<HealthHandler>() : null;
        if (!health) return;
        health.CallTakeDamage(Reach.Away(transform.position, health.transform.position) * damage, health.transform.position, gameObject, Reach.Spawner(this));
    }
}

/// <summary>A blast: pushes bodies and hurts and pushes players within range (range grows with scale if scaleRadius).</summary>
public class Explosion : MonoBehaviour
{
    public float force = 2000f;
    public float range = 2f;
    public bool scaleRadius = true;
    public float damage = 55f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        Vector2 center = transform.position;
        float radius = range * (scaleRadius ? Mathf.Abs(transform.localScale.x) : 1f);
        List<Rigidbody2D> pushed = new List<Rigidbody2D>();
        foreach (Collider2D collider in Physics2D.OverlapCircleAll(center, radius))
        {
            Rigidbody2D body = collider.attachedRigidbody;
            if (!body || pushed.Contains(body) || collider.GetComponentInParent<Player>()) continue;
            pushed.Add(body);
            if ((body.position - center).sqrMagnitude > 1e-4f) body.velocity += Reach.Away(center, body.position) * force * Time.fixedDeltaTime / body.mass;
        }
        Player spawner = Reach.Spawner(this);
        foreach (HealthHandler health in Reach.PlayersNear(center, radius))
        {
            Vector2 away = Reach.Away(center, health.transform.position);
            if (damage > 0f) health.CallTakeDamage(away * damage, health.transform.position, gameObject, spawner);
            if (force != 0f) health.CallTakeForce(away * force);
        }
    }
}

/// <summary>A shockwave: each frame hurts and pushes the players within range.</summary>
public class LineRangeEffect : MonoBehaviour
{
    public float range = 5f;
    public float damage = 20f;
    public float force = 1000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Reach.HurtAround(this, range, damage, force, Reach.Spawner(this));
    }
}

/// <summary>A spinning saw: each frame hurts the players within range, credited to its owner.</summary>
public class Saw : MonoBehaviour
{
    public Player owner;
    public float range = 2f;
    public float damage = 40f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Reach.HurtAround(this, range, damage, 0f, owner);
    }
}

/// <summary>Hurts the player it is attached to, credited to the attack's spawner if any.</summary>
public class DealDamageToPlayer : MonoBehaviour
{
    public float damage = 25f;
    public bool lethal = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Go()
    {
        HealthHandler health = GetComponentInParent<HealthHandler>();
        if (health) health.CallTakeDamage(new Vector2(0f, -damage), health.transform.position, gameObject, Reach.Spawner(this), lethal);
    }
}

/// <summary>A beam: each frame hurts the players within range, credited to the attack's spawner.</summary>
public class BeamAttack : MonoBehaviour
{
    public float range = 3f;
    public float damage = 30f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Reach.HurtAround(this, range, damage, 0f, Reach.Spawner(this));
    }
}

/// <summary>A bullet's poison: the hit player takes the bullet's damage again over time seconds.</summary>
public class RayHitPoison : MonoBehaviour
{
    public float time = 3f;
    public float interval = 0.5f;
    public Color color = new Color(0.4f, 1f, 0.2f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoHitEffect(GameObject hit)
    {
        DamageOverTime dot = hit ? hit.GetComponentInParent<DamageOverTime>() : null;
        ProjectileHit bullet = GetComponentInParent<ProjectileHit>();
        if (!dot || !bullet) return;
        Vector2 damage = Reach.Away(transform.position, dot.transform.position) * bullet.damage;
        dot.StartCoroutine(dot.DoDamageOverTime(damage, dot.transform.position, time, interval, color, gameObject, bullet.ownPlayer));
    }
}
