// Stand-in for the UnboundLib mod framework: the mod-options menu registry.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnboundLib
{
    public static class Unbound
    {
        /// <summary>Every registered menu, in registration order; the host opens one with ModMenu.Open.</summary>
        public static readonly List<ModMenu> Menus = new List<ModMenu>();

        public static void RegisterMenu(string name, Action buttonAction, Action<GameObject> guiAction, GameObject parentForMenu = null, bool showInPauseMenu = false)
        {
            Menus.Add(new ModMenu(name, buttonAction, guiAction, parentForMenu, showInPauseMenu));
        }
    }

    public sealed class ModMenu
    {
        public readonly string Name;
        public readonly Action ButtonAction;
        public readonly Action<GameObject> GuiAction;
        public readonly GameObject Parent;
        public readonly bool ShowInPauseMenu;

        internal ModMenu(string name, Action buttonAction, Action<GameObject> guiAction, GameObject parent, bool showInPauseMenu)
        {
            Name = name;
            ButtonAction = buttonAction;
            GuiAction = guiAction;
            Parent = parent;
            ShowInPauseMenu = showInPauseMenu;
        }

        /// <summary>
        /// What pressing the menu's button does: runs the button action, then builds a fresh menu
        /// object. Its controls are the MenuControl components on its children.
        /// </summary>
        public GameObject Open()
        {
            GameObject menu = new GameObject(Name);
            if (Parent != null)
            {
                menu.transform.parent = Parent.transform;
            }
            if (ButtonAction != null)
            {
                ButtonAction();
            }
            if (GuiAction != null)
            {
                GuiAction(menu);
            }
            return menu;
        }
    }
}
