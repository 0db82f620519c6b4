// Stand-in for the optional companion mod "zip's ults" (assembly ZipsUltimates), which the plug-in
// reads only by reflection: the per-player controller, the damage marker, and the input entry points
// that the plug-in's input guard patches, and the mod's own patch that lets overheal soak a hit.
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZipsUltimates
{
    /// <summary>Sits on a player's object. The Is* flags name the ultimate's family and variant.</summary>
    public sealed class UltimateController : MonoBehaviour
    {
        public bool HasUltimate;
        public bool IsArsenal, IsLauncher, IsGuard, IsFortress, IsVeil, IsTimeStop, IsPeek, IsPeekBoom, IsStrike, IsOrbital, IsRain, IsRainingDeath, IsSupernova;
        public UltimateState State = new UltimateState();
        public float Overheal;
        /// <summary>Set by PollInput: the fire input (left mouse button) is held.</summary>
        public bool FireHeld;
        /// <summary>Set by Plugin.RequestArsenalInput.</summary>
        public bool ArsenalInput;

        /// <summary>The mod patches the game once: a player's overheal takes a hit before health does.</summary>
        static UltimateController()
        {
            new Harmony("zips.ultimates").Patch(AccessTools.Method(typeof(HealthHandler), "DoDamage"), new HarmonyMethod(typeof(UltimateController), nameof(Soak)));
        }

        private static void Soak(HealthHandler __instance, ref Vector2 damage)
        {
            UltimateController controller = __instance.GetComponent<UltimateController>();
            if (controller == null || controller.Overheal <= 0f)
            {
                return;
            }
            float soaked = Mathf.Min(controller.Overheal, damage.magnitude);
            controller.Overheal -= soaked;
            damage -= damage.normalized * soaked;
        }

        private void Update()
        {
            PollInput();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PollInput()
        {
            FireHeld = Input.GetMouseButton(0);
        }
    }

    public sealed class UltimateState
    {
        /// <summary>0 to 100.</summary>
        public float Charge;
    }

    /// <summary>Marks an object whose damage comes from an ultimate.</summary>
    public sealed class UltimateDamageOrigin : MonoBehaviour
    {
        public bool SupernovaPrimary;
    }

    public sealed class ArsenalState
    {
        public int Shots;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire(UltimateController controller)
        {
            Shots++;
        }
    }

    public static class Plugin
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RequestArsenalInput(UltimateController controller, bool held)
        {
            if (controller != null)
            {
                controller.ArsenalInput = held;
            }
        }
    }
}
