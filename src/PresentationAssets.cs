/*
 * Builds and caches the textures the killfeed and scoreboard draw for each player. For each player
 * it makes a portrait from the body sprite plus face items, and a projectile image from a bullet's
 * trails, card sprites and particles. It also draws vector icons per BuildClass value. Per-player
 * state lives in a PlayerVisual keyed by the Player's instance ID and is created on first use. The
 * Observe methods record equip changes and fired or impacting bullets. Update polls players on
 * timers, marks portraits dirty when the body sprite, team color, body scale or NativeColorGrade
 * revision changes, and rasterizes at most one portrait per frame; Portrait and Bullet hand back
 * the cached textures. Replaced textures are destroyed, visuals of players that leave
 * PlayerManager are freed by a two-second sweep, and Dispose releases the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolbeRel
{
    internal static class PresentationAssets
    {
        /// <summary>
        /// Per-player cache. Portrait is owned here and destroyed when replaced. Bullet may point
        /// into BulletCache, which owns its own textures, so every destroy path checks cache
        /// membership before destroying Bullet.
        /// </summary>
        private sealed class PlayerVisual
        {
            internal Player Player;
            internal Texture2D Portrait;
            internal Texture2D Bullet;
            internal bool NativeBullet;
            /// <summary>
            /// Unscaled time of the last signature check in Update. Entry points seed it with -100
            /// so the first Update check runs at once.
            /// </summary>
            internal float PortraitAt;
            /// <summary>
            /// PortraitSignature value recorded at the last capture; Update compares it every
            /// quarter second to spot body sprite, team color or body scale changes.
            /// </summary>
            internal int PortraitSignature;
            /// <summary>
            /// Bullet seen by ObserveBullet, kept so Update can capture it again on a later frame
            /// once its trails are set up.
            /// </summary>
            internal GameObject PendingBullet;
            /// <summary>
            /// Frame of the last observed shot; it both delays the recapture and throttles
            /// ObserveBullet to one observation per 10 frames.
            /// </summary>
            internal int BulletFrame;
            /// <summary>
            /// Sprite draws recorded by ObserveEquip, keyed "type:slot:index". While empty,
            /// CapturePortrait scans the player's CharacterItem children instead.
            /// </summary>
            internal readonly Dictionary<string, SpriteDraw> Face = new Dictionary<string, SpriteDraw>();
            internal bool PortraitDirty = true;
            /// <summary>
            /// NativeColorGrade.Revision the portrait was graded with; a different current revision
            /// marks the portrait dirty in Update.
            /// </summary>
            internal int PortraitPalette = -1;
            /// <summary>
            /// Trail rasters keyed by BulletSignature. BulletCacheOrder holds the keys in insertion
            /// order so the oldest entry is evicted first once BulletCacheLimit is reached.
            /// </summary>
            internal readonly Dictionary<ulong, Texture2D> BulletCache = new Dictionary<ulong, Texture2D>();
            internal readonly Queue<ulong> BulletCacheOrder = new Queue<ulong>();
        }
        private static readonly Dictionary<int, PlayerVisual> Players = new Dictionary<int, PlayerVisual>();
        private static readonly Dictionary<BuildClass, Texture2D> Icons = new Dictionary<BuildClass, Texture2D>();
        /// <summary>
        /// Reflected handle to HealthHandler's private startHealthSpriteScale field, unboxed as a
        /// Vector3 both for the portrait's body scale and for the portrait signature.
        /// </summary>
        private static readonly FieldInfo FullBodyScale = AccessTools.Field(typeof(HealthHandler), "startHealthSpriteScale");
        private static Texture2D voidTexture;
        /// <summary>
        /// Unscaled time of the next stale-player sweep; starting at 0 makes the first Update run a
        /// sweep.
        /// </summary>
        private static float nextSweep;
        /// <summary>
        /// One sprite to rasterize: Matrix places sprite-local vertices in a shared space, Color is
        /// the tint handed to GlyphCanvas, and Order sorts draws with lower values painted first.
        /// </summary>
        private sealed class SpriteDraw
        {
            internal Sprite Sprite;
            internal Matrix4x4 Matrix;
            internal Color Color;
            internal int Order;
        }
        /// <summary>
        /// CPU copy of a texture's pixels as ReadSprite produced them; Colors keeps the texture's
        /// own row-major layout for the UV lookups in SpriteTriangle.
        /// </summary>
        private sealed class SpritePixels
        {
            internal int Width;
            internal int Height;
            internal Color32[] Colors;
        }
        private const int BulletCacheLimit = 12;

        /// <summary>
        /// Portrait capture, and the pending-bullet pass in Update, run only while the killfeed or
        /// the scoreboard is enabled.
        /// </summary>
        private static bool WantsPortraits => Settings.KillfeedEnabled.Value || Settings.ScoreboardEnabled.Value;

        /// <summary>
        /// True only when the player's current Bullet came from a trail capture rather than
        /// DefaultBullet; players with no visual report false.
        /// </summary>
        internal static bool IsNativeBullet(Player p) =>
            p && Players.TryGetValue(p.GetInstanceID(), out PlayerVisual v) && v.NativeBullet;

        /// <summary>
        /// Keyed by texture instance ID and cleared only in Dispose, so each texture is read back
        /// at most once between Dispose calls.
        /// </summary>
        private static readonly Dictionary<int, SpritePixels> ReadableSprites = new Dictionary<int, SpritePixels>();
        /// <summary>
        /// Returns the cached copy when present. Readable textures are copied directly. Others go
        /// through a GPU blit and readback, and the result is cached either way.
        /// </summary>
        private static SpritePixels ReadSprite(Texture2D texture)
        {
            if (ReadableSprites.TryGetValue(texture.GetInstanceID(), out SpritePixels cached))
                return cached;

            SpritePixels pixels = new SpritePixels { Width = texture.width, Height = texture.height };
            if (texture.isReadable)
                pixels.Colors = texture.GetPixels32();
            else
            {
                // Native owns this upload; do not strip its mipmaps or otherwise mutate the asset.
                RenderTexture previous = RenderTexture.active;
                // Blitting into a temporary sRGB ARGB32 render texture and reading that back into
                // a new RGBA32 texture yields pixels without changing the source texture's import
                // settings.
                RenderTexture proxy = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                Texture2D readable = null;
                bool wasSRGB = GL.sRGBWrite;
                try
                {
                    // sRGBWrite is forced on so the blit stores colors in the same space the sRGB
                    // render texture is read back in.
                    GL.sRGBWrite = true;
                    Graphics.Blit(texture, proxy);
                    RenderTexture.active = proxy;
                    readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                    readable.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                    readable.Apply();
                    pixels.Colors = readable.GetPixels32();
                }
                finally
                {
                    // Restores the global sRGB write flag and active render target and releases
                    // the temporary even if readback throws; later rendering depends on both
                    // globals.
                    GL.sRGBWrite = wasSRGB;
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(proxy);
                    // The intermediate texture is only needed for GetPixels32, so it is destroyed
                    // once its colors are copied out.
                    if (readable) UnityEngine.Object.Destroy(readable);
                }
            }
            ReadableSprites[texture.GetInstanceID()] = pixels;
            return pixels;
        }

        /// <summary>
        /// Frames every draw's transformed vertices in a square, then paints each triangle into a
        /// GlyphCanvas using the sprite's UVs and CPU pixels. minimumSize stops tiny content from
        /// being blown up to fill the canvas.
        /// </summary>
        private static Texture2D RasterSprites(List<SpriteDraw> draws, float minimumSize = 1.6f)
        {
            Vector2 lo = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 hi = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            foreach (SpriteDraw draw in draws)
                foreach (Vector2 v in draw.Sprite.vertices)
                {
                    Vector2 point = draw.Matrix.MultiplyPoint3x4(v);
                    lo = Vector2.Min(lo, point);
                    hi = Vector2.Max(hi, point);
                }
            Vector2 center = (lo + hi) * 0.5f;
            // A 12% margin is added to the larger side. Example: bounds from (-1,-0.5) to (1,0.5)
            // give center (0,0) and extent max(1.6, 2) * 1.12 = 2.24.
            float extent = Mathf.Max(minimumSize, Mathf.Max(hi.x - lo.x, hi.y - lo.y)) * 1.12f;
            GlyphCanvas canvas = new GlyphCanvas(192);

            // Order and local meshes match SpriteRenderer without Unity's offscreen camera.
            foreach (SpriteDraw draw in draws.OrderBy(d => d.Order))
            {
                Vector2[] vertices = draw.Sprite.vertices, uvs = draw.Sprite.uv;
                ushort[] triangles = draw.Sprite.triangles;
                SpritePixels source = ReadSprite(draw.Sprite.texture);
                Vector2[] projected = new Vector2[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector2 world = draw.Matrix.MultiplyPoint3x4(vertices[i]);
                    // Maps into 0..1 canvas space around the center; with the example above, world
                    // (1,0) lands at 1/2.24 + 0.5 ≈ 0.946.
                    projected[i] = (world - center) / extent + Vector2.one * 0.5f;
                }
                // triangles holds index triples into vertices and uv; the i + 2 bound stops at the
                // last whole triple.
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    canvas.SpriteTriangle(projected[a], projected[b], projected[c], uvs[a], uvs[b], uvs[c],
                        draw.Color, source.Colors, source.Width, source.Height);
                }
            }
            return canvas.Texture("Kestrel native projectile sprite");
        }

        /// <summary>
        /// Creates the visual if needed and rasterizes on demand when the portrait is dirty or
        /// missing. Returns null for a missing player, and can also return null when portraits are
        /// unwanted or no body sprite is available.
        /// </summary>
        internal static Texture Portrait(Player player)
        {
            if (!player) return null;
            if (!Players.TryGetValue(player.GetInstanceID(), out PlayerVisual visual))
                Players[player.GetInstanceID()] = visual = new PlayerVisual { Player = player, PortraitAt = -100f };
            if (WantsPortraits && (visual.PortraitDirty || !visual.Portrait))
                CapturePortrait(visual);
            return visual.Portrait;
        }

        /// <summary>
        /// With no player, a fresh DefaultBullet texture is returned and not stored in any visual.
        /// </summary>
        internal static Texture Bullet(Player player)
        {
            if (!player) return DefaultBullet(null);
            if (!Players.TryGetValue(player.GetInstanceID(), out PlayerVisual visual))
                Players[player.GetInstanceID()] = visual = new PlayerVisual { Player = player, PortraitAt = -100f };
            // Only builds when no bullet texture is held. The gun's first projectile prefab is
            // captured as non-live, so Caliber uses its damage formula instead of the ray's live
            // size.
            if (!visual.Bullet)
            {
                Gun gun = player.data != null && player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
                if (gun && gun.projectiles != null && gun.projectiles.Length != 0 && gun.projectiles[0] != null)
                    CaptureBullet(visual, gun.projectiles[0].objectToSpawn, false);
                // DefaultBullet is used when the prefab has no trails or the capture failed.
                if (!visual.Bullet) visual.Bullet = DefaultBullet(gun);
            }
            return visual.Bullet;
        }

        /// <summary>
        /// Draws a horizontal capsule: a thick body from x 0.15 to 0.69, a round tip at 0.7 and a
        /// thin half-alpha tail, all centered on y 0.5.
        /// </summary>
        private static Texture2D DefaultBullet(Gun gun)
        {
            // A directional capsule is better evidence than hardcoding a colored dot.
            GlyphCanvas canvas = new GlyphCanvas(160);
            // Falls back to white when there is no gun or its projectileColor is exactly black.
            Color c = gun && gun.projectileColor != Color.black ? gun.projectileColor : Color.white;
            canvas.Line(0.15f, 0.5f, 0.69f, 0.5f, 0.14f, c);
            canvas.Disc(0.7f, 0.5f, 0.07f, c);
            canvas.Line(0.04f, 0.5f, 0.15f, 0.5f, 0.035f, new Color(c.r, c.g, c.b, 0.5f));
            return canvas.Texture("Kestrel visible projectile fallback");
        }

        /// <summary>
        /// Captures the bullet at impact as live, after ProjectileHit has enabled its trails; does
        /// nothing while the killfeed is off.
        /// </summary>
        internal static void ObserveImpact(ProjectileHit projectile)
        {
            if (!Settings.KillfeedEnabled.Value || !projectile || !projectile.ownPlayer) return;
            Player player = projectile.ownPlayer;
            if (!Players.TryGetValue(player.GetInstanceID(), out PlayerVisual visual))
                Players[player.GetInstanceID()] = visual = new PlayerVisual { Player = player, PortraitAt = -100f };
            CaptureBullet(visual, projectile.gameObject, true);
        }

        /// <summary>
        /// Rasterizes each BuildClass value once and keeps the texture in Icons until Dispose.
        /// </summary>
        internal static Texture Icon(BuildClass kind)
        {
            if (!Icons.TryGetValue(kind, out Texture2D texture))
                Icons.Add(kind, texture = RasterIcon(kind, false));
            return texture;
        }

        /// <summary>
        /// Lazily rasterized and reused while the texture still exists.
        /// </summary>
        internal static Texture VoidIcon =>
            voidTexture ? voidTexture : (voidTexture = RasterIcon(BuildClass.Unclassified, true));

        /// <summary>
        /// Runs the stale-player sweep, the quarter-second portrait checks, the
        /// one-portrait-per-frame capture, and the delayed recapture of pending bullets, in that
        /// order.
        /// </summary>
        internal static void Update()
        {
            PlayerManager manager = PlayerManager.instance;
            if (manager == null) return;
            if (Time.unscaledTime >= nextSweep)
            {
                nextSweep = Time.unscaledTime + 2f;
                // A visual is kept only while its Player is still listed by PlayerManager and not
                // destroyed.
                HashSet<int> live = new HashSet<int>(manager.players.Where(p => p).Select(p => p.GetInstanceID()));
                // Keys are copied with ToArray because entries are removed while iterating.
                foreach (int id in Players.Keys.ToArray())
                    if (!live.Contains(id) || !Players[id].Player)
                    {
                        DestroyVisual(Players[id]);
                        Players.Remove(id);
                    }
            }
            if (!WantsPortraits) return;
            int palette = NativeColorGrade.Revision;
            bool costumeCaptured = false;
            foreach (Player player in manager.players)
            {
                if (!player || player.data == null) continue;
                if (!Players.TryGetValue(player.GetInstanceID(), out PlayerVisual visual))
                    Players.Add(player.GetInstanceID(), visual = new PlayerVisual { Player = player, PortraitAt = -100f });
                // The signature costs a reflection read per player, so it is checked at most every
                // 0.25 seconds.
                if (Time.unscaledTime - visual.PortraitAt >= 0.25f)
                {
                    visual.PortraitAt = Time.unscaledTime;
                    int signature = PortraitSignature(player);
                    if (visual.PortraitSignature != signature || visual.PortraitPalette != palette)
                        visual.PortraitDirty = true;
                }
                // One atlas raster per frame keeps 20-player scoreboard openings bounded.
                if (!costumeCaptured && (visual.PortraitDirty || !visual.Portrait) &&
                    (!player.data.dead || !visual.Portrait))
                {
                    // Reached only for the first dirty or missing portrait this frame. Dead
                    // players are skipped unless they have no portrait yet, so a dead player's
                    // existing portrait stays as it is.
                    CapturePortrait(visual);
                    costumeCaptured = true;
                }
                // The later frame matters because ProjectileHit enables trails and sprites only
                // after setup; the Unity bool test also drops bullets destroyed in the meantime.
                if (Settings.KillfeedEnabled.Value && visual.PendingBullet &&
                    Time.frameCount > visual.BulletFrame)
                {
                    CaptureBullet(visual, visual.PendingBullet, true);
                    visual.PendingBullet = null;
                }
                // Turning the killfeed off discards any pending bullet so it is not captured
                // later.
                if (!Settings.KillfeedEnabled.Value) visual.PendingBullet = null;
            }
        }

        /// <summary>
        /// Resolves the owner from gun.player first, then from the bullet's ProjectileHit, then by
        /// finding the player whose current gun is this gun.
        /// </summary>
        internal static void ObserveBullet(Gun gun, GameObject bullet)
        {
            if (!Settings.KillfeedEnabled.Value || !gun || !bullet) return;
            Player player = gun.player;
            if (!player)
            {
                ProjectileHit projectile = bullet.GetComponent<ProjectileHit>();
                if (projectile) player = projectile.ownPlayer;
            }
            if (!player && PlayerManager.instance != null)
                player = PlayerManager.instance.players.FirstOrDefault(p => p && p.data != null && p.data.weaponHandler != null &&
                        p.data.weaponHandler.gun == gun);
            if (!player) return;
            if (!Players.TryGetValue(player.GetInstanceID(), out PlayerVisual visual))
                Players.Add(player.GetInstanceID(), visual = new PlayerVisual { Player = player, PortraitAt = -100f });
            // Ignores shots while a capture is pending or within 10 frames of the last one. Since
            // BulletFrame starts at 0, shots before frame 10 are ignored too.
            if (visual.PendingBullet || Time.frameCount - visual.BulletFrame < 10) return;
            visual.PendingBullet = bullet;
            visual.BulletFrame = Time.frameCount;
            // Captures spawn-frame state immediately so a texture exists even if the bullet is
            // destroyed before Update's recapture.
            CaptureBullet(visual, bullet, true);
        }

        /// <summary>
        /// Combines body sprite ID, team color and body scale; multiplication binds tighter than
        /// XOR, so this is (spriteID * 397) ^ colorHash ^ scaleHash, with a missing sprite or
        /// health handler contributing 0.
        /// </summary>
        private static int PortraitSignature(Player player)
        {
            HealthHandler health = player.data.healthHandler;
            SpriteRenderer body = health ? health.hpSprite : null;
            return (body && body.sprite ? body.sprite.GetInstanceID() : 0) * 397 ^
                player.GetTeamColors().color.GetHashCode() ^
                (health ? ((Vector3)FullBodyScale.GetValue(health)).GetHashCode() : 0);
        }

        /// <summary>
        /// Records the sprite draws for one equipped item in one slot and marks the portrait dirty
        /// only when they differ from what was recorded for that slot.
        /// </summary>
        internal static void ObserveEquip(CharacterCreatorItemEquipper equipper, CharacterItem definition,
            CharacterItemType type, Vector2 offset, int slot)
        {
            Player player = equipper.GetComponentInParent<Player>();
            if (!player || !definition) return;
            if (!Players.TryGetValue(player.GetInstanceID(), out PlayerVisual visual))
                Players[player.GetInstanceID()] = visual = new PlayerVisual { Player = player, PortraitAt = -100f };
            // equipper.scaleM times the item parent's absolute x scale converts item offsets and
            // scale into the portrait's body space.
            float parentScale = equipper.scaleM * Mathf.Abs(equipper.itemParent.transform.localScale.x);
            // The trailing colon keeps slot 1's prefix "X:1:" from matching slot 10's keys
            // "X:10:…".
            string prefix = type + ":" + slot + ":";
            Matrix4x4 itemTransform = Matrix4x4.TRS((Vector3)(definition.offset + offset) * parentScale,
                Quaternion.identity, Vector3.one * (definition.scale * parentScale));
            int index = 0;
            Dictionary<string, SpriteDraw> current = new Dictionary<string, SpriteDraw>();
            foreach (SpriteRenderer renderer in definition.GetComponentsInChildren<SpriteRenderer>(true))
            {
                // The item's root renderer uses definition.sprite, and child renderers use their
                // own sprite.
                Sprite sprite = renderer.transform == definition.transform ? definition.sprite : renderer.sprite;
                if (!sprite) continue;
                Matrix4x4 flip = Matrix4x4.Scale(new Vector3(renderer.flipX ? -1f : 1f,
                    renderer.flipY ? -1f : 1f, 1f));
                // The matrix takes the renderer's pose relative to the item root (worldToLocal of
                // the root times the renderer's localToWorld), applies its flips, then places it
                // by the scaled offset and uniform scale.
                current[prefix + index++] = new SpriteDraw
                {
                    Sprite = sprite,
                    Color = renderer.color,
                    Order = renderer.sortingOrder,
                    Matrix = itemTransform * definition.transform.worldToLocalMatrix *
                        renderer.transform.localToWorldMatrix * flip
                };
            }

            // Existing keys for this type and slot, which are replaced wholesale on any change.
            string[] staleKeys = visual.Face.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            // Keys are prefix plus 0..n-1, so with equal counts a per-entry comparison of the new
            // draws is enough to detect any change.
            bool changed = staleKeys.Length != current.Count;
            foreach (KeyValuePair<string, SpriteDraw> draw in current)
            {
                if (!visual.Face.TryGetValue(draw.Key, out SpriteDraw existing) ||
                    existing.Sprite != draw.Value.Sprite || existing.Color != draw.Value.Color ||
                    existing.Order != draw.Value.Order || existing.Matrix != draw.Value.Matrix)
                { changed = true; break; }
            }
            // Unchanged equips return here so re-equipping the same item does not force a new
            // portrait raster.
            if (!changed) return;
            foreach (string stale in staleKeys) visual.Face.Remove(stale);
            foreach (KeyValuePair<string, SpriteDraw> draw in current) visual.Face[draw.Key] = draw.Value;
            visual.PortraitDirty = true;
        }

        /// <summary>
        /// Draws the team-colored body, then the recorded face items or scanned CharacterItems,
        /// rasterizes them framed tightly, color grades the result and swaps it in.
        /// </summary>
        private static void CapturePortrait(PlayerVisual visual)
        {
            Player player = visual.Player;
            if (!player || player.data == null) return;
            HealthHandler health = player.data.healthHandler;
            SpriteRenderer body = health ? health.hpSprite : null;
            // Without a body sprite nothing is captured and the portrait stays dirty, so the next
            // frame tries again.
            if (!body || !body.sprite) return;
            
            Vector3 scale = (Vector3)FullBodyScale.GetValue(health);
            // A near-zero reflected scale (squared length under 0.001) is replaced with a uniform
            // 1.1.
            if (scale.sqrMagnitude < 0.001f) scale = Vector3.one * 1.1f;
            Color color = player.GetTeamColors().color;
            // Order int.MinValue sorts the body beneath every item in RasterSprites.
            List<SpriteDraw> draws = new List<SpriteDraw> { new SpriteDraw { Sprite = body.sprite,
                Matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, scale), Color = color, Order = int.MinValue } };
            draws.AddRange(visual.Face.Values);
            // Fallback when ObserveEquip has recorded nothing for this player.
            if (visual.Face.Count == 0)
            {
                foreach (CharacterItem item in player.GetComponentsInChildren<CharacterItem>(true))
                {
                    SpriteRenderer itemBody = item.GetComponent<SpriteRenderer>();
                    if (!itemBody || !itemBody.sprite) continue;
                    // A negative x scale mirrors the item's x position, while the drawn scale uses
                    // absolute values, so the sprite itself is not flipped.
                    float flip = item.transform.localScale.x < 0f ? -1f : 1f;
                    Vector3 position = item.transform.localPosition;
                    position.x *= flip;
                    float parentScale = Mathf.Abs(item.transform.parent.localScale.x);
                    draws.Add(new SpriteDraw { Sprite = itemBody.sprite, Color = itemBody.color, Order = itemBody.sortingOrder,
                        Matrix = Matrix4x4.TRS(position * parentScale, Quaternion.identity,
                            Vector3.one * Mathf.Abs(item.transform.localScale.x) * parentScale) });
                }
            }
            // minimumSize 0 frames the portrait to its content regardless of how small it is.
            Texture2D pixels = RasterSprites(draws, 0f);
            NativeColorGrade.Apply(pixels);
            pixels.name = "Kestrel canonical native face";
            // The previous portrait is destroyed before replacement because nothing else
            // references it.
            if (visual.Portrait) UnityEngine.Object.Destroy(visual.Portrait);
            visual.Portrait = pixels;
            visual.PortraitDirty = false;
            // Recording the signature and palette used for this capture lets Update's next check
            // compare against the state that was actually drawn.
            visual.PortraitSignature = PortraitSignature(player);
            visual.PortraitPalette = NativeColorGrade.Revision;
        }

        // ProjectileHit enables its trails/sprites only after setup and may destroy bullets after
        // a hit. Live impacts carry that observed state; reroll menu hovers cannot (their shared
        // gun has enabled, palette-exempt content purely for menu feedback).
        private static void CaptureBullet(PlayerVisual visual, GameObject bullet, bool live)
        {
            // Looked up first so the fallback bullet can use the player's current gun color even
            // if the capture throws.
            Gun activeGun = visual.Player && visual.Player.data != null && visual.Player.data.weaponHandler != null
                ? visual.Player.data.weaponHandler.gun : null;
            Texture2D oneOff = null;
            try
            {
                // Includes inactive trails; disabled ones still count toward the signature and
                // simply are not painted.
                TrailRenderer[] trails = bullet ? bullet.GetComponentsInChildren<TrailRenderer>(true) : new TrailRenderer[0];
                ProjectileHit hit = bullet ? bullet.GetComponent<ProjectileHit>() : null;
                RayCastTrail ray = bullet ? bullet.GetComponent<RayCastTrail>() : null;
                // Only bullets with trails get a native raster; without trails oneOff stays null
                // and the fallback path below applies.
                if (trails.Length != 0)
                {
                    // Match Area Randomiser's damage/extra-size profile, but cap enlarged visuals;
                    // the compact killfeed slot must not compress into a white cap.
                    float width = Caliber(hit, ray, live);
                    ulong signature = BulletSignature(bullet, trails, hit, width);
                    // Cache hits return at once, keeping Bullet pointing into the cache and
                    // skipping the destroy logic at the end.
                    if (visual.BulletCache.TryGetValue(signature, out Texture2D cached) && cached)
                    {
                        visual.Bullet = cached;
                        visual.NativeBullet = true;
                        return;
                    }
                    GlyphCanvas canvas = new GlyphCanvas(192);
                    // Widest trails are painted first so narrower ones land on top.
                    foreach (TrailRenderer trail in trails.OrderByDescending(t => t.widthMultiplier))
                    {
                        if (!trail.enabled) continue;
                        Gradient gradient = trail.colorGradient;
                        float trailWidth = TrailWidth(trail, width);
                        // 70 discs step from x 0.1 to 0.76 with radius growing toward half the
                        // trail width; the gradient is sampled at 1 - t, so gradient position 0
                        // lands at the head.
                        for (int i = 0; i < 70; i++)
                        {
                            float t = i / 69f;
                            Color color = gradient.Evaluate(1f - t);
                            canvas.Disc(Mathf.Lerp(0.1f, 0.76f, t),
                                0.5f, Mathf.Max(0.002f, trailWidth * 0.5f * t), color);
                        }
                    }
                    // Uses the projectile color unless it is exactly black, otherwise the first
                    // trail's start color; nearly transparent or near-black results become white.
                    Color trailColor = hit && hit.projectileColor != Color.black ? hit.projectileColor : trails[0].startColor;
                    if (trailColor.a < 0.1f || trailColor.maxColorComponent < 0.05f) trailColor = Color.white;
                    // Core disc at the head plus a smaller, slightly offset highlight mixed 72%
                    // toward white.
                    canvas.Disc(0.76f, 0.5f, width * 0.55f, trailColor);
                    canvas.Disc(0.78f, 0.515f, width * 0.25f, Color.Lerp(trailColor, Color.white, 0.72f));
                    OverlayCardSprites(canvas, bullet);

                    // The same filters appear in BulletSignature: skip systems directly under the
                    // root or named with "spark", and dim, transparent or low-saturation colors;
                    // at most 6 are drawn.
                    int particles = 0;
                    if (bullet)
                        foreach (ParticleSystem particle in bullet.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            if (particle.transform.parent == bullet.transform ||
                                particle.name.IndexOf("spark", StringComparison.OrdinalIgnoreCase) >= 0)
                                continue;
                            Color color = particle.main.startColor.colorMax;
                            if (color.a < 0.15f || color.maxColorComponent < 0.15f)
                                continue;
                            float h, s, v;
                            Color.RGBToHSV(color, out h, out s, out v);
                            if (s < 0.35f) continue;
                            color.a = 0.8f;
                            // Spread card effects along the round's horizontal flight axis.
                            float x = 0.32f + (particles % 3) * 0.14f;
                            // Example: the fourth accepted particle (particles = 3) sits at x 0.32
                            // + 0 * 0.14 = 0.32 and, being odd, at y 0.5 - width.
                            float y = particles % 2 == 0 ? 0.5f + width : 0.5f - width;
                            canvas.Disc(x, y, width * 0.22f, color);
                            if (++particles == 6) break;
                        }

                    // Copies the 192x96 block starting at row 48 of the canvas texture into a
                    // fresh texture, destroys the full one, and grades the strip.
                    Texture2D full = canvas.Texture("Kestrel native projectile trail and core");
                    oneOff = new Texture2D(192, 96, TextureFormat.RGBA32, false)
                    { name = full.name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                        hideFlags = HideFlags.HideAndDontSave };
                    oneOff.SetPixels(full.GetPixels(0, 48, 192, 96));
                    oneOff.Apply(false, false);
                    UnityEngine.Object.Destroy(full);
                    NativeColorGrade.Apply(oneOff);
                    // First-in-first-out eviction; if the evicted texture is the current Bullet,
                    // Bullet is cleared first so the code below does not keep a destroyed
                    // reference.
                    if (visual.BulletCache.Count >= BulletCacheLimit)
                    {
                        ulong old = visual.BulletCacheOrder.Dequeue();
                        Texture2D stale = visual.BulletCache[old];
                        visual.BulletCache.Remove(old);
                        if (visual.Bullet == stale) visual.Bullet = null;
                        if (stale) UnityEngine.Object.Destroy(stale);
                    }
                    visual.BulletCache[signature] = oneOff;
                    visual.BulletCacheOrder.Enqueue(signature);
                }
            }
            catch (Exception exception)
            {
                if (oneOff) UnityEngine.Object.Destroy(oneOff);
                oneOff = null;
                Plugin.Warn("Projectile visual fallback: " + exception.GetBaseException().Message);
            }
            // A capture that produced nothing keeps whatever bullet texture the player already
            // has.
            if (!oneOff && visual.Bullet) return;
            visual.NativeBullet = oneOff != null;
            // Only reached when there is no current bullet or a new raster exists; NativeBullet
            // records which of the two paths produced the texture.
            if (!oneOff) oneOff = DefaultBullet(activeGun);
            // The old texture is destroyed only if the cache does not own it, avoiding a double
            // destroy.
            if (visual.Bullet &&
                !visual.BulletCache.Values.Contains(visual.Bullet)) UnityEngine.Object.Destroy(visual.Bullet);
            visual.Bullet = oneOff;
        }

        /// <summary>
        /// Snaps to 1/1024 steps so tiny float jitter yields the same signature; 0.1234 becomes
        /// round(126.36)/1024 = 0.123046875.
        /// </summary>
        private static float Quantize(float value) => Mathf.Round(value * 1024f) / 1024f;

        /// <summary>
        /// Live rays with a positive size use that size directly. Otherwise damage^0.85/400 + 0.3 +
        /// extraSize is used, with damage 55 when there is no ProjectileHit. The result is scaled
        /// by 0.3 and clamped to 0.075..0.24. Example: damage 55 gives 30.15/400 + 0.3 ≈ 0.375,
        /// times 0.3 ≈ 0.1126, quantized to 0.1123.
        /// </summary>
        private static float Caliber(ProjectileHit hit, RayCastTrail ray, bool live)
        {
            // Card multipliers mutate the same native instance that later becomes the attack.
            float extra = live && ray && ray.size > 0f
                ? ray.size : Mathf.Pow(Mathf.Max(1f, hit ? hit.damage : 55f), 0.85f) / 400f + 0.3f +
                    (ray ? ray.extraSize : 0f);
            float effective = extra * 0.3f;
            return Quantize(Mathf.Clamp(effective, 0.075f, 0.24f));
        }

        /// <summary>
        /// Trail multiplier times the curve's start width (at least 0.05) times 0.22, clamped to
        /// 0.6..1.8 of the core width. With width 0.1123 and a 1x trail, 0.22 is clamped down to
        /// about 0.202.
        /// </summary>
        private static float TrailWidth(TrailRenderer trail, float width) =>
            Quantize(Mathf.Clamp(Mathf.Max(0.05f, trail.widthMultiplier * trail.widthCurve.Evaluate(0f)) * 0.22f,
                width * 0.6f, width * 1.8f));

        /// <summary>
        /// One FNV-1a style step on the whole 32-bit value: XOR in, then multiply by the 64-bit FNV
        /// prime.
        /// </summary>
        private static void Hash(ref ulong hash, int value) => hash = (hash ^ (uint)value) * 1099511628211UL;
        private static void Hash(ref ulong hash, Color color)
        {
            Hash(ref hash, color.r.GetHashCode());
            Hash(ref hash, color.g.GetHashCode());
            Hash(ref hash, color.b.GetHashCode());
            Hash(ref hash, color.a.GetHashCode());
        }

        /// <summary>
        /// Hashes every input the trail raster reads, in the same order and with the same filters,
        /// starting from the 64-bit FNV offset basis. Any change to the drawing in CaptureBullet or
        /// OverlayCardSprites must be mirrored here, or cache hits will return stale images.
        /// </summary>
        private static ulong BulletSignature(GameObject bullet, TrailRenderer[] trails,
            ProjectileHit hit, float width)
        {
            ulong hash = 14695981039346656037UL;
            Hash(ref hash, NativeColorGrade.Revision);
            Hash(ref hash, width.GetHashCode());
            foreach (TrailRenderer trail in trails.OrderByDescending(t => t.widthMultiplier))
            {
                Hash(ref hash, trail.enabled ? 1 : 0);
                if (!trail.enabled) continue;
                Hash(ref hash, TrailWidth(trail, width).GetHashCode());
                Gradient gradient = trail.colorGradient;
                // Samples the gradient at the same 70 positions the disc loop paints.
                for (int i = 0; i < 70; i++) Hash(ref hash, gradient.Evaluate(1f - i / 69f));
            }
            Hash(ref hash, hit ? hit.projectileColor : Color.black);
            Hash(ref hash, trails[0].startColor);
            // Same filter as OverlayCardSprites; only sprite identity and tint are hashed.
            foreach (SpriteRenderer sprite in bullet.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (!sprite.sprite || sprite.name == "Collider" || sprite.name == "Sprite" ||
                    sprite.color.a < 0.01f || IsGuideSprite(sprite, bullet.transform)) continue;
                Hash(ref hash, sprite.sprite.GetInstanceID());
                Hash(ref hash, sprite.color);
            }
            // Mirrors the particle filter and 6-item cap used when drawing, then hashes the
            // accepted count.
            int particles = 0;
            foreach (ParticleSystem particle in bullet.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particle.transform.parent == bullet.transform ||
                    particle.name.IndexOf("spark", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                Color particleColor = particle.main.startColor.colorMax;
                if (particleColor.a < 0.15f || particleColor.maxColorComponent < 0.15f) continue;
                float particleHue, particleSaturation, particleValue;
                Color.RGBToHSV(particleColor, out particleHue, out particleSaturation, out particleValue);
                if (particleSaturation < 0.35f) continue;
                Hash(ref hash, particleColor);
                if (++particles == 6) break;
            }
            Hash(ref hash, particles);
            return hash;
        }

        // Native Day/satellite effects are sprite trees on the prefab root and its tip child.
        private static void OverlayCardSprites(GlyphCanvas canvas, GameObject bullet)
        {
            // Stacks each accepted bullet sprite at (0.68, 0.5), scaled so its larger side spans
            // 0.36 canvas units; renderer transforms are not applied, only the sprite's own mesh
            // and tint.
            foreach (SpriteRenderer renderer in bullet.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (!renderer.sprite || renderer.name == "Collider" || renderer.name == "Sprite" ||
                    renderer.color.a < 0.01f || IsGuideSprite(renderer, bullet.transform)) continue;
                Sprite sprite = renderer.sprite;
                Bounds bounds = sprite.bounds;
                float extent = Mathf.Max(bounds.size.x, bounds.size.y);
                if (extent < 0.0001f) continue;
                SpritePixels source = ReadSprite(sprite.texture);
                Vector2[] vertices = sprite.vertices, uvs = sprite.uv;
                ushort[] triangles = sprite.triangles;
                Vector2[] local = new Vector2[vertices.Length];

                // Native card sprites sit around a ~0.2 spread unit; keep the 48px slot legible.
                const float visual = 0.36f;
                for (int i = 0; i < vertices.Length; i++)
                {
                    // Example: a sprite 2 units wide has extent 2, so a vertex 1 unit right of its
                    // bounds center lands at x 0.68 + 0.5 * 0.36 = 0.86.
                    local[i] = new Vector2(0.68f, 0.5f) + (vertices[i] - (Vector2)bounds.center) / extent * visual;
                }
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    canvas.SpriteTriangle(local[a], local[b], local[c], uvs[a], uvs[b], uvs[c],
                        renderer.color, source.Colors, source.Width, source.Height);
                }
            }
        }

        /// <summary>
        /// Walks from the sprite up to, but not including, the bullet root. A hit on any node on
        /// the path excludes the sprite, as does the root's direct child on that path holding
        /// either component anywhere below it, which excludes that whole branch. Sprites on the
        /// root itself return false.
        /// </summary>
        private static bool IsGuideSprite(SpriteRenderer sprite, Transform bullet)
        {
            for (Transform current = sprite.transform; current && current != bullet; current = current.parent)
            {
                // Scale/Forward are hit mechanics, not decorative. Treat both as guide overlays.
                if (current.GetComponent<RaycastSetScale>() || current.GetComponent<RaycastForward>() ||
                    (current.parent == bullet &&
                     (current.GetComponentInChildren<RaycastSetScale>(true) ||
                      current.GetComponentInChildren<RaycastForward>(true))))
                { return true; }
            }
            return false;
        }

        /// <summary>
        /// x, y pairs in the 64-unit icon space, read by Poly as closed polygons.
        /// </summary>
        private static readonly float[] DamageOuter = { 6f, 29f, 23f, 24f, 25f, 7f, 36f, 20f, 52f, 12f, 45f, 29f, 59f, 37f, 41f, 42f, 39f, 58f, 28f, 46f, 12f, 52f, 18f, 36f };
        private static readonly float[] DamageInner = { 30f, 20f, 26f, 34f, 34f, 31f, 30f, 44f, 42f, 27f, 34f, 30f, 37f, 20f };
        private static readonly float[] Fangs = { 8f, 14f, 19f, 19f, 32f, 21f, 45f, 19f, 56f, 14f, 53f, 34f, 45f, 49f, 40f, 27f, 24f, 27f, 19f, 49f, 11f, 34f };
        private static readonly float[] BounceArrow = { 45f, 16f, 59f, 9f, 58f, 25f, 53f, 21f };
        private static readonly float[] GunGrip = { 13f, 32f, 24f, 32f, 18f, 50f, 9f, 50f };
        private static readonly float[] GunMagazine = { 28f, 32f, 41f, 32f, 45f, 48f, 32f, 51f };
        private static readonly float[] ShieldOuter = { 32f, 5f, 55f, 13f, 53f, 34f, 45f, 48f, 32f, 59f, 19f, 48f, 11f, 34f, 9f, 13f };
        private static readonly float[] ShieldInner = { 32f, 12f, 48f, 18f, 46f, 33f, 40f, 43f, 32f, 50f, 24f, 43f, 18f, 33f, 16f, 18f };
        private static readonly float[] VoidArrow = { 20f, 32f, 32f, 47f, 44f, 32f, 40f, 32f, 32f, 40f, 24f, 32f };

        /// <summary>
        /// Samples each of 128x128 pixels at four points and writes white with alpha set by
        /// coverage. Icon space runs 0..64 with y pointing down, since Texture2D row 0 is the
        /// bottom row.
        /// </summary>
        private static Texture2D RasterIcon(BuildClass kind, bool isVoid)
        {
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    int covered = 0;
                    for (int oy = 0; oy < 2; oy++)
                        for (int ox = 0; ox < 2; ox++)
                            if (InsideIcon(kind, (x + 0.25f + ox * 0.5f) / 2f, (128 - y - 0.25f - oy * 0.5f) / 2f, isVoid)) covered++;
                    // Coverage of 0 to 4 samples gives alpha 0, 63, 127, 191 or 255.
                    pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(covered * 255 / 4));
                }
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                { name = "Kestrel's killfeed / " + (isVoid ? "Void" : kind.ToString()),
                    hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Each shape is a union of rectangles, thick segments and polygons in icon space; Damage
        /// and Block subtract an inner polygon to leave a ring.
        /// </summary>
        private static bool InsideIcon(BuildClass kind, float x, float y, bool isVoid)
        {
            if (isVoid)
                return Line(x,y,12,14,12,27,4)||Line(x,y,52,14,52,27,4)||Line(x,y,12,14,22,14,4)||Line(x,y,52,14,42,14,4)||
                    Line(x,y,32,8,32,43,4)||Poly(x,y,VoidArrow)||Line(x,y,15,54,49,54,4)||Line(x,y,17,59,47,59,2);
            switch (kind)
            {
                case BuildClass.Damage: return Poly(x,y,DamageOuter)&&!Poly(x,y,DamageInner);
                case BuildClass.Health: return Rect(x,y,25,7,14,50)||Rect(x,y,7,25,50,14);
                // A ring between radius 21 and 25, four tick lines and a center dot of radius 3,
                // all around (32,32).
                case BuildClass.Sniper: { float d=Vector2.Distance(new Vector2(x,y),new Vector2(32,32));
                    return (d>=21&&d<=25)||Line(x,y,32,4,32,20,3)||Line(x,y,32,44,32,60,3)||Line(x,y,4,32,20,32,3)||Line(x,y,44,32,60,32,3)||d<3; }
                case BuildClass.Sustain: return Poly(x,y,Fangs)||Line(x,y,23,43,32,50,3)||Line(x,y,32,50,41,43,3);
                case BuildClass.Ricochet: return Line(x,y,7,47,24,18,4)||Line(x,y,24,18,39,45,4)||Line(x,y,39,45,55,15,4)||
                    Poly(x,y,BounceArrow)||Line(x,y,5,55,25,55,3)||Line(x,y,25,9,41,9,3)||Line(x,y,35,55,55,55,3);
                case BuildClass.Magazine: return Rect(x,y,9,22,38,11)||Rect(x,y,47,24,13,5)||Rect(x,y,4,17,7,22)||
                    Poly(x,y,GunGrip)||Poly(x,y,GunMagazine)||Rect(x,y,25,16,14,6)||Line(x,y,13,11,24,11,2)||
                    Line(x,y,30,7,41,7,2)||Line(x,y,46,12,57,12,2);
                case BuildClass.Block: return Poly(x,y,ShieldOuter)&&!Poly(x,y,ShieldInner);
                // Unhandled kinds get a cross of two thick lines.
                default: return Line(x,y,18,32,46,32,4)||Line(x,y,32,18,32,46,4);
            }
        }

        /// <summary>
        /// Inclusive bounds, with top measured downward as in icon space.
        /// </summary>
        private static bool Rect(float x,float y,float left,float top,float width,float height)=>x>=left&&x<=left+width&&y>=top&&y<=top+height;
        /// <summary>
        /// Clamps the projection onto segment a-b to 0..1 and tests whether the point lies within
        /// half the width of the nearest segment point, comparing squared lengths.
        /// </summary>
        private static bool Line(float x,float y,float ax,float ay,float bx,float by,float width)
        {
            Vector2 p=new Vector2(x,y),a=new Vector2(ax,ay),d=new Vector2(bx-ax,by-ay);
            float t=Mathf.Clamp01(Vector2.Dot(p-a,d)/d.sqrMagnitude);
            return(p-a-d*t).sqrMagnitude<=width*width*.25f;
        }
        /// <summary>
        /// Even-odd crossing test: each edge (j to i, with j trailing i to close the polygon) that
        /// spans y and lies right of x toggles inside.
        /// </summary>
        private static bool Poly(float x,float y,params float[] points)
        {
            bool inside=false;int count=points.Length/2;
            for(int i=0,j=count-1;i<count;j=i++)
            {
                float xi=points[i*2],yi=points[i*2+1],xj=points[j*2],yj=points[j*2+1];
                if((yi>y)!=(yj>y)&&x<(xj-xi)*(y-yi)/(yj-yi)+xi)inside=!inside;
            }
            return inside;
        }

        /// <summary>
        /// Releases a visual's textures but leaves the Players entry, which callers remove; Bullet
        /// is destroyed separately only when the cache does not own it.
        /// </summary>
        private static void DestroyVisual(PlayerVisual visual)
        {
            if (visual.Portrait) UnityEngine.Object.Destroy(visual.Portrait);
            if (visual.Bullet && !visual.BulletCache.Values.Contains(visual.Bullet))
                UnityEngine.Object.Destroy(visual.Bullet);
            foreach (Texture2D texture in visual.BulletCache.Values)
                if (texture) UnityEngine.Object.Destroy(texture);
            visual.BulletCache.Clear();
            visual.BulletCacheOrder.Clear();
        }

        /// <summary>
        /// Releases every per-player and icon texture, drops cached sprite pixels, and disposes the
        /// color grading and build classifier state.
        /// </summary>
        internal static void Dispose()
        {
            foreach (PlayerVisual visual in Players.Values) DestroyVisual(visual);
            Players.Clear();
            ReadableSprites.Clear();
            foreach (Texture2D texture in Icons.Values) UnityEngine.Object.Destroy(texture);
            Icons.Clear();
            if (voidTexture) UnityEngine.Object.Destroy(voidTexture);
            NativeColorGrade.Dispose();
            BuildClassifier.Clear();
        }
    }
}
