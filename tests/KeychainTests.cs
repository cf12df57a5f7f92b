/*
 * Tests the keychain plug-in against the game's and Unity's imitated classes. Each test builds a
 * database of four prefabs, may register other slots first, and then adds KeychainPlugin to a
 * loader object, so the plug-in starts the way the loader would start it. The tests then give
 * items in the 8x5 grid's last row, open the inventory screen and check cell layout, gamepad focus
 * and saved positions. Dispose undoes everything that outlives a test instance: registered slots,
 * the static Slots data, the loader and the screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AzuEPI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimKeychain.Tests
{
    /// <summary>Starts the plug-in as the loader does and plays the game's side; the 8x5 grid's last row holds the slots.</summary>
    public sealed class KeychainTests : IDisposable
    {
        /// <summary>
        /// The exact spot where the drawer moves hidden key cells, far below the grid; the tests
        /// compare it for equality, so any change to the parking position must change it here too.
        /// </summary>
        private static readonly Vector2 Parked = new(0f, -10_000f);
        private readonly ObjectDB database = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        private readonly GameObject loader = new("BepInEx_Manager");
        private readonly Player player = new GameObject("Player").AddComponent<Player>();
        /// <summary>
        /// Created on the first Open only, so tests that never open the screen build no
        /// InventoryGui; Dispose destroys it only if it exists.
        /// </summary>
        private InventoryGui gui = null!;

        public KeychainTests()
        {
            // xunit builds a new instance for each test, so every test gets a fresh database;
            // UpdateRegisters must follow the adds, or GetItemPrefab finds nothing.
            foreach (string prefab in new[] { "CryptKey", "DvergrKey", "BloodGoldKey", "Wood" }) AddPrefab(prefab);
            database.UpdateRegisters();
        }

        public void Dispose()
        {
            // Destroying the loader runs the plug-in's OnDestroy at once, which the first test
            // shows unpatches Harmony. The slots are then removed and Shared is cleared, because
            // both live in static data and the next test's new database must fill them again.
            if (gui) Object.Destroy(gui.gameObject);
            Object.Destroy(loader);
            Object.Destroy(database.gameObject);
            ZInput.m_gamepadActive = false;
            // "Other" is added by some tests after the plug-in loaded, so it is removed by name
            // here.
            API.RemoveSlot("Other");
            foreach (KeySlot slot in KeychainPlugin.Slots)
            {
                API.RemoveSlot(slot.Id);
                slot.Shared = null;
            }
        }

        /// <summary>
        /// The shared name is "$" plus the prefab name, e.g. "$CryptKey", which is the form the
        /// slot and known-material checks see; the single icon is what the drawer's faint empty-key
        /// image is compared with.
        /// </summary>
        private ItemDrop.ItemData.SharedData AddPrefab(string prefab)
        {
            GameObject item = new(prefab);
            ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$" + prefab;
            shared.m_icons = [new Sprite()];
            database.m_items.Add(item);
            return shared;
        }

        /// <summary>
        /// Slots registered here come before the plug-in's own, so Start("Before") moves the three
        /// key slots to indices 1, 2 and 3.
        /// </summary>
        private void Start(params string[] slotsBefore)
        {
            foreach (string slot in slotsBefore) API.AddSlot(slot, _ => null!, _ => true);
            loader.AddComponent<KeychainPlugin>();
        }

        /// <summary>
        /// Row 4 is the slot row of the 8x5 grid, so x picks the slot cell; the name is also made
        /// known, because the drawer only shows keys whose names are known.
        /// </summary>
        private ItemDrop.ItemData Give(string prefab, int x, bool equipped = true)
        {
            GameObject drop = database.GetItemPrefab(prefab);
            ItemDrop.ItemData item = new()
            {
                m_shared = drop.GetComponent<ItemDrop>().m_itemData.m_shared,
                m_dropPrefab = drop,
                m_equipped = equipped,
                m_gridPos = new Vector2i(x, 4)
            };
            player.GetInventory().GetAllItems().Add(item);
            player.m_knownMaterial.Add(item.m_shared.m_name);
            return item;
        }

        private void Open()
        {
            gui ??= new GameObject("InventoryGui").AddComponent<InventoryGui>();
            gui.UpdateInventory(player);
        }

        private RectTransform Cell(int x) => (RectTransform)gui.m_playerGrid.transform.Find($"Element {x},4");
        /// <summary>
        /// The header may sit under the grid or under m_player, so both are searched; the result is
        /// null when neither has it, which one test asserts.
        /// </summary>
        private Button Header =>
            (gui.m_playerGrid.transform.Find("Keychain") ?? gui.m_player.Find("Keychain"))?.GetComponent<Button>()!;
        private string Label => Header.GetComponentInChildren<TMPro.TMP_Text>(true).text;
        private static int[] Indices => KeychainPlugin.Slots.Select(s => s.Index).ToArray();

        /// <summary>
        /// Reading the save into a plain Inventory, as a chest would, shows the positions as they
        /// are on disk; only the player's own Load is expected to move them back.
        /// </summary>
        private Vector2i[] SavedPositions()
        {
            ZPackage save = new();
            player.Save(save);
            Inventory chest = new(8, 5);
            save.SetPos(0);
            chest.Load(save);
            return chest.GetAllItems().Select(i => i.m_gridPos).ToArray();
        }

        [Fact]
        public void LoadRegistersKeySlotsFollowsEveryChangeAndUnloads()
        {
            Start("Before");
            Assert.True(Harmony.HasAnyPatches(KeychainPlugin.Id));
            Assert.Equal([1, 2, 3], Indices);
            API.RemoveSlot("Before");
            Assert.Equal([0, 1, 2], Indices);
            API.RemoveSlot("IxvatoKeychain_Sealbreaker");
            Assert.Equal([0, -1, 1], Indices);

            Object.Destroy(loader);
            Assert.False(Harmony.HasAnyPatches(KeychainPlugin.Id));
            API.RemoveSlot("IxvatoKeychain_Swamp");
            Assert.Equal([0, -1, 1], Indices);
        }

        [Fact]
        public void FailedRegistrationIsLogged()
        {
            StringWriter errors = new();
            TextWriter standardError = Console.Error;
            Console.SetError(errors);
            try
            {
                Start("IxvatoKeychain_Sealbreaker");
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.Contains("Could not register the inventory slot for DvergrKey", errors.ToString());
        }

        [Fact]
        public void KeyDataComesFromTheDatabaseAndEachRebuild()
        {
            Start();
            Assert.Equal(["$CryptKey", "$DvergrKey", "$BloodGoldKey"], KeychainPlugin.Slots.Select(s => s.Shared!.m_name));
            Assert.Equal(3, KeychainPlugin.Slots[2].Shared!.m_maxStackSize);

            database.m_items.RemoveAll(i => i.name == "BloodGoldKey");
            ItemDrop.ItemData.SharedData rebuilt = AddPrefab("BloodGoldKey");
            rebuilt.m_maxStackSize = 5;
            database.UpdateRegisters();
            Assert.Same(rebuilt, KeychainPlugin.Slots[2].Shared);
            Assert.Equal(5, rebuilt.m_maxStackSize);
        }

        [Fact]
        public void SlotTakesItsOwnKeyOnly()
        {
            Start();
            ItemDrop.ItemData crypt = Give("CryptKey", 0);
            ItemDrop.ItemData impostor = new() { m_shared = new() { m_name = "$Other" }, m_dropPrefab = crypt.m_dropPrefab };
            Assert.True(API.IsValid(0, crypt));
            Assert.False(API.IsValid(1, crypt));
            Assert.False(API.IsValid(0, Give("Wood", 3)));
            Assert.False(API.IsValid(0, impostor));
            Assert.False(API.IsValid(0, new ItemDrop.ItemData { m_shared = null!, m_dropPrefab = crypt.m_dropPrefab }));
        }

        [Fact]
        public void BeforeTheDatabaseLoadsOnlyThePrefabNameDecidesAndNoKeyIsEquipped()
        {
            Object.Destroy(database.gameObject);
            Start();
            ItemDrop.ItemData crypt = Give("CryptKey", 0);
            crypt.m_shared = new() { m_name = "$Other" };
            Assert.True(API.IsValid(0, crypt));
            Assert.False(API.IsValid(1, crypt));
            Assert.Null(API.GetItem(0, player));
        }

        [Fact]
        public void SlotShowsTheFirstEquippedKey()
        {
            Start();
            Give("CryptKey", 5, equipped: false);
            Give("DvergrKey", 6);
            ItemDrop.ItemData equipped = Give("CryptKey", 0);
            Assert.Same(equipped, API.GetItem(0, player));
            Assert.Null(API.GetItem(2, player));
        }

        [Fact]
        public void DrawerParksKeyCellsUnderAHeaderThatShowsTheKnownOnes()
        {
            Start();
            player.m_knownMaterial.Add("$CryptKey");
            Give("BloodGoldKey", 2);
            Open();
            int takeAll = 0;
            gui.m_takeAllButton.onClick.AddListener(() => takeAll++);
            Assert.Equal("Keychain ▼", Label);
            Assert.True(Header.gameObject.activeSelf);
            Assert.Equal(new Vector2(0f, -232f), ((RectTransform)Header.transform).anchoredPosition);
            for (int x = 0; x < 3; x++)
            {
                Assert.Equal(Parked, Cell(x).anchoredPosition);
                Assert.Equal(0f, Cell(x).GetComponent<CanvasGroup>().alpha);
                Assert.False(Cell(x).Find("binding").gameObject.activeSelf);
            }

            Header.onClick.Invoke();
            gui.UpdateInventory(player);
            Assert.Equal(0, takeAll);
            Assert.Equal("Keychain ▲", Label);
            Assert.Equal(new Vector2(0f, -280f), Cell(0).anchoredPosition);
            Assert.Equal(Parked, Cell(1).anchoredPosition);
            Assert.Equal(new Vector2(0f, -350f), Cell(2).anchoredPosition);
            Assert.True(Cell(0).GetComponent<CanvasGroup>().blocksRaycasts);
            Image faint = Cell(0).Find("Empty key").GetComponent<Image>();
            Assert.Same(KeychainPlugin.Slots[0].Shared!.m_icons[0], faint.sprite);
            Assert.Equal("$CryptKey", Cell(0).GetComponent<UITooltip>().m_topic);
            Assert.Null(Cell(2).Find("Empty key"));

            Header.onClick.Invoke();
            gui.UpdateInventory(player);
            Assert.Equal("Keychain ▼", Label);
            Assert.Equal(Parked, Cell(0).anchoredPosition);
        }

        [Fact]
        public void DrawerNeedsAKnownKeyAndTheFirstKeySlot()
        {
            Start();
            Open();
            Assert.False(Header.gameObject.activeSelf);

            player.m_knownMaterial.Add("$DvergrKey");
            gui.UpdateInventory(player);
            Assert.True(Header.gameObject.activeSelf);
            API.RemoveSlot("IxvatoKeychain_Swamp");
            gui.UpdateInventory(player);
            Assert.Null(Header);
            for (int x = 0; x < 3; x++)
            {
                Assert.Equal(new Vector2(x * 70f, -280f), Cell(x).anchoredPosition);
                Assert.Null(Cell(x).GetComponent<CanvasGroup>());
            }
        }

        [Fact]
        public void ClosingCollapsesTheDrawerAndDestroyingTheScreenDropsIt()
        {
            Start();
            Give("CryptKey", 0);
            Open();
            Header.onClick.Invoke();
            gui.Hide();
            Assert.Equal("Keychain ▼", Label);

            Object.Destroy(gui.gameObject);
            Assert.Null(typeof(KeychainDrawer).GetField("current", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null));
        }

        [Fact]
        public void GamepadNeverFocusesAParkedCellAndOpensTheDrawerOnAKey()
        {
            Start();
            Give("DvergrKey", 1);
            Open();
            ZInput.m_gamepadActive = true;
            gui.ActiveGroup = 1;
            gui.m_playerGrid.m_selected = new Vector2i(1, 4);
            Assert.Null(gui.m_playerGrid.GetGamepadSelectedElement());

            gui.UpdateInventory(player);
            Assert.Equal("Keychain ▲", Label);
            Assert.Same(Cell(1), gui.m_playerGrid.GetGamepadSelectedElement());
        }

        [Fact]
        public void SaveWritesKeySlotsAtTheEndAndRestoresPositions()
        {
            Start();
            API.AddSlot("Other", _ => null!, _ => true);
            Give("CryptKey", 0);
            Give("BloodGoldKey", 2);
            Give("Wood", 3);
            Assert.Equal([new(1, 4), new(3, 4), new(0, 4)], SavedPositions());
            Assert.Equal([new(0, 4), new(2, 4), new(3, 4)], player.GetInventory().GetAllItems().Select(i => i.m_gridPos));
        }

        [Fact]
        public void SaveRotatesNothingWithoutAFollowingSlotAndRestoresWhenItThrows()
        {
            Start();
            Give("CryptKey", 0);
            Assert.Equal([new(0, 4)], SavedPositions());

            API.AddSlot("Other", _ => null!, _ => true);
            player.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_gridPos = new Vector2i(3, 4) });
            Assert.Throws<NullReferenceException>(() => player.Save(new ZPackage()));
            Assert.Equal([new(0, 4), new(3, 4)], player.GetInventory().GetAllItems().Select(i => i.m_gridPos));
        }

        [Fact]
        public void LoadPutsThePlayersItemsBackAndLeavesAChestAsSaved()
        {
            Start();
            API.AddSlot("Other", _ => null!, _ => true);
            Give("DvergrKey", 1);
            Give("Wood", 3);
            ZPackage save = new();
            player.Save(save);
            Player loaded = new GameObject("Player").AddComponent<Player>();
            save.SetPos(0);
            loaded.Load(save);
            Assert.Equal([new(1, 4), new(3, 4)], loaded.GetInventory().GetAllItems().Select(i => i.m_gridPos));
            Assert.Equal([new(2, 4), new(0, 4)], SavedPositions());
        }
    }
}
