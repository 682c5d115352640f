// Stand-in for the partner mod Path of Valheiman (assembly PathOfValheiman): its plugin class and
// the four methods whose optional-mod lookups InteropFixes rewrites, in plain working form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static readonly Harmony Harmony = new Harmony("treextr.pathofvalheiman");

        private void OnDestroy() => Harmony.UnpatchSelf();
    }

    /// <summary>Trade rows: with ExtraSlots, its extra rows count for trading too.</summary>
    public static class TradeMechanics
    {
        public static bool esChecked;
        public static MethodInfo esUpdate;

        /// <summary>Whether ExtraSlots is present; the first call hooks its row count.</summary>
        public static bool ExtraSlots
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (!esChecked)
                {
                    esChecked = true;
                    Type slots = AccessTools.TypeByName("ExtraSlots.Slots");
                    MethodInfo rows = slots != null ? AccessTools.Method(slots, "GetExtraRows") : null;
                    if (rows != null)
                        Plugin.Harmony.Patch(rows, postfix: new HarmonyMethod(typeof(TradeMechanics), "ExtraRowsPostfix"));
                    esUpdate = AccessTools.Method(AccessTools.TypeByName("ExtraSlots.API"), "UpdateSlots", null, null);
                }
                return esUpdate != null;
            }
        }

        private static void ExtraRowsPostfix(ref int __result) => __result++;
    }
}

namespace PassiveTree.Gear
{
    /// <summary>The quiver gear, active only with BetterArchery.</summary>
    public static class BetterArcheryQuiver
    {
        public static bool typeLooked;
        public static Type type;
        public static bool done;
        public static int ticks;
        public static int syncs;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            if (done) return;
            if (!typeLooked)
            {
                typeLooked = true;
                type = AccessTools.TypeByName("BetterArchery.BetterArchery");
            }
            if (type == null)
            {
                done = true;
                return;
            }
            ticks++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Sync()
        {
            if (!typeLooked)
            {
                typeLooked = true;
                type = AccessTools.TypeByName("BetterArchery.BetterArchery");
            }
            if (type == null) return;
            syncs++;
        }
    }
}

namespace PassiveTree.Loot
{
    public static class ItemAscension
    {
        /// <summary>Whether the recipe makes the item it is listed with (or is listed alone).</summary>
        public static bool Pairs(Recipe recipe, ItemDrop.ItemData item) =>
            item == null || recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name;

        /// <summary>Drops recipe entries that do not pair, from the game's list and SeneaLUI's.</summary>
        public static class UpgradeListClean
        {
            public static bool looked;
            public static FieldInfo seneal;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(InventoryGui __instance)
            {
                List<KeyValuePair<Recipe, ItemDrop.ItemData>> recipes = __instance.m_availableRecipes;
                for (int i = recipes.Count - 1; i >= 0; i--)
                    if (!Pairs(recipes[i].Key, recipes[i].Value)) recipes.RemoveAt(i);
                if (!looked)
                {
                    looked = true;
                    seneal = AccessTools.Field(AccessTools.TypeByName("SeneaLUI.Inv.CraftState"), "Entries");
                }
                if (seneal == null || !(seneal.GetValue(null) is IList entries)) return;
                for (int i = entries.Count - 1; i >= 0; i--)
                    if (entries[i] is KeyValuePair<Recipe, ItemDrop.ItemData> entry && !Pairs(entry.Key, entry.Value))
                        entries.RemoveAt(i);
            }
        }
    }
}
