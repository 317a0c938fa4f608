// Replacement for KydlCore's item/piece contributions: KyItems.Contribute checks a mod's piece or
// item and, when it is to be registered in the game, keeps its prefab in the scene's prefab lists
// (now and in later scenes) and lists a piece in KyItems.BuildMenu, where the host picks pieces.
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace KydlCore.Features.Items.Contracts
{
    public enum KyKind
    {
        Item,
        Piece
    }

    public class KyResource
    {
        public string Item;
        public int Amount;

        public KyResource(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        public override string ToString() => Amount + " " + Item;
    }

    public class KyRecipe
    {
        public KyResource[] Resources = new KyResource[0];
    }

    public class KyContribution
    {
        public string Id;
        public string ModGuid;
        public string DisplayName;
        public GameObject Prefab;
        public KyKind Kind;
        public KyRecipe Recipe;
        public bool RegisterInGame;
    }

    public class KyResult
    {
        public bool Accepted;
        public string Reason = "";

        public override string ToString() => Accepted ? "accepted" : "refused: " + Reason;
    }

    public static class KyItems
    {
        private static readonly Dictionary<string, KyContribution> ById = new Dictionary<string, KyContribution>();

        // Registered pieces, in contribution order; the host selects a build piece from here.
        public static readonly List<GameObject> BuildMenu = new List<GameObject>();

        public static KyResult Contribute(KyContribution c)
        {
            if (c == null) return Refuse("no contribution");
            if (string.IsNullOrEmpty(c.Id)) return Refuse("the contribution has no Id");
            if (c.Prefab == null) return Refuse("'" + c.Id + "' has no prefab");
            if (c.Kind == KyKind.Piece && c.Prefab.GetComponent<Piece>() == null) return Refuse("'" + c.Id + "' is a piece but its prefab has no Piece");
            if (c.Kind == KyKind.Item && c.Prefab.GetComponent<ItemDrop>() == null) return Refuse("'" + c.Id + "' is an item but its prefab has no ItemDrop");
            if (c.Recipe?.Resources != null)
            {
                foreach (var r in c.Recipe.Resources)
                    if (r == null || string.IsNullOrEmpty(r.Item) || r.Amount <= 0) return Refuse("'" + c.Id + "' has a recipe resource without an item or amount");
            }
            if (ById.TryGetValue(c.Id, out var old) && old.Prefab != null && old.Prefab != c.Prefab)
                return Refuse("'" + c.Id + "' is already contributed with another prefab");

            ById[c.Id] = c;
            if (c.RegisterInGame)
            {
                KyPrefabs.Keep(c.Prefab);
                BuildMenu.RemoveAll(p => p == null);
                if (c.Kind == KyKind.Piece && !BuildMenu.Contains(c.Prefab)) BuildMenu.Add(c.Prefab);
            }
            ModLog.Verbose("KyItems: " + c.Kind + " '" + c.Id + "' of " + c.ModGuid + " accepted"
                + (c.RegisterInGame ? " and registered in the game" : ""));
            return new KyResult { Accepted = true };
        }

        public static void Reset()
        {
            ById.Clear();
            BuildMenu.Clear();
        }

        private static KyResult Refuse(string reason) => new KyResult { Accepted = false, Reason = reason };
    }
}
