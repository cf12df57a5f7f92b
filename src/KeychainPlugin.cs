/*
 * Adds three extra inventory slots for keys through the extended-inventory API and keeps them
 * usable in the inventory screen and in save files. KeychainPlugin registers the slots, refreshes
 * their grid indices whenever the API's slot set changes, and resolves each key's shared item data
 * after the item database updates. KeychainDrawer folds the three key cells under a toggle button:
 * on every inventory refresh it rebinds the cells, stacks the visible ones under the button and
 * moves the rest off screen. KeychainSaveLayout moves key-slot items to the end of the extra-slot
 * range while the player is saved and moves them back when that player's inventory loads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AzuEPI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimKeychain
{
    [BepInPlugin(Id, "Keychain", "1.0.2")]
    [BepInDependency(InventoryMod, "2.4.14")]
    public sealed class KeychainPlugin : BaseUnityPlugin
    {
        internal const string Id = "ValleRo.Keychain";
        internal const string InventoryMod = "Azumatt.AzuExtendedPlayerInventory";

        /// <summary>
        /// Fixed order matters elsewhere: the drawer pairs these one-to-one with its three cells,
        /// the save layout expects their slot indices to be consecutive in this order, and
        /// LoadKeyPrefabs addresses the third entry directly.
        /// </summary>
        internal static readonly KeySlot[] Slots =
        [
            new KeySlot("Swamp", "CryptKey"),
            new KeySlot("Sealbreaker", "DvergrKey"),
            new KeySlot("Intricate", "BloodGoldKey")
        ];

        private Harmony? harmony;

        private void Awake()
        {
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(KeychainPlugin).Assembly);
            // Indices are re-read on every slot addition or removal, because another slot added or
            // removed through the API can shift where these slots sit.
            API.SlotAdded += RefreshSlotIndices;
            API.SlotRemoved += RefreshSlotIndices;

            foreach (KeySlot slot in Slots)
            {
                // The API receives the equipped-item lookup and the acceptance check for each
                // slot; a failed registration is only logged, and that slot's Index then stays -1
                // after the refresh below.
                if (!API.AddSlot(slot.Id,
                        player => slot.GetEquipped(player)!,
                        slot.Accepts))
                {
                    Logger.LogError("Could not register the inventory slot for " + slot.Prefab);
                }
            }

            // Runs once after registration, because the events above do not cover slots added
            // before the handlers were attached.
            RefreshSlotIndices();
            // If the item database already exists, shared data is loaded now; otherwise the
            // UpdateRegisters postfix does it when the database is built.
            if (ObjectDB.instance) LoadKeyPrefabs(ObjectDB.instance);
        }

        private void OnDestroy()
        {
            API.SlotAdded -= RefreshSlotIndices;
            API.SlotRemoved -= RefreshSlotIndices;
            if (harmony != null) harmony.UnpatchSelf();
        }

        /// <summary>
        /// Sets each slot's Index to its position in the API's slot list, or -1 when the name is
        /// not found. The argument is ignored; it exists only to match the event signature.
        /// </summary>
        private static void RefreshSlotIndices(string? changedSlot = null)
        {
            foreach (KeySlot slot in Slots)
            {
                slot.Index = API.TryGetSlotIndexByName(slot.Id, out int index, true) ? index : -1;
            }
        }

        /// <summary>
        /// Resolves each key's shared item data from its prefab; a missing prefab or ItemDrop
        /// leaves Shared null, which makes GetEquipped return null and Accepts fall back to the
        /// prefab name.
        /// </summary>
        private static void LoadKeyPrefabs(ObjectDB database)
        {
            foreach (KeySlot slot in Slots)
            {
                GameObject prefab = database.GetItemPrefab(slot.Prefab);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null!;
                slot.Shared = drop ? drop.m_itemData.m_shared : null;
            }

            // Raises the third key's stack limit to at least 3, leaving any higher value
            // unchanged.
            if (Slots[2].Shared != null && Slots[2].Shared.m_maxStackSize < 3)
            {
                Slots[2].Shared.m_maxStackSize = 3;
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
        private static class ItemDatabasePatch
        {
            /// <summary>
            /// Runs after other postfixes on UpdateRegisters, so it reads the prefab set those have
            /// finished changing.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance)
            {
                LoadKeyPrefabs(__instance);
            }
        }
    }

    internal sealed class KeySlot(string id, string prefab)
    {
        /// <summary>
        /// The prefix keeps the registered slot names distinct, e.g. "Swamp" is registered as
        /// "IxvatoKeychain_Swamp".
        /// </summary>
        internal readonly string Id = "IxvatoKeychain_" + id;
        internal readonly string Prefab = prefab;
        internal ItemDrop.ItemData.SharedData? Shared;
        /// <summary>
        /// -1 means the API does not currently list this slot; the drawer and the save layout both
        /// skip the slot in that case.
        /// </summary>
        internal int Index = -1;

        /// <summary>
        /// Exact reference to the resolved shared data is accepted at once; a different display
        /// name is refused; otherwise, or before Shared is resolved, the item is accepted only when
        /// its drop prefab's name equals Prefab, e.g. an item dropped from "CryptKey" for the Swamp
        /// slot.
        /// </summary>
        internal bool Accepts(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (Shared != null)
            {
                if (ReferenceEquals(item.m_shared, Shared)) return true;
                if (item.m_shared.m_name != Shared.m_name) return false;
            }
            return item.m_dropPrefab && item.m_dropPrefab.name == Prefab;
        }

        /// <summary>
        /// Returns the first equipped inventory item this slot accepts, scanning in GetAllItems
        /// order; it returns null until LoadKeyPrefabs has resolved Shared.
        /// </summary>
        internal ItemDrop.ItemData? GetEquipped(Player player)
        {
            if (!player || Shared == null) return null;
            Inventory? inventory = player.GetInventory();
            if (inventory == null) return null;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_equipped && Accepts(item)) return item;
            }
            return null;
        }
    }

    /// <summary>
    /// Holds at most one live drawer at a time in current, tied to a single InventoryGui and its
    /// player grid.
    /// </summary>
    internal sealed class KeychainDrawer
    {
        /// <summary>
        /// The grid's private element list is read by reflection; the drawer indexes it with the
        /// API's linear grid indices.
        /// </summary>
        private static readonly FieldInfo GridElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly Func<InventoryGrid, Vector2i> GridSelection =
            AccessTools.MethodDelegate<Func<InventoryGrid, Vector2i>>(
                AccessTools.PropertyGetter(typeof(InventoryGrid), "SelectionGridPosition"));
        /// <summary>
        /// Far-off-screen spot for hidden cells; the gamepad patch also treats an element at
        /// exactly this position as hidden.
        /// </summary>
        private static readonly Vector2 HiddenPosition = new(0f, -10_000f);
        private static KeychainDrawer? current;

        private readonly InventoryGui gui;
        private readonly InventoryGrid grid;
        private readonly List<InventoryElement> elements;
        private readonly Cell[] cells = [new(), new(), new()];
        private readonly Button button;
        private readonly RectTransform header;
        private readonly TMPro.TMP_Text label;
        private bool expanded;

        private KeychainDrawer(InventoryGui gui, List<InventoryElement> elements)
        {
            this.gui = gui;
            grid = gui.m_playerGrid;
            this.elements = elements;
            // The button is a clone of the take-all button parented to the player panel, with its
            // click handler replaced by Toggle and gamepad navigation disabled, so directional
            // input never lands on it.
            button = UnityEngine.Object.Instantiate(gui.m_takeAllButton, gui.m_player);
            button.gameObject.SetActive(false);
            button.name = "Keychain";
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Toggle);
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            header = (RectTransform)button.transform;
            label = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            SetExpanded(false);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateInventory))]
        [HarmonyAfter([KeychainPlugin.InventoryMod])]
        private static class UpdateInventoryPatch
        {
            private static void Postfix(InventoryGui __instance, Player player)
            {
                UpdateDrawer(__instance, player);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class HideInventoryPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Collapses the drawer whenever the inventory closes, so it always reopens folded.
                if (current != null && current.gui == __instance && current.expanded) current.SetExpanded(false);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDestroy))]
        private static class DestroyInventoryPatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Drops the static reference when its GUI is destroyed, so the next
                // UpdateInventory builds a fresh drawer.
                if (current != null && current.gui == __instance) current = null;
            }
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.GetGamepadSelectedElement))]
        private static class GamepadSelectionPatch
        {
            private static void Postfix(InventoryGrid __instance, ref RectTransform? __result)
            {
                // Hidden key cells sit at HiddenPosition, so a gamepad selection that resolves to
                // one of them yields null instead of an invisible element.
                if (current != null && current.grid == __instance && __result &&
                    __result.anchoredPosition == HiddenPosition)
                {
                    __result = null;
                }
            }
        }

        private static void UpdateDrawer(InventoryGui instance, Player? player)
        {
            // Without a player, a take-all button to clone or a player grid there is nothing to
            // attach to, so the existing drawer is left as it is.
            if (!player || !instance.m_takeAllButton || !instance.m_playerGrid) return;
            Inventory? inventory = player.GetInventory();
            KeySlot first = KeychainPlugin.Slots[0];
            // If the first key slot is not registered, the drawer is torn down and its cells get
            // their positions back.
            if (first.Index < 0 || inventory == null)
            {
                RemoveDrawer(instance);
                return;
            }

            // A new drawer is needed when none exists, the GUI or grid changed, or the cloned
            // button was destroyed; only then is the element list fetched again by reflection.
            bool rebuild = current == null || current.gui != instance || current.grid != instance.m_playerGrid || !current.button;
            List<InventoryElement> elements = rebuild
                ? (List<InventoryElement>)GridElements.GetValue(instance.m_playerGrid)
                : current!.elements;
            int firstIndex = API.GetSlotGridLinearIndex(inventory, first.Index);
            // The first key cell anchors the header and the stacking origin, so without it there
            // is no drawer at all.
            if (firstIndex < 0 || firstIndex >= elements.Count || !elements[firstIndex])
            {
                RemoveDrawer(instance);
                return;
            }
            if (rebuild)
            {
                RemoveDrawer(instance);
                current = new KeychainDrawer(instance, elements);
            }
            current!.UpdateCells(player!, inventory, elements[firstIndex]);
        }

        private static void RemoveDrawer(InventoryGui instance)
        {
            if (current == null || current.gui != instance) return;
            foreach (Cell cell in current.cells) cell.Release();
            if (current.button) UnityEngine.Object.Destroy(current.button.gameObject);
            current = null;
        }

        private void UpdateCells(Player player, Inventory inventory, InventoryElement first)
        {
            RectTransform firstRect = (RectTransform)first.transform;
            // While collapsed, a gamepad selection landing on a known key cell expands the drawer
            // so that cell becomes visible.
            Vector2i gamepadSelection = !expanded && gui.ActiveGroup == 1 && ZInput.IsGamepadActive()
                ? GridSelection(grid)
                : new Vector2i(-1, -1);
            bool hasKey = false;
            for (int i = 0; i < cells.Length; i++)
            {
                KeySlot slot = KeychainPlugin.Slots[i];
                // Each slot is mapped to its grid element separately; a slot with no usable
                // element releases its cell, which restores that element's position and
                // visibility.
                int index = slot.Index < 0 ? -1 : API.GetSlotGridLinearIndex(inventory, slot.Index);
                if (index < 0 || index >= elements.Count || !elements[index])
                {
                    cells[i].Release();
                    continue;
                }
                InventoryElement element = elements[index];
                // Only keys the player has already discovered count as known, and only known keys
                // are shown or make the button appear.
                bool known = slot.Shared != null && player.IsKnownMaterial(slot.Shared.m_name);
                cells[i].Bind(element, known ? slot.Shared : null);
                hasKey |= known;
                if (known && gamepadSelection == element.Position) SetExpanded(true);
            }
            if (!hasKey && expanded) SetExpanded(false);

            // Visible cells stack downward from the first cell's original position; e.g. with
            // cells 0 and 2 known and spacing 70, cell 0 sits at origin, cell 2 at origin minus 70
            // in y, and cell 1 goes to HiddenPosition.
            Vector2 origin = cells[0].NativePosition;
            float spacing = grid.m_elementSpace;
            if (hasKey) PositionHeader(firstRect, origin, spacing);
            if (button.gameObject.activeSelf != hasKey) button.gameObject.SetActive(hasKey);

            int row = 0;
            foreach (Cell cell in cells)
            {
                bool visible = expanded && cell.IsKnown;
                Vector2 position = visible ? origin - (Vector2.up * (row++ * spacing)) : HiddenPosition;
                cell.Update(position, visible, grid.m_tooltipAnchor);
            }
        }

        /// <summary>
        /// Puts the button in the same parent and anchors as the first key cell, 48 units above the
        /// stacking origin, widened to max(spacing*1.55, 106), e.g. 108.5 for spacing 70. It is
        /// only rewritten when parent, anchors or position differ, and it is moved last among
        /// siblings so it draws above the cells.
        /// </summary>
        private void PositionHeader(RectTransform firstRect, Vector2 origin, float spacing)
        {
            if (header.parent != firstRect.parent || header.anchorMin != firstRect.anchorMin ||
                header.anchorMax != firstRect.anchorMax || header.anchoredPosition != origin + (Vector2.up * 48f))
            {
                header.SetParent(firstRect.parent, false);
                header.anchorMin = firstRect.anchorMin;
                header.anchorMax = firstRect.anchorMax;
                header.pivot = firstRect.pivot;
                header.sizeDelta = new Vector2(Mathf.Max(spacing * 1.55f, 106f), 26f);
                header.anchoredPosition = origin + (Vector2.up * 48f);
                header.SetAsLastSibling();
            }
        }

        private void Toggle() => SetExpanded(!expanded);

        private void SetExpanded(bool value)
        {
            expanded = value;
            if (label) label.text = value ? "Keychain ▲" : "Keychain ▼";
        }

        /// <summary>
        /// Wraps one grid element: adds a CanvasGroup to hide it without deactivating it, adds an
        /// optional faint key icon for empty slots, and records the element's own position so
        /// Release can put it back.
        /// </summary>
        private sealed class Cell
        {
            private InventoryElement? element;
            private RectTransform? rect;
            private CanvasGroup? visibility;
            private GameObject? bindingLabel;
            private Image? emptyIcon;
            private ItemDrop.ItemData.SharedData? knownKey;
            /// <summary>
            /// Last position this cell wrote; a mismatch means something else moved the element
            /// since.
            /// </summary>
            private Vector2 lastPosition;
            internal Vector2 NativePosition { get; private set; }
            internal bool IsKnown => knownKey != null;

            internal void Bind(InventoryElement target, ItemDrop.ItemData.SharedData? key)
            {
                // Binding a different element first releases the previous one, then records the
                // new element's current position as its native one.
                if (target != element)
                {
                    Release();
                    element = target;
                    rect = (RectTransform)target.transform;
                    visibility = target.gameObject.AddComponent<CanvasGroup>();
                    Transform binding = target.transform.Find("binding");
                    bindingLabel = binding ? binding.gameObject : null;
                    NativePosition = rect.anchoredPosition;
                    lastPosition = NativePosition;
                }
                else if (rect!.anchoredPosition != lastPosition)
                {
                    NativePosition = rect.anchoredPosition; // Another layout change supersedes ours.
                }
                knownKey = key;
            }

            internal void Update(Vector2 position, bool visible, RectTransform tooltipAnchor)
            {
                if (!element) return;
                // Position is written only when it changes, but lastPosition is always updated so
                // Bind can detect outside moves.
                if (rect!.anchoredPosition != position) rect.anchoredPosition = position;
                lastPosition = position;
                SetVisible(visible);
                if (bindingLabel && bindingLabel.activeSelf) bindingLabel.SetActive(false);

                // An empty, visible slot shows the key's first icon as a translucent placeholder
                // and a tooltip with the key's name; knownKey is non-null here because visible
                // requires IsKnown.
                Sprite? background = visible && !element!.m_used && knownKey!.m_icons is { Length: > 0 }
                    ? knownKey.m_icons[0]
                    : null;
                if (background && !emptyIcon)
                {
                    emptyIcon = UnityEngine.Object.Instantiate(element!.m_icon, element.m_icon.transform.parent);
                    emptyIcon.name = "Empty key";
                    emptyIcon.color = new Color(1f, 1f, 1f, 0.32f);
                    emptyIcon.raycastTarget = false;
                    emptyIcon.enabled = true;
                }
                if (emptyIcon)
                {
                    if (emptyIcon.sprite != background) emptyIcon.sprite = background;
                    if (emptyIcon.gameObject.activeSelf != background) emptyIcon.gameObject.SetActive(background);
                }
                if (background && element!.m_tooltip)
                {
                    element.m_tooltip.Set(knownKey!.m_name, string.Empty, tooltipAnchor, Vector2.zero);
                }
            }

            /// <summary>
            /// blocksRaycasts doubles as the current state, so repeated calls with the same value
            /// do nothing.
            /// </summary>
            private void SetVisible(bool value)
            {
                if (visibility!.blocksRaycasts == value) return;
                visibility.alpha = value ? 1f : 0f;
                visibility.blocksRaycasts = value;
                visibility.interactable = value;
            }

            /// <summary>
            /// Makes the element visible again and restores its native position only if nothing
            /// else has moved it since this cell last did, then removes the added CanvasGroup and
            /// placeholder icon.
            /// </summary>
            internal void Release()
            {
                if (visibility)
                {
                    SetVisible(true);
                    if (rect!.anchoredPosition == lastPosition) rect.anchoredPosition = NativePosition;
                    UnityEngine.Object.Destroy(visibility);
                }
                if (emptyIcon) UnityEngine.Object.Destroy(emptyIcon.gameObject);
                element = null;
                visibility = null;
                emptyIcon = null;
                knownKey = null;
            }
        }
    }

    internal static class KeychainSaveLayout
    {
        /// <summary>
        /// Thread-static so that a Player.Load on one thread only marks the inventory being loaded
        /// on that thread.
        /// </summary>
        [ThreadStatic]
        private static Inventory? loadingInventory;

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        private static class SavePlayer
        {
            private struct SavedPosition
            {
                internal ItemDrop.ItemData Item;
                internal Vector2i Position;
            }

            /// <summary>
            /// Before Player.Save, items in the extra-slot range are moved to their saved
            /// positions; the original positions go into __state, and the Finalizer puts them back
            /// even if Save throws.
            /// </summary>
            private static void Prefix(Player __instance, out List<SavedPosition>? __state)
            {
                __state = null;
                Inventory? inventory = __instance.GetInventory();
                if (!Layout.TryRead(inventory, out Layout layout)) return;
                foreach (ItemDrop.ItemData item in inventory!.GetAllItems())
                {
                    if (!layout.TryTranslate(item.m_gridPos, true, out Vector2i saved)) continue;
                    (__state ??= new List<SavedPosition>(layout.End - layout.First)).Add(
                        new SavedPosition { Item = item, Position = item.m_gridPos });
                    item.m_gridPos = saved;
                }
            }

            private static void Finalizer(List<SavedPosition>? __state)
            {
                if (__state == null) return;
                foreach (SavedPosition item in __state) item.Item.m_gridPos = item.Position;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static class LoadPlayer
        {
            /// <summary>
            /// Remembers the previously marked inventory and marks this player's inventory, so only
            /// that inventory's load is translated and nested loads restore the outer marker.
            /// </summary>
            private static void Prefix(Player __instance, out Inventory? __state)
            {
                __state = loadingInventory;
                loadingInventory = __instance.GetInventory();
            }

            private static void Finalizer(Inventory? __state)
            {
                loadingInventory = __state;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), [typeof(ZPackage)])]
        private static class LoadInventory
        {
            /// <summary>
            /// Runs before the extended-inventory mod's own postfix, so that mod sees items at
            /// their in-game positions.
            /// </summary>
            [HarmonyBefore([KeychainPlugin.InventoryMod])]
            private static void Postfix(Inventory __instance)
            {
                // Translation applies only to the inventory of the player currently being loaded,
                // and only when the slot layout is valid.
                if (__instance != loadingInventory || !Layout.TryRead(__instance, out Layout layout)) return;
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    if (layout.TryTranslate(item.m_gridPos, false, out Vector2i actual)) item.m_gridPos = actual;
                }
            }
        }

        private struct Layout
        {
            internal int Width;
            internal int First;
            internal int End;
            internal int KeyCount;

            /// <summary>
            /// Valid only when the key slots have consecutive indices starting at slots[0].Index
            /// and the range from the first key cell to the last extra slot fits in the grid and
            /// holds more cells than there are keys. End is First plus the number of extra slots
            /// from the first key slot onward.
            /// </summary>
            internal static bool TryRead(Inventory? inventory, out Layout layout)
            {
                layout = default;
                KeySlot[] slots = KeychainPlugin.Slots;
                int slot = slots[0].Index;
                if (inventory == null || slot < 0)
                {
                    return false;
                }
                for (int i = 1; i < slots.Length; i++) if (slots[i].Index != slot + i) return false;

                layout.Width = inventory.GetWidth();
                layout.First = API.GetSlotGridLinearIndex(inventory, slot);
                layout.End = layout.First + API.GetSlotCount() - slot;
                layout.KeyCount = slots.Length;
                return layout.Width > 0 && layout.First >= 0 &&
                       layout.End <= layout.Width * inventory.GetHeight() && layout.End - layout.First > layout.KeyCount;
            }

            /// <summary>
            /// Rotates positions within the range [First, End). Saving shifts by count-KeyCount and
            /// loading by KeyCount, which are inverses modulo count. E.g. First 40, End 48, three
            /// keys: saving sends 40 to 45 and 43 to 40, and loading sends 45 back to 40. Positions
            /// outside the range return false and stay as they are.
            /// </summary>
            internal bool TryTranslate(Vector2i position, bool saving, out Vector2i mapped)
            {
                mapped = position;
                if (position.x < 0 || position.x >= Width || position.y < 0) return false;
                int index = position.x + position.y * Width;
                if (index < First || index >= End) return false;

                int count = End - First;
                int offset = saving ? count - KeyCount : KeyCount;
                int translated = First + ((index - First + offset) % count);
                mapped = new Vector2i(translated % Width, translated / Width);
                return true;
            }
        }
    }
}
