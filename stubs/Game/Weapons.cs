// Stand-in for the game's weapon classes: Gun (bullet set-up), GunAmmo, ProjectileHit (bullet hits), the spawn
// lists, MoveTransform, Block, WeaponHandler, the raycast bullet parts, SpawnedAttack and SpawnObjects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>What a gun fires: the projectile prefab.</summary>
[Serializable]
public class ProjectilesToSpawn
{
    public GameObject objectToSpawn;
}

/// <summary>Card effects of a gun: an effect spawned where a bullet hits, and an object added to each bullet.</summary>
[Serializable]
public class ObjectsToSpawn
{
    public GameObject effect;
    public GameObject AddToProjectile;
}

/// <summary>A gun, or a card's changes to one (multipliers default to 1).</summary>
public class Gun : MonoBehaviour
{
    public Player player;
    public float damage = 1f;
    public float bulletDamageMultiplier = 1f;
    /// <summary>Extra damage as a fraction of the victim's maximum health.</summary>
    public float percentageDamage;
    public float projectileSpeed = 1f;
    public float projectielSimulatonSpeed = 1f;
    public int reflects;
    public int ammo;
    public float reloadTime = 1f;
    public float reloadTimeAdd;
    public bool lockGunToDefault;
    public float defaultCooldown = 0.3f;
    public float attackSpeed = 0.3f;
    public float attackSpeedMultiplier = 1f;
    public int numberOfProjectiles = 1;
    public Color projectileColor = Color.black;
    public ProjectilesToSpawn[] projectiles = new ProjectilesToSpawn[0];
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];

    /// <summary>
    /// Sets up a fired bullet: its ProjectileHit gets this gun's player, object, damage multipliers and colour, its
    /// SpawnedAttack names the player, and each card's AddToProjectile object is copied onto it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet)
    {
        ProjectileHit hit = bullet.GetComponent<ProjectileHit>();
        if (hit)
        {
            hit.ownPlayer = player;
            hit.ownWeapon = gameObject;
            hit.damage *= damage * bulletDamageMultiplier;
            if (projectileColor != Color.black) hit.projectileColor = projectileColor;
        }
        SpawnedAttack attack = bullet.GetComponent<SpawnedAttack>();
        if (!attack) attack = bullet.AddComponent<SpawnedAttack>();
        attack.spawner = player;
        foreach (ObjectsToSpawn spawn in objectsToSpawn)
        {
            if (spawn == null || !spawn.AddToProjectile) continue;
            GameObject added = Instantiate(spawn.AddToProjectile);
            added.transform.parent = bullet.transform;
            added.transform.localPosition = Vector3.zero;
        }
    }
}

/// <summary>A gun's magazine.</summary>
public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3;
    public float reloadTime = 2f;
    public float reloadTimeAdd;
    public float reloadTimeMultiplier = 1f;
}

/// <summary>A bullet's hit: who fired it, from what, its damage and colour.</summary>
public class ProjectileHit : MonoBehaviour
{
    public Player ownPlayer;
    public GameObject ownWeapon;
    public float damage = 55f;
    public Color projectileColor = Color.black;

    /// <summary>Unless blocked, hurts the player behind viewID with damage along the bullet's flight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false)
    {
        if (wasBlocked || viewID < 0) return;
        PhotonView view = PhotonNetwork.GetPhotonView(viewID);
        HealthHandler health = view ? view.GetComponent<HealthHandler>() : null;
        if (!health) return;
        Vector2 direction = vel.sqrMagnitude > 0f ? vel.normalized : -hitNormal;
        health.CallTakeDamage(direction * damage, hitPoint, ownWeapon, ownPlayer);
    }
}

/// <summary>A projectile's motion: local force scaled by the gun's speed, plus world force.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 localForce;
    public Vector3 worldForce;
    public float multiplier = 1f;
}

/// <summary>A player's block, or a card's changes to it.</summary>
public class Block : MonoBehaviour
{
    private const float BlockTime = 0.3f;
    public float cooldown = 4f;
    public float cdAdd;
    public float cdMultiplier = 1f;
    public int additionalBlocks;
    public float healing;
    public float forceToAdd;
    public float forceToAddUp;
    public bool autoBlock;
    public List<GameObject> objectsToSpawn = new List<GameObject>();
    private float blockedAt = float.NegativeInfinity;
    private float readyAt;

    public float Cooldown()
    {
        return (cooldown + cdAdd) * cdMultiplier;
    }

    public bool IsBlocking()
    {
        return Time.time - blockedAt < BlockTime;
    }

    /// <summary>Blocks for a moment if the cooldown has passed.</summary>
    public void TryBlock()
    {
        if (Time.time < readyAt) return;
        blockedAt = Time.time;
        readyAt = Time.time + Cooldown();
    }
}

/// <summary>Holds the player's gun (found among its children).</summary>
public class WeaponHandler : MonoBehaviour
{
    public Gun gun;

    private void Awake()
    {
        if (!gun) gun = GetComponentInChildren<Gun>();
    }
}

/// <summary>The trail of a raycast bullet: its live size and the size cards add.</summary>
public class RayCastTrail : MonoBehaviour
{
    public float size;
    public float extraSize;
}

/// <summary>Marks a raycast bullet part that scales with the hit.</summary>
public class RaycastSetScale : MonoBehaviour
{
}

/// <summary>Marks a raycast bullet part that points along the shot.</summary>
public class RaycastForward : MonoBehaviour
{
}

/// <summary>Names the player whose attack spawned this object.</summary>
public class SpawnedAttack : MonoBehaviour
{
    public Player spawner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopySpawnedAttackTo(GameObject to)
    {
        SpawnedAttack copy = to.GetComponent<SpawnedAttack>();
        if (!copy) copy = to.AddComponent<SpawnedAttack>();
        copy.spawner = spawner;
    }
}

/// <summary>Spawns copies of its objects where it stands when it starts.</summary>
public class SpawnObjects : MonoBehaviour
{
    public GameObject[] objectToSpawn = new GameObject[0];

    private void Start()
    {
        foreach (GameObject prefab in objectToSpawn)
        {
            if (prefab) ConfigureObject(Instantiate(prefab));
        }
    }

    /// <summary>Places a spawned object here and passes on this attack's spawner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigureObject(GameObject go)
    {
        go.transform.position = transform.position;
        SpawnedAttack attack = GetComponent<SpawnedAttack>();
        if (attack) attack.CopySpawnedAttackTo(go);
    }
}
