using InControl;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace SolbeRel.Example
{
    /// <summary>
    /// The host's part: the game's managers, the plug-in loaded as the loader does it, and players
    /// built from the game's components.
    /// </summary>
    internal static partial class World
    {
        internal static GameObject Loader;
        internal static GM_ArmsRace Mode;
        private static Sprite body;

        internal static void Start()
        {
            Host.Reset();
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.InRoom = false;
            PhotonNetwork.SentEvents.Clear();
            PhotonNetwork.LocalPlayer = new Photon.Realtime.Player(1);
            EscapeMenuHandler.isEscMenu = false;
            GameObject game = new GameObject("Game");
            game.AddComponent<PlayerManager>();
            game.AddComponent<GameManager>();
            Mode = game.AddComponent<GM_ArmsRace>();
            game.AddComponent<MapManager>().currentMap = new MapWrapper { Map = new GameObject("Map").AddComponent<Map>() };
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<Plugin>();
            // Half a second lets the plug-in's scans see the new map before play, as a game's loading does.
            Host.Run(.5f);
            // The framework announces a new game: a fresh world starts a fresh match.
            GameModeManager.TriggerHook("GameStart");
        }

        internal static Player Find(int id)
        {
            return PlayerManager.instance.players.Find(p => p && p.playerID == id) ?? throw new System.ArgumentException("no player " + id);
        }

        /// <summary>
        /// A player of the game in play: body sprite in the team colour, a gun whose bullet has a
        /// trail, a block and a view. Player 0 is this client's own, on mouse and keyboard; the others
        /// play on controllers. A nickname puts the game online.
        /// </summary>
        internal static Player Spawn(int id, int team, string nickname)
        {
            GameObject go = new GameObject("Player " + id);
            go.transform.position = new Vector3(id * 4f - 6f, 0f, 0f);
            GameObject sprite = new GameObject("Health");
            sprite.transform.parent = go.transform;
            sprite.AddComponent<SpriteRenderer>().sprite = Body();
            PhotonView view = go.AddComponent<PhotonView>();
            Player player = go.AddComponent<Player>();
            player.playerID = id;
            player.teamID = team;
            go.AddComponent<HealthHandler>();
            go.AddComponent<GeneralInput>();
            go.AddComponent<CharacterStatModifiers>();
            go.AddComponent<Block>();
            go.AddComponent<DamageOverTime>();
            go.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1f);
            GameObject gunObject = new GameObject("Gun");
            gunObject.transform.parent = go.transform;
            Gun gun = gunObject.AddComponent<Gun>();
            gunObject.AddComponent<GunAmmo>();
            gun.projectiles = new[] { new ProjectilesToSpawn { objectToSpawn = Bullet(player.GetTeamColors().color) } };
            go.AddComponent<WeaponHandler>();
            CharacterData data = go.AddComponent<CharacterData>();
            go.AddComponent<OutOfBoundsHandler>();
            if (id != 0) data.playerActions.Device = new InputDevice();
            view.Owner = id == 0 ? PhotonNetwork.LocalPlayer : new Photon.Realtime.Player(id + 1);
            if (nickname != null)
            {
                PhotonNetwork.OfflineMode = false;
                PhotonNetwork.InRoom = true;
                view.Owner.NickName = nickname;
            }
            data.isPlaying = true;
            return player;
        }

        /// <summary>A round body: a white disc the portrait tints in the team colour.</summary>
        private static Sprite Body()
        {
            if (body) return body;
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Player body" };
            Color32[] pixels = new Color32[32 * 32];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Vector2.Distance(new Vector2(i % 32 + .5f, i / 32 + .5f), new Vector2(16f, 16f)) < 15f ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            texture.SetPixels32(pixels);
            texture.Apply();
            return body = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 32f);
        }

        /// <summary>The bullet prefab: a hit and a trail in the given colour, kept inactive.</summary>
        private static GameObject Bullet(Color color)
        {
            GameObject bullet = new GameObject("Bullet");
            bullet.AddComponent<ProjectileHit>();
            bullet.AddComponent<MoveTransform>().localForce = new Vector3(0f, 0f, 40f);
            TrailRenderer trail = bullet.AddComponent<TrailRenderer>();
            trail.widthMultiplier = .5f;
            trail.colorGradient.SetKeys(new[] { new GradientColorKey(color, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            bullet.SetActive(false);
            return bullet;
        }

        /// <summary>The attacker fires a bullet (Gun.BulletInit) that hits the victim (ProjectileHit.RPCA_DoHit).</summary>
        internal static void Shoot(Player attacker, Player victim, float damage)
        {
            Gun gun = attacker.data.weaponHandler.gun;
            GameObject bullet = Object.Instantiate(gun.projectiles[0].objectToSpawn);
            bullet.SetActive(true);
            bullet.GetComponent<ProjectileHit>().damage = damage / (gun.damage * gun.bulletDamageMultiplier);
            gun.BulletInit(bullet);
            Vector2 flight = victim.transform.position - attacker.transform.position;
            bullet.GetComponent<ProjectileHit>().RPCA_DoHit(victim.transform.position, -flight.normalized, flight.normalized * 40f, victim.data.view.ViewID, -1, false);
            Object.Destroy(bullet);
        }
    }
}
