// Stand-in for LethalLib (the plug-in is not available here): network prefabs and store items that mods
// register are kept, and handed on to the game when it starts (GameStart.Apply): the prefabs to the
// NetworkManager, the items to the game's item list and the terminal's buyable items.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!prefabs.Contains(prefab)) prefabs.Add(prefab);
        }
    }

    public static class Items
    {
        internal class ShopItem
        {
            public Item item;
            public TerminalNode buyNode1;
            public TerminalNode buyNode2;
            public TerminalNode itemInfo;
            public int price;
        }

        internal static readonly List<ShopItem> shopItems = new List<ShopItem>();

        /// <summary>A store item; a price of -1 keeps the item's own creditsWorth.</summary>
        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            if (price == -1) price = shopItem.creditsWorth;
            else shopItem.creditsWorth = price;
            shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });
        }
    }

    /// <summary>The host's call when the game starts, where LethalLib hands what was registered on to the game.</summary>
    public static class GameStart
    {
        public static void Apply(NetworkManager networkManager, StartOfRound startOfRound, Terminal terminal)
        {
            if (networkManager != null)
                foreach (var prefab in NetworkPrefabs.prefabs) networkManager.AddNetworkPrefab(prefab);
            foreach (var shopItem in Items.shopItems)
            {
                if (startOfRound != null && startOfRound.allItemsList != null && !startOfRound.allItemsList.itemsList.Contains(shopItem.item))
                    startOfRound.allItemsList.itemsList.Add(shopItem.item);
                if (terminal != null && System.Array.IndexOf(terminal.buyableItemsList, shopItem.item) < 0)
                {
                    var list = new List<Item>(terminal.buyableItemsList) { shopItem.item };
                    terminal.buyableItemsList = list.ToArray();
                }
            }
        }
    }
}

namespace LethalLib.Extras
{
    // src/ names this namespace in its usings; LethalLib keeps its map-object definitions here.
    public class SpawnableMapObjectDef : UnityEngine.ScriptableObject
    {
    }
}
