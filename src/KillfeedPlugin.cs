/*
 * Declares the build categories and two Harmony postfixes that run after Gun.BulletInit and
 * CharacterCreatorItemEquipper.Equip and pass the game's instance and call arguments to
 * PresentationAssets, so it sees each spawned bullet and each equipped character item.
 */
using HarmonyLib;
using UnityEngine;
namespace SolbeRel;

internal enum BuildClass
{
    Unclassified,
    Damage,
    Health,
    Sniper,
    Sustain,
    Ricochet,
    Magazine,
    Block
}

[HarmonyPatch(typeof(Gun), "BulletInit")]
internal static class KillfeedBulletVisualPatch
{
    [HarmonyPostfix]
    static void Postfix(Gun __instance, GameObject bullet)
    {
        PresentationAssets.ObserveBullet(__instance, bullet);
    }
}

[HarmonyPatch(typeof(CharacterCreatorItemEquipper), "Equip")]
internal static class CanonicalFaceSlotPatch
{
    static void Postfix(CharacterCreatorItemEquipper __instance, CharacterItem newSprite, CharacterItemType itemType, Vector2 offset, int slotNr)
    {
        PresentationAssets.ObserveEquip(__instance, newSprite, itemType, offset, slotNr);
    }
}
