// Replacement for the extended-inventory mod's API: a working registry of extended slots, which fill
// the last rows of the player's grid in order.
using System;
using System.Collections.Generic;

namespace AzuEPI
{
    public static class API
    {
        private sealed record Slot(string Name, Func<Player, ItemDrop.ItemData> GetItem, Func<ItemDrop.ItemData, bool> IsValid);

        private static readonly List<Slot> Slots = [];

        public static event Action<string> SlotAdded;
        public static event Action<string> SlotRemoved;

        public static bool AddSlot(string name, Func<Player, ItemDrop.ItemData> getItem, Func<ItemDrop.ItemData, bool> isValid)
        {
            if (Slots.Exists(slot => slot.Name == name)) return false;
            Slots.Add(new Slot(name, getItem, isValid));
            SlotAdded?.Invoke(name);
            return true;
        }

        /// <summary>For another mod: the later slots move down one place.</summary>
        public static bool RemoveSlot(string name)
        {
            if (Slots.RemoveAll(slot => slot.Name == name) == 0) return false;
            SlotRemoved?.Invoke(name);
            return true;
        }

        /// <summary>The plug-in passes true for the flag; this replacement has no other lookup.</summary>
        public static bool TryGetSlotIndexByName(string name, out int index, bool flag)
        {
            index = Slots.FindIndex(slot => slot.Name == name);
            return index >= 0;
        }

        public static int GetSlotCount() => Slots.Count;

        /// <summary>-1 when there is no such slot or the grid has no room for the slots.</summary>
        public static int GetSlotGridLinearIndex(Inventory inventory, int slotIndex)
        {
            int width = inventory.GetWidth();
            int first = (inventory.GetHeight() - ((Slots.Count + width - 1) / width)) * width;
            return slotIndex < 0 || slotIndex >= Slots.Count || first < 0 ? -1 : first + slotIndex;
        }

        /// <summary>What the mod asks before an item goes into a slot.</summary>
        public static bool IsValid(int slotIndex, ItemDrop.ItemData item) => Slots[slotIndex].IsValid(item);

        /// <summary>The item that a slot shows for a player.</summary>
        public static ItemDrop.ItemData GetItem(int slotIndex, Player player) => Slots[slotIndex].GetItem(player);
    }
}
