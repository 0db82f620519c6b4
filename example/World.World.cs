using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SolbeRel.Example
{
    /// <summary>
    /// World objects whose damage the plug-in credits: crates, supports, hazards, blasts and the
    /// example's effect cards. There is no physics step, so the host moves bodies by setting their
    /// velocity and delivers the collisions.
    /// </summary>
    internal static partial class World
    {
        private static readonly NetworkPhysicsObject[] Crates = new NetworkPhysicsObject[2];
        private static GameObject prefabs;

        /// <summary>An object with a box collider under the map.</summary>
        private static GameObject Box(string name, Vector2 at, Vector2 size)
        {
            GameObject go = new GameObject(name);
            go.transform.parent = MapManager.instance.currentMap.Map.transform;
            go.transform.position = at;
            go.AddComponent<BoxCollider2D>().size = size;
            return go;
        }

        /// <summary>A networked crate of mass 1 (a new one, or one of the two the map keeps).</summary>
        internal static NetworkPhysicsObject Crate(int index = -1)
        {
            if (index >= 0 && Crates[index]) return Crates[index];
            GameObject go = Box("Crate", Vector2.zero, Vector2.one);
            go.AddComponent<Rigidbody2D>();
            go.AddComponent<PhotonView>();
            NetworkPhysicsObject crate = go.AddComponent<NetworkPhysicsObject>();
            if (index >= 0) Crates[index] = crate;
            return crate;
        }

        /// <summary>A collision between two objects, delivered to both as the physics engine would.</summary>
        internal static void Collide(Component a, Component b)
        {
            Collider2D first = a.GetComponent<Collider2D>(), second = b.GetComponent<Collider2D>();
            Collision2D toFirst = new Collision2D(second, first), toSecond = new Collision2D(first, second);
            a.SendMessage("OnCollisionEnter2D", toFirst);
            b.SendMessage("OnCollisionEnter2D", toSecond);
        }

        /// <summary>
        /// The map's crate, 1.5 before the victim, is set moving at the speed that hits for the damage:
        /// by the pusher's bullet, walk or blast, or (no pusher) by nothing this client saw. With chain
        /// it first strikes the map's second crate, which takes its speed on. Each stops where it hits.
        /// </summary>
        internal static void CrateHit(Player pusher, Player victim, float damage, string how, bool chain)
        {
            if (!(damage > 0f) || float.IsInfinity(damage)) throw new ArgumentException("the damage must be a number above 0");
            Vector2 to = victim.transform.position;
            Vector2 dir = pusher ? (to - (Vector2)pusher.transform.position).normalized : new Vector2(1f, 0f);
            NetworkPhysicsObject crate = Crate(0);
            Rigidbody2D first = crate.GetComponent<Rigidbody2D>(), last = chain ? Crate(1).GetComponent<Rigidbody2D>() : first;
            first.position = to - dir * (chain ? 3f : 1.5f);
            last.position = to - dir * 1.5f;
            first.velocity = last.velocity = Vector2.zero;
            float speed = damage / first.mass, force = speed * first.mass / Time.fixedDeltaTime;
            if (!pusher) first.velocity = dir * speed;
            else if (how == "bullet") crate.BulletPush(dir * force, Vector2.zero, pusher.data);
            else if (how == "blast") Blast(pusher, first.position - dir * .5f, force, .6f);
            else if (how == "walk")
                while (first.velocity.magnitude < speed)
                {
                    pusher.data.input.direction = dir;
                    crate.Push(pusher.data);
                    Host.Frame();
                }
            else throw new ArgumentException("'" + how + "' is none of bullet, walk, blast");
            Host.Frame();
            if (chain)
            {
                Collide(first, last);
                last.velocity = first.velocity;
                first.velocity = Vector2.zero;
                Host.Frame();
            }
            Collide(last, victim);
            last.velocity = Vector2.zero;
        }

        /// <summary>A blast of the owner's (an Explosion it spawned) that pushes without hurting.</summary>
        internal static void Blast(Player owner, Vector2 at, float force, float range)
        {
            GameObject go = new GameObject("Blast");
            go.transform.position = at;
            go.AddComponent<SpawnedAttack>().spawner = owner;
            Explosion blast = go.AddComponent<Explosion>();
            blast.force = force;
            blast.range = range;
            blast.scaleRadius = false;
            blast.damage = 0f;
            blast.Explode();
            Object.Destroy(go);
        }

        /// <summary>Spikes (a DamageBox nobody owns) under the victim hurt it.</summary>
        internal static void Hazard(Player victim, float damage)
        {
            GameObject spikes = Box("Spikes", victim.transform.position + new Vector3(0f, -1f, 0f), Vector2.one);
            DamageBox box = spikes.AddComponent<DamageBox>();
            box.damage = damage;
            box.Collide(victim.gameObject);
            Object.Destroy(spikes);
        }

        /// <summary>
        /// A crate 3 above the victim is held by a shelf it rests on (a DamagableEvent) or by a joint to
        /// a lamp post (a Destructible). The breaker breaks the support and the crate falls on the victim.
        /// </summary>
        internal static void Break(Player breaker, Player victim, float damage, bool post)
        {
            Vector2 above = (Vector2)victim.transform.position + new Vector2(0f, 3f);
            Rigidbody2D held = Crate().GetComponent<Rigidbody2D>();
            held.position = above;
            GameObject support;
            if (post)
            {
                support = Box("Lamp post", above + new Vector2(2f, -1f), new Vector2(.3f, 4f));
                held.gameObject.AddComponent<Joint2D>().connectedBody = support.AddComponent<Rigidbody2D>();
                support.AddComponent<Destructible>().TakeDamage(new Vector2(0f, -50f), support.transform.position, null, breaker, false, false);
            }
            else
            {
                support = Box("Shelf", above - new Vector2(0f, .65f), new Vector2(2f, .3f));
                DamagableEvent shelf = support.AddComponent<DamagableEvent>();
                shelf.DoDamage(new Vector2(0f, -shelf.health), support.transform.position, null, breaker);
            }
            held.velocity = new Vector2(0f, -damage / held.mass);
            Host.Frame();
            Collide(held, victim);
            Object.Destroy(held.gameObject);
            Object.Destroy(support);
        }

        /// <summary>
        /// A card of CardChoice by name. The example's effect cards are dealt on first use (the plug-in
        /// registers them on its next scan): SAW adds a saw; TOXIC CLOUD (a spawner of a cloud) and
        /// EXPLOSIVE BULLET are hit effects of the gun; POISON is a part added to each bullet.
        /// </summary>
        private static CardInfo EffectCard(string name)
        {
            if (!CardChoice.instance) new GameObject("Card choice").AddComponent<CardChoice>();
            CardInfo card = CardChoice.instance.cards.FirstOrDefault(c => c && string.Equals(c.cardName, name, StringComparison.OrdinalIgnoreCase));
            if (card || prefabs) return card ?? throw new ArgumentException("no card '" + name + "'");
            prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            Saw saw = Prefab<Saw>("Saw");
            saw.range = 1.5f;
            saw.damage = 50f;
            LineRangeEffect cloud = Prefab<LineRangeEffect>("Cloud");
            cloud.range = 1.5f;
            cloud.damage = 50f;
            cloud.force = 0f;
            SpawnObjects toxic = Prefab<SpawnObjects>("Toxic cloud");
            toxic.objectToSpawn = new[] { cloud.gameObject };
            Explosion blast = Prefab<Explosion>("Explosion");
            blast.range = .9f;
            blast.scaleRadius = false;
            blast.damage = 60f;
            blast.force = 1000f;
            RayHitPoison poison = Prefab<RayHitPoison>("Poison");
            poison.time = 2f;
            CardInfo sawCard = Prefab<CardInfo>("SAW");
            sawCard.gameObject.AddComponent<CharacterStatModifiers>().AddObjectToPlayer = saw.gameObject;
            CardChoice.instance.cards = CardChoice.instance.cards.Append(sawCard)
                .Append(GunCard("TOXIC CLOUD", new ObjectsToSpawn { effect = toxic.gameObject }))
                .Append(GunCard("EXPLOSIVE BULLET", new ObjectsToSpawn { effect = blast.gameObject }))
                .Append(GunCard("POISON", new ObjectsToSpawn { AddToProjectile = poison.gameObject })).ToArray();
            Host.Run(.5f);
            return EffectCard(name);
        }

        /// <summary>A prefab: a component on an object kept under an inactive holder (its copies are live).</summary>
        private static T Prefab<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name);
            go.transform.parent = prefabs.transform;
            T component = go.AddComponent<T>();
            if (component is CardInfo card) card.cardName = name;
            return component;
        }

        private static CardInfo GunCard(string name, ObjectsToSpawn spawn)
        {
            CardInfo card = Prefab<CardInfo>(name);
            card.gameObject.AddComponent<Gun>().objectsToSpawn = new[] { spawn };
            return card;
        }

        /// <summary>
        /// The attacker uses the card on the victim: a gun card's bullet hits the victim (its hit effects
        /// spawn there, its added parts act on it); an added object (a saw) is sent at the victim. The
        /// effect runs until the victim dies or 3 s pass; then what it spawned is cleared away.
        /// </summary>
        internal static void Effect(Player attacker, Player victim, CardInfo card)
        {
            var before = new HashSet<GameObject>(Object.FindObjectsOfType<GameObject>());
            Gun cardGun = card.GetComponent<Gun>();
            if (cardGun) Fire(attacker, victim, cardGun.objectsToSpawn);
            CharacterStatModifiers modifiers = card.GetComponent<CharacterStatModifiers>();
            if (modifiers && modifiers.AddObjectToPlayer)
            {
                GameObject added = Object.Instantiate(modifiers.AddObjectToPlayer);
                added.transform.position = victim.transform.position;
                foreach (Saw saw in added.GetComponentsInChildren<Saw>()) saw.owner = attacker;
            }
            for (int frame = 0; frame < 180 && !victim.data.dead; frame++) Host.Frame();
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
                if (!before.Contains(go) && go && go.transform.parent == null) Object.Destroy(go);
        }

        /// <summary>The attacker's bullet, carrying the card's spawn list (Gun.BulletInit), hits the victim.</summary>
        private static void Fire(Player attacker, Player victim, ObjectsToSpawn[] card)
        {
            Gun gun = attacker.data.weaponHandler.gun;
            ObjectsToSpawn[] own = gun.objectsToSpawn;
            gun.objectsToSpawn = own.Concat(card).ToArray();
            GameObject bullet = Object.Instantiate(gun.projectiles[0].objectToSpawn);
            bullet.SetActive(true);
            gun.BulletInit(bullet);
            gun.objectsToSpawn = own;
            Vector2 at = victim.transform.position, flight = (at - (Vector2)attacker.transform.position).normalized;
            bullet.GetComponent<ProjectileHit>().RPCA_DoHit(at, -flight, flight * 40f, victim.data.view.ViewID, -1, false);
            foreach (ObjectsToSpawn spawn in own.Concat(card).Where(s => s.effect))
            {
                GameObject effect = Object.Instantiate(spawn.effect);
                effect.transform.position = at;
                bullet.GetComponent<SpawnedAttack>().CopySpawnedAttackTo(effect);
                foreach (Explosion blast in effect.GetComponentsInChildren<Explosion>()) blast.Explode();
            }
            foreach (RayHitPoison poison in bullet.GetComponentsInChildren<RayHitPoison>()) poison.DoHitEffect(victim.gameObject);
            Object.Destroy(bullet);
        }

        /// <summary>Hands this client an event of the plug-in's protocol as if the sender's client raised it.</summary>
        internal static void Receive(int sender, params object[] data)
        {
            PhotonNetwork.ReceiveEvent(new EventData { Code = 179, CustomData = new object[] { "zip.killfeed.causes.v1" }.Concat(data).ToArray(), Sender = sender });
        }
    }
}
