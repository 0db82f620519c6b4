/*
 * Commands that void, heal, kill and revive a player found by id, working on the player's health
 * handler directly.
 */
using UnityEngine;

namespace SolbeRel.Example
{
    internal sealed partial class Script
    {
        [Command("void <victim>")]
        private void Void(string[] args)
        {
            Player victim = World.Find(Int(args, 0));
            victim.GetComponent<OutOfBoundsHandler>().RPCA_DisplayOutOfBounds(victim.transform.position);
            // The fall out of the map is deadly: out-of-bounds damage of twice the maximum health, with no attacker.
            victim.data.healthHandler.CallTakeDamage(new Vector2(0f, -2f) * victim.data.maxHealth, victim.transform.position);
        }

        [Command("heal <id> <amount>")]
        private void Heal(string[] args)
        {
            // The amount is read as an invariant-culture float, so "12.5" works and "12,5" is a
            // bad argument.
            World.Find(Int(args, 0)).data.healthHandler.Heal(Float(args, 1));
        }

        [Command("phoenix <id>")]
        private void Phoenix(string[] args)
        {
            HealthHandler health = World.Find(Int(args, 0)).data.healthHandler;
            // Revive follows the phoenix death in the same command, with no frame run between
            // them.
            health.RPCA_Die_Phoenix(new Vector2(0f, -1f));
            health.Revive();
        }

        [Command("revive <id>")]
        private void Revive(string[] args)
        {
            World.Find(Int(args, 0)).data.healthHandler.Revive();
        }
    }
}
