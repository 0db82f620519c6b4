/*
 * Commands that change a player's cards, gear and input device, the menus, the mouse and the
 * cursor. Commands that change what is drawn end with Host.Frame, so a later show reads the new
 * screen. A bad word raises ArgumentException, which Execute reports along with the usage.
 */
using System;
using System.Linq;
using InControl;
using UnityEngine;

namespace SolbeRel.Example
{
    internal sealed partial class Script
    {
        [Command("card <id> <card name>")]
        private void Card(string[] args)
        {
            Player player = World.Find(Int(args, 0));
            // The name is every word from the second on, joined by single spaces: "card 2 Big
            // Shot" asks World.Card for "Big Shot". Word fails first when no name is given.
            World.Give(player, World.Card(Word(args, 1) + string.Concat(args.Skip(2).Select(w => " " + w))));
        }

        [Command("equip <id> eyes|visor")]
        private void Equip(string[] args)
        {
            World.Equip(World.Find(Int(args, 0)), Word(args, 1));
            Host.Frame();
        }

        [Command("escmenu on|off")]
        private void EscMenu(string[] args)
        {
            EscapeMenuHandler.isEscMenu = Either(args, 0, "on", "off");
            Host.Frame();
        }

        [Command("mainmenu on|off")]
        private void MainMenu(string[] args)
        {
            (MainMenuHandler.instance ?? new GameObject("Main menu").AddComponent<MainMenuHandler>()).isOpen = Either(args, 0, "on", "off");
            Host.Frame();
        }

        [Command("controller <id> on|off")]
        private void Controller(string[] args)
        {
            // "on" plugs in a new InputDevice, and "off" sets the device to null.
            World.Find(Int(args, 0)).data.playerActions.Device = Either(args, 1, "on", "off") ? new InputDevice() : null;
        }

        [Command("mouse down|up")]
        private void Mouse(string[] args)
        {
            Host.SetMouse(960f, 1060f, Either(args, 0, "down", "up"));
            Host.Frame();
        }

        [Command("fire <id>")]
        private void Fire(string[] args)
        {
            int id = Int(args, 0);
            output.WriteLine("player " + id + (World.Fire(World.Find(id)) ? " fires" : " does not fire"));
        }

        [Command("cursor [hide|show]")]
        private void CursorState(string[] args)
        {
            if (args.Length > 0)
            {
                // In play the game hides and locks the cursor.
                Cursor.visible = Either(args, 0, "show", "hide");
                // A shown cursor is freed, and a hidden one is locked.
                Cursor.lockState = Cursor.visible ? CursorLockMode.None : CursorLockMode.Locked;
            }
            output.WriteLine("cursor " + (Cursor.visible ? "shown" : "hidden") + ", " + Cursor.lockState.ToString().ToLowerInvariant());
        }

        /// <summary>True for the first word, false for the second; anything else is a bad argument.</summary>
        private static bool Either(string[] args, int index, string yes, string no)
        {
            // Lowering the word makes the match ignore case, so yes and no must be passed in lower
            // case. The error still quotes the word as typed.
            string word = Word(args, index).ToLowerInvariant();
            if (word != yes && word != no) throw new ArgumentException("'" + args[index] + "' is neither " + yes + " nor " + no);
            return word == yes;
        }
    }
}
