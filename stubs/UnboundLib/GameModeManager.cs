// Stand-in for the UnboundLib mod framework: game-mode hooks kept per key, run by the host.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler
    {
    }

    public static class GameModeManager
    {
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks = new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (!hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list))
            {
                list = new List<Func<IGameModeHandler, IEnumerator>>();
                hooks[key] = list;
            }
            list.Add(action);
        }

        public static void RemoveHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list))
            {
                list.Remove(action);
            }
        }

        /// <summary>
        /// The host's part: runs every hook of the key, in the order added, each coroutine to its
        /// end at once (nested coroutines included; other yielded values are skipped). The handler
        /// passed is null. Returns how many hooks ran.
        /// </summary>
        public static int TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out List<Func<IGameModeHandler, IEnumerator>> list))
            {
                return 0;
            }
            Func<IGameModeHandler, IEnumerator>[] snapshot = list.ToArray();
            foreach (Func<IGameModeHandler, IEnumerator> hook in snapshot)
            {
                RunToEnd(hook(null));
            }
            return snapshot.Length;
        }

        private static void RunToEnd(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
            {
                if (routine.Current is IEnumerator inner)
                {
                    RunToEnd(inner);
                }
            }
        }
    }
}
