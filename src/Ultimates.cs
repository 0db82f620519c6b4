/*
 * Reads ultimate-ability state from the optional ZipsUltimates assembly purely through reflection,
 * so this plug-in runs whether or not that assembly is loaded. UltimateBridge finds the controller
 * and damage-origin types lazily and reports each player's ultimate variant, charge, overheal
 * reserve and icon, and whether a damaging object came from an ultimate. Icons are rendered once
 * per variant by driving that assembly's painter into a mesh, rasterising it onto a GlyphCanvas
 * and caching the texture until Dispose. UltimateInputGuard, installed from Tick once the bridge
 * resolves, prefixes three input methods so ultimate input is withheld from the local device-less
 * player while KillfeedHud is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using InControl;
using UnityEngine;
namespace SolbeRel;

/// <summary>
/// Snapshot returned by UltimateBridge.Get; its defaults (no ultimate, empty strings, zero charge,
/// no icon) are what callers see whenever the bridge is unavailable or a read fails.
/// </summary>
internal sealed class UltimateInfo
{
    internal bool HasUltimate;
    internal string Variant = "";
    internal string Name = "";
    internal float Charge;
    internal Texture2D Icon;
}

internal static class UltimateBridge
{
    /// <summary>
    /// Covers public and non-public, instance and static members, so reflection also finds the
    /// other assembly's private fields and properties.
    /// </summary>
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    static Type controllerType;
    static Type originType;
    /// <summary>
    /// Unscaled time before which Resolve will not rescan the assemblies; unscaled time keeps
    /// retries going while the game's timescale is paused or slowed.
    /// </summary>
    static float retryAt;
    /// <summary>
    /// Set by the first Warn, so only one warning is logged for the whole session.
    /// </summary>
    static bool warned;
    /// <summary>
    /// Per-variant icon cache; null entries are kept so that a variant whose capture failed is not
    /// rendered again.
    /// </summary>
    static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Member lookups on the controller type, keyed by name; a null entry records that the name has
    /// neither a property nor a field.
    /// </summary>
    static readonly Dictionary<string, MemberInfo> controllerMembers = new Dictionary<string, MemberInfo>();
    internal static bool Available => Resolve();

    /// <summary>
    /// Returns true at once when the controller type is already known. Otherwise it scans loaded
    /// assemblies for one named ZipsUltimates, ignoring case, and succeeds only if the controller
    /// type exists; originType may still be null. The retry stamp is set before the scan, so both a
    /// missing assembly and a missing type wait three seconds: a failed call at 10.0 blocks further
    /// scans until 13.0.
    /// </summary>
    static bool Resolve()
    {
        if (controllerType != null)
        {
            return true;
        }
        if (Time.unscaledTime < retryAt)
        {
            return false;
        }
        retryAt = Time.unscaledTime + 3;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (string.Equals(assembly.GetName().Name, "ZipsUltimates", StringComparison.OrdinalIgnoreCase))
            {
                controllerType = assembly.GetType("ZipsUltimates.UltimateController", false);
                originType = assembly.GetType("ZipsUltimates.UltimateDamageOrigin", false);
                return controllerType != null;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads a named member by reflection, trying a property first and then a field. Lookups are
    /// cached only for the controller type; other types are looked up on each call. A null object,
    /// or a name with no such member, gives null.
    /// </summary>
    static object Read(object obj, string name)
    {
        if (obj == null)
        {
            return null;
        }
        Type type = obj.GetType();
        MemberInfo member;
        if (type == controllerType)
        {
            if (!controllerMembers.TryGetValue(name, out member))
            {
                member = (MemberInfo)type.GetProperty(name, Members) ?? type.GetField(name, Members);
                controllerMembers[name] = member;
            }
        }
        else
        {
            member = (MemberInfo)type.GetProperty(name, Members) ?? type.GetField(name, Members);
        }
        if (member is FieldInfo field)
        {
            return field.GetValue(obj);
        }
        if (member is PropertyInfo property)
        {
            return property.GetValue(obj, null);
        }
        return null;
    }

    /// <summary>
    /// True only when the member holds a boxed bool true; a missing member, null, or any other type
    /// counts as false.
    /// </summary>
    static bool Flag(object obj, string name)
    {
        return Equals(Read(obj, name), true);
    }

    /// <summary>
    /// Returns a fresh UltimateInfo on each call. A player without the controller component, or
    /// whose HasUltimate is not true, gets the empty default. An exception partway through is
    /// reported once through Warn, and the partly filled info is returned with the fields set
    /// before the failure.
    /// </summary>
    internal static UltimateInfo Get(Player player)
    {
        UltimateInfo info = new UltimateInfo();
        if (player == null || !Resolve())
        {
            return info;
        }
        try
        {
            Component controller = player.GetComponent(controllerType);
            if (controller == null || !Flag(controller, "HasUltimate"))
            {
                return info;
            }
            info.HasUltimate = true;
            info.Variant = Variant(controller);
            info.Name = Name(info.Variant);
            object state = Read(controller, "State");
            // State may be null, in which case Read yields null and Charge stays 0. Only a float
            // charge is accepted, and it is clamped to 0–100, so 130 reads as 100.
            object charge = Read(state, "Charge");
            if (charge is float value)
            {
                info.Charge = Mathf.Clamp(value, 0, 100);
            }
            info.Icon = Icon(info.Variant);
        }
        catch (Exception ex)
        {
            Warn(ex);
        }
        return info;
    }

    /// <summary>
    /// Checks the family flags in a fixed order, and the first true one decides; each family then
    /// picks one of two ids by its sub-flag. Example: IsGuard and IsFortress true give
    /// dont-miss-now even if IsVeil is also true. With no family flag set, the result falls through
    /// to the ground-zero pair, so a controller with every flag false yields ground-zero-nuke.
    /// </summary>
    static string Variant(object c)
    {
        if (Flag(c, "IsArsenal"))
        {
            return Flag(c, "IsLauncher") ? "kaboom-bitch" : "real-fucking-gun";
        }
        if (Flag(c, "IsGuard"))
        {
            return Flag(c, "IsFortress") ? "dont-miss-now" : "spiky-defense";
        }
        if (Flag(c, "IsVeil"))
        {
            return Flag(c, "IsTimeStop") ? "stop-right-there" : "invisibility";
        }
        if (Flag(c, "IsPeek"))
        {
            return Flag(c, "IsPeekBoom") ? "peek-a-boom" : "peek-a-boo";
        }
        if (Flag(c, "IsStrike"))
        {
            return Flag(c, "IsOrbital") ? "orbital-cannon" : "heat-seeking-missiles";
        }
        if (Flag(c, "IsRain"))
        {
            return Flag(c, "IsRainingDeath") ? "raining-death" : "raining-bullets";
        }
        return Flag(c, "IsSupernova") ? "ground-zero-supernova" : "ground-zero-nuke";
    }

    /// <summary>
    /// Maps a variant id to its display title; any other id, including the ultimate fallback from
    /// GetDamageUltimateId, shows as ULTIMATE.
    /// </summary>
    internal static string Name(string variant) => variant switch
    {
        "kaboom-bitch" => "KABOOM BITCH",
        "real-fucking-gun" => "REAL FUCKING GUN",
        "dont-miss-now" => "DON'T MISS NOW",
        "spiky-defense" => "SPIKY DEFENSE",
        "stop-right-there" => "STOP RIGHT THERE",
        "invisibility" => "INVISIBILITY",
        "peek-a-boom" => "PEEK-A-BOOM",
        "peek-a-boo" => "PEEK-A-BOO",
        "orbital-cannon" => "ORBITAL CANNON",
        "heat-seeking-missiles" => "HEAT-SEEKING MISSILES",
        "raining-death" => "RAINING DEATH",
        "raining-bullets" => "RAINING BULLETS",
        "ground-zero-supernova" => "GROUND ZERO: SUPERNOVA",
        "ground-zero-nuke" => "GROUND ZERO: NUKE",
        _ => "ULTIMATE"
    };

    internal static bool IsUltimate(GameObject weapon)
    {
        return IsUltimateDamage(weapon);
    }

    /// <summary>
    /// Damage counts as ultimate damage when the damaging object carries the damage-origin
    /// component. Without the assembly or that type, the result is always false.
    /// </summary>
    internal static bool IsUltimateDamage(GameObject weapon)
    {
        if (weapon == null || !Resolve() || originType == null)
        {
            return false;
        }
        try
        {
            return weapon.GetComponent(originType) != null;
        }
        catch (Exception ex)
        {
            Warn(ex);
            return false;
        }
    }

    /// <summary>
    /// Gives an empty string for damage that is not from an ultimate. The origin's SupernovaPrimary
    /// flag takes precedence. Otherwise the id comes from the attacker's controller as it is at the
    /// time of the call, and a missing attacker, a missing controller or a reflection error yields
    /// ultimate.
    /// </summary>
    internal static string GetDamageUltimateId(GameObject weapon, Player attacker)
    {
        if (!IsUltimateDamage(weapon))
        {
            return "";
        }
        try
        {
            if (Flag(weapon.GetComponent(originType), "SupernovaPrimary"))
            {
                return "ground-zero-supernova";
            }
            Component controller = attacker != null ? attacker.GetComponent(controllerType) : null;
            return controller != null ? Variant(controller) : "ultimate";
        }
        catch (Exception ex)
        {
            Warn(ex);
            return "ultimate";
        }
    }

    /// <summary>
    /// Reads the controller's Overheal value. For a player without the controller, GetComponent
    /// returns null and Read returns null, so the result is 0; negative values are clamped to 0.
    /// </summary>
    internal static float Reserve(Player player)
    {
        if (player == null || !Resolve())
        {
            return 0;
        }
        try
        {
            object overheal = Read(player.GetComponent(controllerType), "Overheal");
            return overheal is float value ? Mathf.Max(0, value) : 0;
        }
        catch (Exception ex)
        {
            Warn(ex);
            return 0;
        }
    }

    internal static float GetReserve(Player player) => Reserve(player);

    /// <summary>
    /// Returns the cached texture for a variant and renders it on first request. A failure is
    /// warned about once and cached as null, so each variant is attempted at most once until
    /// Dispose clears the cache.
    /// </summary>
    internal static Texture2D Icon(string variant)
    {
        if (string.IsNullOrEmpty(variant) || !Resolve())
        {
            return null;
        }
        if (icons.TryGetValue(variant, out Texture2D texture))
        {
            return texture;
        }
        try
        {
            texture = Capture(variant);
        }
        catch (Exception ex)
        {
            Warn(ex);
            texture = null;
        }
        icons[variant] = texture;
        return texture;
    }

    /// <summary>
    /// Builds a vertex mesh by calling the painter's methods by reflection and rasterises it into a
    /// texture. Hud draws the base frame into a fresh ArtMesh, then one family method adds the
    /// variant's symbol; ground-zero-nuke gets the frame alone, and ground-zero-supernova gets only
    /// a tint. A missing type or method makes this throw, and Icon catches it.
    /// </summary>
    static Texture2D Capture(string variant)
    {
        Assembly assembly = controllerType.Assembly;
        Type mesh = assembly.GetType("ZipsUltimates.ArtMesh", true);
        Type painter = assembly.GetType("ZipsUltimates.UltimatePainter", true);
        object art = Activator.CreateInstance(mesh, true);
        // The arguments are boxed floats and a bool, so the painter's parameter types and their
        // order must match exactly, or Invoke throws.
        painter.GetMethod("Hud", Members).Invoke(null, new[] { art, 108f, 108f, 100f, true, 0f, 0f });
        string method = null;
        object arg = null;
        if (variant == "kaboom-bitch" || variant == "real-fucking-gun")
        {
            method = "ArsenalIcon";
            arg = variant == "kaboom-bitch";
        }
        else if (variant is "spiky-defense" or "dont-miss-now" or "invisibility" or "stop-right-there")
        {
            method = "GuardVeilIcon";
            // Guard and veil share one painter method that is selected by index: spiky-defense 1,
            // dont-miss-now 2, invisibility 3, stop-right-there 4.
            arg = variant == "spiky-defense" ? 1 : variant == "dont-miss-now" ? 2 : variant == "invisibility" ? 3 : 4;
        }
        else if (variant is "peek-a-boo" or "peek-a-boom")
        {
            method = "PeekIcon";
            arg = variant == "peek-a-boom";
        }
        else if (variant is "heat-seeking-missiles" or "orbital-cannon")
        {
            method = "StrikeIcon";
            arg = variant == "orbital-cannon";
        }
        else if (variant is "raining-bullets" or "raining-death")
        {
            method = "RainIcon";
            arg = variant == "raining-death";
        }
        if (method != null)
        {
            painter.GetMethod(method, Members).Invoke(null, new[] { art, 108f, arg });
        }
        else if (variant == "ground-zero-supernova")
        {
            painter.GetMethod("TintSupernova", Members).Invoke(null, new[] { art });
        }
        bool arsenal = variant is "kaboom-bitch" or "real-fucking-gun";
        if (arsenal)
        {
            // Arsenal variants drop the mesh drawn so far and start a new one that holds only the
            // weapon model, so their texture shows the launcher or rifle without the frame.
            art = Activator.CreateInstance(mesh, true);
            if (variant == "kaboom-bitch")
            {
                painter.GetMethod("LauncherModel", Members).Invoke(null, new[] { art });
            }
            else
            {
                painter.GetMethod("RifleModel", Members).Invoke(null, new object[] { art, 0f });
            }
        }
        // Vertices and Indices are read as untyped lists. Each vertex's X, Y and Color fields and
        // each color's R, G, B and A fields are unboxed as float, so those fields must be floats.
        IList vertices = (IList)mesh.GetField("Vertices", Members).GetValue(art);
        IList indices = (IList)mesh.GetField("Indices", Members).GetValue(art);
        Vector2[] uvs = new Vector2[vertices.Count];
        Color[] colors = new Color[vertices.Count];
        for (int i = 0; i < vertices.Count; i++)
        {
            object vertex = vertices[i];
            Type vertexType = vertex.GetType();
            float x = (float)vertexType.GetField("X", Members).GetValue(vertex);
            float y = (float)vertexType.GetField("Y", Members).GetValue(vertex);
            object color = vertexType.GetField("Color", Members).GetValue(vertex);
            Type valueType = color.GetType();
            colors[i] = new Color((float)valueType.GetField("R", Members).GetValue(color), (float)valueType.GetField("G", Members).GetValue(color), (float)valueType.GetField("B", Members).GetValue(color), (float)valueType.GetField("A", Members).GetValue(color));
            // Maps mesh coordinates to 0–1 texture space. Frame art spans −28 to 28, so x = 28
            // lands at u = 1 and x = 0 at the centre. Weapon models fit x from −1.2 to 1.7
            // (shifted by 0.25) and y from −1.45 to 1.45.
            uvs[i] = arsenal ? new Vector2((x - .25f) / 2.9f + .5f, y / 2.9f + .5f) : new Vector2(x / 56f + .5f, y / 56f + .5f);
        }
        // Canvas pixels form a flat row-major array of Size × Size entries, indexed below as y *
        // Size + x.
        GlyphCanvas canvas = new GlyphCanvas(192);
        // Indices are consumed in triples; one or two trailing indices that do not complete a
        // triangle are ignored.
        for (int i = 0; i + 2 < indices.Count; i += 3)
        {
            int a = (int)indices[i], b = (int)indices[i + 1], c = (int)indices[i + 2];
            canvas.Triangle(uvs[a], uvs[b], uvs[c], colors[a], colors[b], colors[c]);
        }
        for (int y = 0; y < canvas.Size; y++)
        {
            for (int x = 0; x < canvas.Size; x++)
            {
                int i = y * canvas.Size + x;
                Color c = canvas.Pixels[i];
                float saturation = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                // A pixel is cleared when its brightest channel is too dark (below 0.1 for weapon
                // models, 0.42 otherwise) or when it lies outside a circle of radius 0.47 × Size.
                // With Size 192, that is about 90.2 pixels from the centre at 96, 96.
                if (saturation < (arsenal ? .1f : .42f) || Vector2.Distance(new Vector2(x + .5f, y + .5f), Vector2.one * (canvas.Size * .5f)) > canvas.Size * .47f)
                {
                    canvas.Pixels[i] = Color.clear;
                    continue;
                }
                // Every surviving supernova pixel is recoloured to one fixed tint at full
                // strength, so the lift below leaves it unchanged.
                if (variant == "ground-zero-supernova")
                {
                    c.r = .78f;
                    c.g = .42f;
                    c.b = 1;
                    saturation = 1;
                }
                // Brightens dim pixels so their brightest channel reaches at least 0.86 while
                // keeping their hue. A pixel whose top channel is 0.5 gets lift 1.72, which turns
                // 0.5 into 0.86 and 0.25 into 0.43, while one at 0.86 or above gets lift 1. The
                // threshold above keeps the divisor at 0.1 or more.
                float lift = Mathf.Max(1, .86f / saturation);
                c.r = Mathf.Min(1, c.r * lift);
                c.g = Mathf.Min(1, c.g * lift);
                c.b = Mathf.Min(1, c.b * lift);
                canvas.Pixels[i] = c;
            }
        }
        return canvas.Texture("Zip ultimate symbol " + variant);
    }

    /// <summary>
    /// Logs only the first exception ever passed in, as its base message; every later failure from
    /// the bridge stays silent.
    /// </summary>
    static void Warn(Exception ex)
    {
        if (warned)
        {
            return;
        }
        warned = true;
        Debug.LogWarning("[zip's killfeed] Optional zip's ults display unavailable: " + ex.GetBaseException().Message);
    }

    /// <summary>
    /// Called repeatedly; once the guard is installed, or while the bridge is unresolved, it
    /// returns at once.
    /// </summary>
    internal static void Tick()
    {
        UltimateInputGuard.EnsureInstalled();
    }

    internal static void Dispose()
    {
        // Destroys each cached icon texture and empties the cache, so a later Icon call renders
        // the texture again.
        foreach (KeyValuePair<string, Texture2D> pair in icons)
        {
            if (pair.Value != null)
            {
                UnityEngine.Object.Destroy(pair.Value);
            }
        }
        icons.Clear();
        // The unloading plug-in removed the guard's patches, so a reloaded one installs them again.
        UltimateInputGuard.installed = false;
    }
}

/// <summary>
/// Harmony prefixes on ultimate input methods that withhold input from the locally owned player
/// whose action set has no Device, while the killfeed HUD is open.
/// </summary>
internal static class UltimateInputGuard
{
    /// <summary>
    /// Set before patching is attempted, so a failed install is not retried until Dispose resets
    /// it.
    /// </summary>
    internal static bool installed;
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    internal static void EnsureInstalled()
    {
        if (installed || !UltimateBridge.Available)
        {
            return;
        }
        installed = true;
        try
        {
            // This lookup matches the assembly name exactly, unlike the case-insensitive search in
            // UltimateBridge.Resolve.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ZipsUltimates");
            if (assembly == null)
            {
                return;
            }
            Harmony harmony = new Harmony(Plugin.Id);
            Patch(harmony, assembly, "ZipsUltimates.UltimateController", "PollInput", nameof(PollInput));
            Patch(harmony, assembly, "ZipsUltimates.ArsenalState", "Fire", nameof(Fire));
            Patch(harmony, assembly, "ZipsUltimates.Plugin", "RequestArsenalInput", nameof(RequestInput));
        }
        catch (Exception ex)
        {
            Plugin.Warn("Optional ultimate mouse guard unavailable: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Returns without patching when the type or method is absent, so one missing target does not
    /// stop the others. The prefix is found by name among this class's static non-public methods
    /// and is given Priority.First, which places it ahead of other prefixes on the same method.
    /// </summary>
    static void Patch(Harmony harmony, Assembly assembly, string typeName, string methodName, string prefix)
    {
        Type type = assembly.GetType(typeName, false);
        MethodInfo target = type?.GetMethod(methodName, Members);
        if (target == null)
        {
            return;
        }
        MethodInfo method = typeof(UltimateInputGuard).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic);
        harmony.Patch(target, prefix: new HarmonyMethod(method) { priority = Priority.First });
    }

    /// <summary>
    /// True only while KillfeedHud is open and the controller's object has CharacterData owned by
    /// this client (view.IsMine) whose playerActions has no Device. Any other case, including an
    /// argument that is not a Component, returns false.
    /// </summary>
    static bool ConsumesMouse(object controller)
    {
        if (!KillfeedHud.IsOpen)
        {
            return false;
        }
        Component component = controller as Component;
        CharacterData data = component != null ? component.GetComponent<CharacterData>() : null;
        return data != null && data.view != null && data.view.IsMine && data.playerActions != null && data.playerActions.Device == null;
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so the controller does not
    /// poll input on that call.
    /// </summary>
    static bool PollInput(object __instance)
    {
        return !ConsumesMouse(__instance);
    }

    /// <summary>
    /// __0 is Fire's first argument, which is tested as the controller; the shot is skipped while
    /// the mouse is consumed.
    /// </summary>
    static bool Fire(object __0)
    {
        return !ConsumesMouse(__0);
    }

    /// <summary>
    /// Lets the original method run, but first forces its second argument, passed by reference, to
    /// false.
    /// </summary>
    static void RequestInput(object __0, ref bool __1)
    {
        if (ConsumesMouse(__0))
        {
            __1 = false;
        }
    }
}
