/*
 * Fills a list of item entries from ItemManager's manifests, filtering them by search text, and
 * points RecipeViewer at a default item. Start loads items, recipes and processes for one manifest
 * name, subscribes to onItemsChanged, then builds the full list. Every later change rebuilds the
 * list with an empty search. Each search deactivates the container's existing children, takes one
 * pooled ItemEntry per match, wires its click to RecipeViewer.ViewItemRecipes, and ends by showing
 * the default item's recipes.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace family
{
    public class ItemSearch : MonoBehaviour
    {
        [SerializeField] private ItemManager m_itemManager;
        [SerializeField] private RecipeViewer m_recipeViewer;
        public ItemManager itemManager => m_itemManager;
        public RecipeViewer recipeViewer => m_recipeViewer;

        [SerializeField] private string defaultLoadManifest = "base";

        [SerializeField] private RectTransform entryContainer;

        [SerializeField] private PrefabPool entryPool;

        private void Start()
        {
            if (itemManager == null)
            {
                Debug.LogError("[ItemSearch] ItemManager component not found on this GameObject");
                return;
            }
            // The subscription comes only after the three loads, so events they may raise are not
            // handled here; the explicit OnManifestChanged call below builds the list once
            // instead.
            itemManager.LoadItems(defaultLoadManifest);
            itemManager.LoadRecipes(defaultLoadManifest);
            itemManager.LoadProcesses(defaultLoadManifest);
            itemManager.onItemsChanged += OnManifestChanged;
            OnManifestChanged();
        }

        private void OnDestroy()
        {
            if (itemManager != null)
            {
                // Unsubscribing stops the manager from invoking this handler on a destroyed
                // component.
                itemManager.onItemsChanged -= OnManifestChanged;
            }
        }

        private void OnManifestChanged()
        {
            // A manifest change rebuilds with an empty search, so any typed filter is dropped and
            // every item is listed.
            OnInputFieldChanged("");
        }

        public void ClearSearchEntries()
        {
            // Children are only deactivated, never destroyed, so the container keeps them.
            foreach (Transform child in entryContainer.transform)
            {
                child.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// One list is reused for every search and cleared at the start of each.
        /// </summary>
        private List<Item> foundEntries = new List<Item>();

        [SerializeField] private string defaultViewItemRecipes = "water";

        public void OnInputFieldChanged(string searchText)
        {
            if (itemManager == null)
            {
                Debug.LogError("[ItemSearch] ItemManager is null");
                return;
            }

            foundEntries.Clear();

            List<ItemManifest> manifests = itemManager.GetManifests();
            // Null or empty text lists every item of every manifest; otherwise a case-insensitive
            // substring match is used, so "wat" matches "Water".
            if (string.IsNullOrEmpty(searchText))
            {
                foreach (var manifest in manifests)
                {
                    foundEntries.AddRange(manifest.items);
                }
            }
            else
            {
                foreach (var manifest in manifests)
                {
                    foundEntries.AddRange(manifest.items.Where(item => item.name.Contains(searchText, System.StringComparison.OrdinalIgnoreCase)));
                }
            }
            ClearSearchEntries();

            Debug.Log($"[ItemSearch] Found {foundEntries.Count} entries matching '{searchText}'");

            foreach (Item item in foundEntries)
            {
                ItemEntry itemEntry = entryPool.GetNext().GetComponent<ItemEntry>();
                // Passing false for worldPositionStays keeps the entry's local layout values under
                // the container instead of preserving its world position.
                itemEntry.transform.SetParent(entryContainer, false);
                itemEntry.Initialize(itemManager, item, recipeViewer.ViewItemRecipes);
            }

            // Every search also resets the recipe view to the default item.
            ViewDefaultItem();
        }

        void OnValidate()
        {
            // Unity calls this when inspector values change in the editor, so it previews
            // defaultViewItemRecipes; it skips when LORRIVEX.World.isShuttingDown is set or either
            // reference is unassigned.
            if (LORRIVEX.World.isShuttingDown || itemManager == null || recipeViewer == null)
                return;

            recipeViewer?.ViewItemRecipes(itemManager.GetItemByName(defaultViewItemRecipes));
        }

        private void ViewDefaultItem()
        {
            Item defaultItem = itemManager.GetItemByName(defaultViewItemRecipes);
            // A name that GetItemByName cannot find only logs an error, and the viewer keeps
            // whatever it showed before.
            if (defaultItem != null)
            {
                recipeViewer?.ViewItemRecipes(defaultItem);
            }
            else
            {
                Debug.LogError($"[ItemSearch] Default view item '{defaultViewItemRecipes}' not found in ItemManager");
            }
        }
    }
}
