/*
 * Builds the item catalogue from text manifests. LoadItems makes a manifest with a blank icon
 * atlas and adds its items to a name index shared by all manifests, where the first name wins.
 * LoadRecipes parses recipes and links each one to the loaded items it consumes or produces, and
 * LoadProcesses lists processes with their own atlas. Items must be loaded before the recipes that
 * name them, because links are made only when recipes load. GetAllItemIslandRoots walks those
 * links to group items.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace family
{
    /// <summary>
    /// Loads item, recipe and process manifests and links items to the recipes that use and make them.
    /// A manifest "name" is read from StreamingAssets/Items/name/: items.txt and processes.txt hold one name a line
    /// (its line is its icon), recipes.txt one recipe a line as "process = input+input = output+output",
    /// where an item may carry states as "name(key=value,key=value)".
    /// </summary>
    public class ItemManager : MonoBehaviour
    {
        /// <summary>
        /// Pixel size of one atlas cell.
        /// </summary>
        private const int iconSize = 64;

        private readonly List<ItemManifest> itemManifests = new List<ItemManifest>();
        private readonly List<RecipeManifest> recipeManifests = new List<RecipeManifest>();
        private readonly List<ProcessManifest> processManifests = new List<ProcessManifest>();
        private readonly Dictionary<string, Item> itemsByName = new Dictionary<string, Item>();

        public event Action onItemsChanged;

        public List<ItemManifest> GetManifests() => itemManifests;

        /// <summary>
        /// Returns null for an index out of range.
        /// </summary>
        public ItemManifest GetManifestByIndex(int index) => index >= 0 && index < itemManifests.Count ? itemManifests[index] : null;

        public Item GetItemByName(string name) => name != null && itemsByName.TryGetValue(name, out Item item) ? item : null;

        private static string[] ReadManifestLines(string manifestName, string fileName)
        {
            string path = Path.Combine(Application.streamingAssetsPath, "Items", manifestName, fileName);
            if (!File.Exists(path))
            {
                Debug.LogError($"[ItemManager] Manifest file not found: {path}");
                return null;
            }
            // Blank lines are dropped before indexing, so an item's icon cell counts only
            // non-blank lines.
            return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        }

        // A blank icon atlas with a square of rows x rows cells, one per entry.
        private static Texture2D CreateAtlas(int count, out int rows)
        {
            // For 10 entries, sqrt 3.16 rounds up to 4 rows, giving a 256 x 256 texture; 0 entries
            // still give 1 row.
            rows = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt(count)));
            return new Texture2D(rows * iconSize, rows * iconSize);
        }

        public void LoadItems(string manifestName)
        {
            string[] lines = ReadManifestLines(manifestName, "items.txt");
            if (lines == null)
                return;

            ItemManifest manifest = new ItemManifest { manifestName = manifestName };
            manifest.texture = CreateAtlas(lines.Length, out manifest.rows);
            for (int i = 0; i < lines.Length; i++)
            {
                // manifestIndex is the index this manifest takes when it is added below. iconIndex
                // stays the line index even when a duplicate leaves a gap.
                Item item = new Item { name = lines[i], manifestIndex = itemManifests.Count, iconIndex = i };
                // Names are unique across all manifests: a later duplicate is logged and left out
                // of its manifest, and the first item keeps the name.
                if (itemsByName.TryAdd(item.name, item))
                    manifest.items.Add(item);
                else
                    Debug.LogWarning($"[ItemManager] Duplicate item '{item.name}' in manifest {manifestName}");
            }
            itemManifests.Add(manifest);
            // Raised after each load of items or recipes, but not after processes.
            onItemsChanged?.Invoke();
        }

        public void LoadRecipes(string manifestName)
        {
            string[] lines = ReadManifestLines(manifestName, "recipes.txt");
            if (lines == null)
                return;

            RecipeManifest manifest = new RecipeManifest { manifestName = manifestName };
            foreach (string line in lines)
            {
                // The separators are " = " with spaces, unlike the bare = inside states. "smelt =
                // ore+coal = ingot" gives 3 parts, but a state written with spaces around its =
                // adds parts, and the line is then skipped.
                string[] parts = line.Split(" = ");
                if (parts.Length != 3)
                {
                    Debug.LogWarning($"[ItemManager] Malformed recipe '{line}' in manifest {manifestName}");
                    continue;
                }
                // The process name is kept as text and is not matched to a loaded process.
                Recipe recipe = new Recipe { process = parts[0].Trim(), inputs = ParseItemStates(parts[1]), outputs = ParseItemStates(parts[2]) };
                manifest.recipes.Add(recipe);

                foreach (ItemState state in recipe.inputs)
                {
                    Item item = GetItemByName(state.itemName);
                    // Contains keeps a recipe listed once per item even when the item appears
                    // twice in it. Names not yet loaded are not linked, now or later.
                    if (item != null && !item.recipeInputs.Contains(recipe))
                        item.recipeInputs.Add(recipe);
                }
                foreach (ItemState state in recipe.outputs)
                {
                    Item item = GetItemByName(state.itemName);
                    if (item != null && !item.recipeOutputs.Contains(recipe))
                        item.recipeOutputs.Add(recipe);
                }
            }
            recipeManifests.Add(manifest);
            onItemsChanged?.Invoke();
        }

        public void LoadProcesses(string manifestName)
        {
            string[] lines = ReadManifestLines(manifestName, "processes.txt");
            if (lines == null)
                return;

            ProcessManifest manifest = new ProcessManifest { manifestName = manifestName };
            manifest.texture = CreateAtlas(lines.Length, out manifest.rows);
            for (int i = 0; i < lines.Length; i++)
            {
                // iconIndex and lineIndex both hold the line position.
                manifest.processes.Add(new Process { name = lines[i], manifestIndex = processManifests.Count, iconIndex = i, lineIndex = i });
            }
            processManifests.Add(manifest);
        }

        // "a+b(key=value,key=value)" -> [a, b{key=value, key=value}]
        private static List<ItemState> ParseItemStates(string text)
        {
            List<ItemState> states = new List<ItemState>();
            // Empty entries are dropped and each entry is trimmed.
            foreach (string entry in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                ItemState state = new ItemState();
                int open = entry.IndexOf('(');
                if (open < 0)
                {
                    state.itemName = entry;
                }
                else
                {
                    state.itemName = entry.Substring(0, open).Trim();
                    // TrimEnd removes every trailing ')', and a missing ')' is accepted. A key
                    // without '=' gets an empty value, and a repeated key keeps its last value.
                    // Example: water(temp=hot,clean) gives water{temp=hot, clean=""}.
                    foreach (string pair in entry.Substring(open + 1).TrimEnd(')').Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] keyValue = pair.Split('=', 2);
                        state.states[keyValue[0].Trim()] = keyValue.Length > 1 ? keyValue[1].Trim() : "";
                    }
                }
                states.Add(state);
            }
            return states;
        }

        /// <summary>
        /// One root item for each group of items connected through recipes (lone items included), in manifest order.
        /// </summary>
        public List<Item> GetAllItemIslandRoots()
        {
            List<Item> roots = new List<Item>();
            HashSet<Item> visited = new HashSet<Item>();
            Queue<Item> queue = new Queue<Item>();
            // Each loaded item appears here once, since duplicates never entered a manifest. The
            // first unvisited item in manifest order becomes the root of its group.
            foreach (Item start in itemManifests.SelectMany(manifest => manifest.items))
            {
                if (!visited.Add(start))
                    continue;
                roots.Add(start);
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    Item item = queue.Dequeue();
                    // Neighbours are the outputs of recipes the item feeds and the inputs of
                    // recipes that make it. Co-inputs link only through an output, so the inputs
                    // of a recipe with no outputs fall into separate groups unless something else
                    // links them.
                    IEnumerable<ItemState> neighbors = item.recipeInputs.SelectMany(recipe => recipe.outputs)
                        .Concat(item.recipeOutputs.SelectMany(recipe => recipe.inputs));
                    foreach (ItemState state in neighbors)
                    {
                        // Names that match no loaded item are passed over.
                        Item neighbor = GetItemByName(state.itemName);
                        if (neighbor != null && visited.Add(neighbor))
                            queue.Enqueue(neighbor);
                    }
                }
            }
            return roots;
        }
    }
}
