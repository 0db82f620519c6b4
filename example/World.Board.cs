using System;
using System.Collections.Generic;
using InControl;
using UnityEngine;

namespace SolbeRel.Example
{
    /// <summary>
    /// The host's part for the scoreboard: a small card catalogue and picking a card, face items, controllers and
    /// pulling a player's trigger.
    /// </summary>
    internal static partial class World
    {
        private static readonly Dictionary<string, CardInfo> Cards = new Dictionary<string, CardInfo>();
        private static readonly Dictionary<string, CharacterItem> Items = new Dictionary<string, CharacterItem>();

        /// <summary>
        /// A catalogue card, made once per world: one per build class, with changes in its components (and rows
        /// printed to match) or in printed rows only, and the effect cards of CardChoice.
        /// </summary>
        internal static CardInfo Card(string name)
        {
            name = name.ToUpperInvariant();
            if (Cards.TryGetValue(name, out CardInfo card) && card) return card;
            GameObject go = new GameObject(name);
            go.SetActive(false);
            card = go.AddComponent<CardInfo>();
            card.cardName = name;
            switch (name)
            {
                case "HEAVY ROUNDS": go.AddComponent<Gun>().damage = 1.6f; Rows(card, "Damage", "+60%", true); break;
                case "GLASS EDGE": Rows(card, "Damage", "+45%", true, "Health", "30%", false); break;
                case "IRON HEART": go.AddComponent<CharacterStatModifiers>().health = 2f; Rows(card, "Health", "+100%", true); break;
                case "LONG BARREL": Rows(card, "Bullet speed", "×2", true, "Damage", "+40%", true); break;
                case "BLOODLUST": go.AddComponent<CharacterStatModifiers>().lifeSteal = .6f; Rows(card, "Life-steal", "+60%", true); break;
                case "RUBBER SHOT": go.AddComponent<Gun>().reflects = 4; Rows(card, "Bounces", "+4", true); break;
                case "DRUM MAG": Rows(card, "Ammo", "+6", true, "Reload time", "-0.5s", true); break;
                case "BULWARK": go.AddComponent<Block>().additionalBlocks = 1; Rows(card, "Blocks", "+1", true); break;
                case "SAW": case "TOXIC CLOUD": case "EXPLOSIVE BULLET": case "POISON": UnityEngine.Object.Destroy(go); return EffectCard(name);
                default: UnityEngine.Object.Destroy(go); throw new ArgumentException("no card '" + name + "'");
            }
            return Cards[name] = card;
        }

        private static void Rows(CardInfo card, params object[] rows)
        {
            card.cardStats = new CardInfoStat[rows.Length / 3];
            for (int i = 0; i < card.cardStats.Length; i++) card.cardStats[i] = new CardInfoStat { stat = (string)rows[i * 3], amount = (string)rows[i * 3 + 1], positive = (bool)rows[i * 3 + 2] };
        }

        /// <summary>The player picks the card: its components change the player's gun, stats and block, and it joins their cards.</summary>
        internal static void Give(Player player, CardInfo card)
        {
            CharacterData data = player.data;
            Gun gun = data.weaponHandler.gun, g = card.GetComponent<Gun>();
            GunAmmo ammo = gun.GetComponentInChildren<GunAmmo>(true);
            if (g) { gun.damage *= g.damage; gun.projectileSpeed *= g.projectileSpeed; gun.reflects += g.reflects; ammo.maxAmmo += g.ammo; ammo.reloadTimeMultiplier *= g.reloadTime; ammo.reloadTimeAdd += g.reloadTimeAdd; }
            CharacterStatModifiers s = card.GetComponent<CharacterStatModifiers>();
            if (s) { data.maxHealth *= s.health; data.health *= s.health; data.stats.lifeSteal += s.lifeSteal; data.healthHandler.regeneration += s.regen; }
            Block b = card.GetComponent<Block>();
            if (b) { data.block.additionalBlocks += b.additionalBlocks; data.block.cdAdd += b.cdAdd; data.block.cdMultiplier *= b.cdMultiplier; }
            data.currentCards.Add(card);
        }

        /// <summary>
        /// Puts a face item on the player through the game's equipper (on a "Face" child, made when first needed):
        /// eyes (two dark dots) or a visor (a wide blue band).
        /// </summary>
        internal static void Equip(Player player, string name)
        {
            name = name.ToLowerInvariant();
            if (!Items.TryGetValue(name, out CharacterItem item) || !item)
            {
                if (name != "eyes" && name != "visor") throw new ArgumentException("no item '" + name + "'");
                GameObject go = new GameObject(name);
                go.SetActive(false);
                item = go.AddComponent<CharacterItem>();
                item.sprite = name == "eyes" ? Paint(16, 8, (x, y) => Mathf.Abs(x - 3.5f) < 2.5f || Mathf.Abs(x - 11.5f) < 2.5f, new Color32(20, 20, 30, 255))
                    : Paint(28, 8, (x, y) => true, new Color32(40, 90, 255, 255));
                item.offset = new Vector2(0f, .15f);
                go.AddComponent<SpriteRenderer>().sprite = item.sprite;
                Items[name] = item;
            }
            CharacterCreatorItemEquipper equipper = player.GetComponentInChildren<CharacterCreatorItemEquipper>();
            if (!equipper)
            {
                GameObject face = new GameObject("Face");
                face.transform.parent = player.transform;
                equipper = face.AddComponent<CharacterCreatorItemEquipper>();
            }
            equipper.Equip(item, name == "eyes" ? CharacterItemType.Eyes : CharacterItemType.Detail);
        }

        /// <summary>A sprite of that many pixels (32 a unit), opaque where inside.</summary>
        private static Sprite Paint(int width, int height, Func<int, int, bool> inside, Color32 color)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "Face item" };
            Color32[] pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = inside(i % width, i / width) ? color : new Color32(0, 0, 0, 0);
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(.5f, .5f), 32f);
        }

        /// <summary>
        /// The player presses shoot for one frame with its own input: the left mouse button for this client's
        /// mouse-and-keyboard player, the trigger on a controller, the network's word for a remote player. True if
        /// the game's input (GeneralInput) then holds the shot.
        /// </summary>
        internal static bool Fire(Player player)
        {
            CharacterData data = player.data;
            InputDevice device = data.playerActions.Device;
            bool remote = !data.view.IsMine, held = Input.GetMouseButton(0);
            if (remote) data.input.shootWasPressed = data.input.shootIsPressed = true;
            else if (device != null) device.ShootHeld = true;
            else Host.SetMouse(960f, 1060f, true);
            Host.Frame();
            bool fired = data.input.shootIsPressed || data.input.shootWasPressed;
            if (remote) data.input.shootWasPressed = data.input.shootIsPressed = false;
            else if (device != null) device.ShootHeld = false;
            else Host.SetMouse(960f, 1060f, held);
            return fired;
        }
    }
}
