// Stand-in for the game's cards: CardInfo with its printed stat rows, and CardChoice with every card in the game.
using System;
using UnityEngine;

/// <summary>One printed row of a card: the stat, the amount text and whether it is shown as a gain.</summary>
[Serializable]
public class CardInfoStat
{
    public string stat;
    public string amount;
    public bool positive;
}

/// <summary>A card. Its changes are the Gun, Block and CharacterStatModifiers components on its object.</summary>
public class CardInfo : MonoBehaviour
{
    public string cardName;
    public CardInfoStat[] cardStats = new CardInfoStat[0];
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
