// Stand-in for the game's flow and menus: GameManager, the Arms Race and sandbox game modes, and the menu flags.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool isPlaying;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Marks the game and every player as playing.</summary>
    internal static void Play()
    {
        if (instance != null) instance.isPlaying = true;
        if (PlayerManager.instance == null) return;
        foreach (Player player in PlayerManager.instance.players)
        {
            if (player && player.data) player.data.isPlaying = true;
        }
    }
}

/// <summary>The Arms Race game mode.</summary>
public class GM_ArmsRace : MonoBehaviour
{
    /// <summary>Starts play with every player revived.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        GameManager.Play();
        ReviveAll();
    }

    /// <summary>A rematch: every player loses their cards and is revived.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetMatch()
    {
        if (PlayerManager.instance != null)
        {
            foreach (Player player in PlayerManager.instance.players)
            {
                if (player && player.data) player.data.currentCards.Clear();
            }
        }
        ReviveAll();
    }

    private static void ReviveAll()
    {
        if (PlayerManager.instance == null) return;
        foreach (Player player in PlayerManager.instance.players)
        {
            if (player && player.data && player.data.healthHandler) player.data.healthHandler.Revive();
        }
    }
}

/// <summary>The sandbox game mode: play starts when it starts.</summary>
public class GM_Test : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        GameManager.Play();
    }
}

public class EscapeMenuHandler : MonoBehaviour
{
    public static bool isEscMenu;
}

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;
    public bool isOpen;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
