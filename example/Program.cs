// The host's part: loads the plug-in as the loader would and plays the game's side.
using System;
using System.Linq;
using AzuEPI;
using UnityEngine;
using UnityEngine.UI;
using ValheimKeychain;

namespace Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // ObjectDB's Awake sets ObjectDB.instance, which Inventory.Load later uses to find
            // each prefab when the save is read back.
            ObjectDB database = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            // The GameObject name is the key for GetItemPrefab, and the shared m_name is the token
            // later added to the player's known materials.
            foreach ((string prefab, string name) in new[]
                     {
                         ("CryptKey", "$item_cryptkey"), ("DvergrKey", "$item_dvergrkey"),
                         ("BloodGoldKey", "$item_bloodgoldkey"), ("Wood", "$item_wood")
                     })
            {
                GameObject item = new(prefab);
                ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = name;
                shared.m_icons = [new Sprite { name = prefab + " icon" }];
                database.m_items.Add(item);
            }
            // This must run after every prefab is added and before the plug-in starts, because
            // lookups only see what was registered here and the key slots take their shared data
            // from the database.
            database.UpdateRegisters();

            // AddComponent runs the plug-in's Awake at once, as the loader would start it.
            new GameObject("BepInEx_Manager").AddComponent<KeychainPlugin>();
            // A slot from another mod, registered after the key slots, whose getter returns no
            // item and whose check accepts any item.
            API.AddSlot("OtherMod_Any", _ => null, _ => true);
            Console.WriteLine("Slot indices: " + string.Join(", ", KeychainPlugin.Slots.Select(s => $"{s.Id}={s.Index}")));
            // Shared is filled from the registered database, so the ! relies on the order above.
            // Index 2 is BloodGoldKey's slot, as the tests' name order shows.
            Console.WriteLine("BloodGoldKey stack limit: " + KeychainPlugin.Slots[2].Shared!.m_maxStackSize);

            Player player = new GameObject("Player").AddComponent<Player>();
            Inventory inventory = player.GetInventory();
            // With no arguments the four known prefabs are given; an unknown name only prints "No
            // item" and is skipped.
            foreach (string name in args.Length > 0 ? args : ["CryptKey", "DvergrKey", "BloodGoldKey", "Wood"])
            {
                GameObject prefab = database.GetItemPrefab(name);
                if (!prefab)
                {
                    Console.WriteLine("No item " + name);
                    continue;
                }
                // Reusing the prefab's SharedData keeps m_name equal to the database's, which the
                // slot check compares. The default position is the next free column of row 0, e.g.
                // (2,0) for the third item, and it stays if no slot takes the item.
                ItemDrop.ItemData item = new()
                {
                    m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
                    m_dropPrefab = prefab,
                    m_equipped = true,
                    m_gridPos = new Vector2i(inventory.GetAllItems().Count, 0)
                };
                player.m_knownMaterial.Add(item.m_shared.m_name);
                // The item goes to the first slot, in index order, that accepts it and whose cell
                // is empty. The linear index is split on the 8-wide grid, e.g. 33 gives column 1,
                // row 4.
                for (int slot = 0; slot < API.GetSlotCount(); slot++)
                {
                    int index = API.GetSlotGridLinearIndex(inventory, slot);
                    Vector2i position = new(index % inventory.GetWidth(), index / inventory.GetWidth());
                    if (!API.IsValid(slot, item) || inventory.GetAllItems().Exists(i => i.m_gridPos == position)) continue;
                    item.m_gridPos = position;
                    break;
                }
                inventory.GetAllItems().Add(item);
            }
            foreach (KeySlot slot in KeychainPlugin.Slots)
            {
                // A removed slot has Index -1 and is printed as "nothing" without asking the API.
                ItemDrop.ItemData shown = slot.Index < 0 ? null : API.GetItem(slot.Index, player);
                Console.WriteLine($"{slot.Id} shows: {shown?.m_dropPrefab.name ?? "nothing"}");
            }
            Console.WriteLine("Before save: " + Positions(inventory));

            InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            // This prints only if a click on the header also reaches the take-all button.
            gui.m_takeAllButton.onClick.AddListener(() => Console.WriteLine("Take all clicked"));
            gui.UpdateInventory(player);
            Print(gui, inventory, "Opened");
            // The header is a child of the grid named "Keychain"; it is null when there is no
            // drawer.
            Button header = gui.m_playerGrid.transform.Find("Keychain")?.GetComponent<Button>();
            header?.onClick.Invoke();
            // The layout only follows the header click on the next UpdateInventory.
            gui.UpdateInventory(player);
            Print(gui, inventory, "Header clicked");
            // Hide followed by SetActive(true) acts as closing and reopening the screen; the tests
            // expect the drawer to be collapsed again.
            gui.Hide();
            gui.gameObject.SetActive(true);
            gui.UpdateInventory(player);
            Print(gui, inventory, "Closed and opened again");

            // The same package is read twice, and SetPos(0) rewinds it each time, because writing
            // leaves the position at the end.
            ZPackage save = new();
            player.Save(save);
            // A plain Inventory shows the positions as written to disk, while Player.Load below
            // puts the player's items back in place.
            Inventory chest = new(inventory.GetWidth(), inventory.GetHeight());
            save.SetPos(0);
            chest.Load(save);
            Console.WriteLine("In the save (read as a chest): " + Positions(chest));
            Player loaded = new GameObject("Player").AddComponent<Player>();
            save.SetPos(0);
            loaded.Load(save);
            Console.WriteLine("After the player's load: " + Positions(loaded.GetInventory()));
        }

        private static string Positions(Inventory inventory) =>
            string.Join(", ", inventory.GetAllItems().Select(i => $"{i.m_dropPrefab.name}@({i.m_gridPos.x},{i.m_gridPos.y})"));

        private static void Print(InventoryGui gui, Inventory inventory, string step)
        {
            Transform grid = gui.m_playerGrid.transform;
            Transform header = grid.Find("Keychain");
            Console.WriteLine(step + ": header " + (header
                ? $"'{header.GetComponentInChildren<TMPro.TMP_Text>(true).text}' under {header.parent.parent.name}/{header.parent.name}, shown: {header.gameObject.activeSelf}, at {((RectTransform)header).anchoredPosition}"
                : "none"));
            foreach (KeySlot slot in KeychainPlugin.Slots)
            {
                // For a removed slot no cell is looked up, and the loop moves on.
                int index = slot.Index < 0 ? -1 : API.GetSlotGridLinearIndex(inventory, slot.Index);
                Transform cell = index < 0 ? null : grid.Find($"Element {index % inventory.GetWidth()},{index / inventory.GetWidth()}");
                if (!cell) continue;
                CanvasGroup group = cell.GetComponent<CanvasGroup>();
                // A cell with no CanvasGroup counts as fully visible and clickable, which is how a
                // cell the drawer never touched appears.
                Console.WriteLine($"  {slot.Prefab} cell at {((RectTransform)cell).anchoredPosition}, alpha {(group ? group.alpha : 1f)}, takes clicks: {!group || group.blocksRaycasts}");
            }
        }
    }
}
