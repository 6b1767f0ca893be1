/*
 * Shows items linked by recipes as a graph of pooled UI nodes joined by lines, inside a viewport
 * that can be panned and zoomed. RecalculateItemPositions lays out every island of connected items
 * ahead of time into nodePositions. It places items radially by breadth-first search, then pushes
 * apart pairs that sit too close, and it reruns whenever the item manager reports a change.
 * ViewItemRecipes walks outward from a chosen item, creating nodes at those stored positions and
 * linking them, then hides nodes flagged outOfRange or never reached. Update eases the viewport
 * toward a target position that drag, zoom and root changes move.
 */
using UnityEngine;
using LORRIVEX;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;
using System.Linq;

namespace family
{
    public class RecipeViewer : MonoBehaviour
    {

        [SerializeField] private ItemManager m_itemManager;
        public ItemManager itemManager => m_itemManager;
        [SerializeField] private RectTransform recipeNodeEntriesContainer;
        /// <summary>
        /// Nodes are taken from this pool and, when removed, are hidden with SetActive(false)
        /// rather than destroyed.
        /// </summary>
        [SerializeField] private PrefabPool recipeNodeEntryPool;
        [SerializeField] private UILineRenderer recipeConnectionLineRenderer;
        [SerializeField] private RectTransform recipeViewport;
        [SerializeField] private EventTrigger recipeDragArea;

        /// <summary>
        /// Update uses deltaTime times this value as the Lerp fraction, so at 60 fps and 10 about
        /// 17% of the remaining distance is covered each frame. Lerp clamps the fraction at 1, so
        /// very high values snap instantly.
        /// </summary>
        [SerializeField] private float cameraViewportLerpSpeed = 10f;
        [Header("Organization Settings")]
        [SerializeField] private float radius = 150f;
        /// <summary>
        /// Total fan angle shared by the children of a non-root item; children of an island root
        /// always spread over a full circle instead.
        /// </summary>
        [SerializeField] [Range(0.0f, Mathf.PI)] private float angleBreathe = Mathf.PI * 0.75f;
        [SerializeField] [Range(1, 4)] private int branchDepthFadeStart = 2;
        [SerializeField] [Range(1, 4)] private int branchDepthFadeLength = 2;
        /// <summary>
        /// Number of shuffled passes over all item pairs per island; more passes give later pushes
        /// a chance to settle overlaps created by earlier ones.
        /// </summary>
        [SerializeField] private int constraintIterations = 10;

        /// <summary>
        /// One visible node per item; whether the requested item is already a key decides if
        /// ViewItemRecipes keeps the current graph or starts over.
        /// </summary>
        private Dictionary<Item, RecipeNodeEntry> activeRecipeNodes = new Dictionary<Item, RecipeNodeEntry>();

        /// <summary>
        /// Shared breadth-first queue: ViewItemRecipes clears and seeds it, and TraverseNodeEntry
        /// enqueues into it, so TraverseNodeEntry only works inside that loop.
        /// </summary>
        private Queue<RecipeNodeEntry> traversalQueue = new Queue<RecipeNodeEntry>();
        private Item currentViewTarget;

        private Vector2 recipeViewportTargetCameraPos;

        private RectTransform recipeDragAreaRectTransform => recipeDragArea.transform as RectTransform;
        /// <summary>
        /// Layout keyed by item, filled by RecalculateItemPositions and read by
        /// CreateRecipeNodeEntry when a node is placed.
        /// </summary>
        private Dictionary<Item, Vector2> nodePositions = new Dictionary<Item, Vector2>();

        private void Start()
        {
            if (recipeViewport.anchorMin == Vector2.zero && recipeViewport.anchorMax == Vector2.one)
            {
                Debug.LogError("[RecipeViewer] recipeViewport RectTransform is set to stretch with parent. This may cause issues with viewport dragging.");
            }
            // Initialize recipeDragArea pointer callbacks
            if (recipeDragArea)
            {
                Tools.CreateHitzoneListener(recipeDragArea, EventTriggerType.Drag, DragRecipeViewport);
                Tools.CreateHitzoneListener(recipeDragArea, EventTriggerType.Scroll, ZoomRecipeViewport);
            }
            else
                Debug.LogError("[RecipeViewer] recipeDragArea is not assigned.");
        }

        private void OnValidate()
        {
            if (Application.isPlaying)
            {
                // Lets inspector edits to layout settings re-lay out and rebuild the current view
                // while playing.
                RefreshCurrentView();
            }
        }

        /// <summary>
        /// Positions must be recalculated before the rebuild because CreateRecipeNodeEntry reads
        /// nodePositions; if no item has been viewed yet, ViewItemRecipes returns and the view
        /// stays empty.
        /// </summary>
        private void RefreshCurrentView()
        {
            RecalculateItemPositions();
            ClearRecipeNodeEntries();
            ViewItemRecipes(currentViewTarget);
        }

        private void OnEnable()
        {
            // The matching unsubscribe in OnDisable keeps a disabled viewer from relaying out on
            // item changes.
            itemManager.onItemsChanged += RecalculateItemPositions;
            RecalculateItemPositions();
        }

        private void OnDisable()
        {
            itemManager.onItemsChanged -= RecalculateItemPositions;
        }

        private void Update()
        {
            Vector2 newPos = Vector2.Lerp(
                recipeViewport.anchoredPosition,
                recipeViewportTargetCameraPos,
                Time.deltaTime * cameraViewportLerpSpeed
            );

            recipeViewport.anchoredPosition = newPos;
        }

        public void DragRecipeViewport(BaseEventData data)
        {
            if (data is PointerEventData pointerEvent)
            {
                // Drag moves only the target position, so the visible motion is smoothed by
                // Update.
                recipeViewportTargetCameraPos += pointerEvent.delta;
            }
        }

        private void ZoomRecipeViewport(BaseEventData data)
        {
            if (data is not PointerEventData pointerEvent)
                return;
            // Scroll events outside the drag area are ignored.
            if (!RectTransformUtility.RectangleContainsScreenPoint(recipeDragAreaRectTransform, pointerEvent.position, pointerEvent.pressEventCamera))
                return;

            // Any positive scroll zooms in by 10%; zero or negative zooms out by 10%.
            float zoomFactor = pointerEvent.scrollDelta.y > 0 ? 1.1f : 0.9f;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    recipeDragAreaRectTransform,
                    pointerEvent.position,
                    pointerEvent.pressEventCamera,
                    out Vector2 localMousePosition))
            {
                float oldScale = recipeViewport.transform.localScale.x;
                // Scale stays within 0.2 to 5; for example 4.8 × 1.1 = 5.28 is clamped to 5.
                float newScale = Mathf.Clamp(oldScale * zoomFactor, 0.2f, 5f);

                // Zoom towards mouse position
                Vector2 zoomPoint = localMousePosition - recipeViewport.anchoredPosition;
                recipeViewport.transform.localScale = Vector3.one * newScale;
                // The cursor's offset from the anchored position grows by newScale/oldScale when
                // scaled, and subtracting that growth holds it in place. For example, offset
                // (100,0) with scale 1→1.1 gives delta (10,0).
                Vector2 delta = zoomPoint * (newScale / oldScale) - zoomPoint;
                recipeViewportTargetCameraPos -= delta;
                // Shifting both the current and the target position applies the correction at
                // once, so Update does not animate it back.
                recipeViewport.anchoredPosition -= delta;
            }
        }

        public void ViewItemRecipes(Item item)
        {
            Debug.Log($"[RecipeViewer] Viewing recipes for item: {item?.name}");

            if (item == null)
                return;

            currentViewTarget = item;

            // If the item already has a node, the existing graph is re-traversed from it and the
            // camera stays put. Otherwise everything is cleared and the camera target is set to
            // the negated position of the new root, which centres it.
            if (!activeRecipeNodes.TryGetValue(item, out RecipeNodeEntry rootNode))
            {
                ClearRecipeNodeEntries();
                rootNode = CreateRecipeNodeEntry(item);
                recipeViewportTargetCameraPos = -(Vector2)rootNode.transform.localPosition;
            }

            foreach (RecipeNodeEntry node in activeRecipeNodes.Values)
            {
                // Traversal flags and depths from the previous view must be reset so that depths
                // are measured from the new root.
                node.ResetTraversalState();
            }

            traversalQueue.Clear();
            traversalQueue.Enqueue(rootNode);
            // The root has depth 0, its neighbours depth 1, and so on; depth drives alpha through
            // CalculateDepthAlpha.
            rootNode.SetTraversalState(this, 0);

            while (traversalQueue.Count > 0)
            {
                RecipeNodeEntry node = traversalQueue.Dequeue();
                node.MarkAsTraversed();
                TraverseNodeEntry(node);
            }

            // ToList takes a snapshot, because removing from the dictionary while enumerating it
            // would throw.
            foreach (var kvp in activeRecipeNodes
                .Where(pair => pair.Value.outOfRange || !pair.Value.traversed)
                .ToList())
            {
                DestroyRecipeNodeEntry(kvp.Value);
                activeRecipeNodes.Remove(kvp.Key);
            }
            // Runs after traversal so line colours use the alpha values of the final depths.
            RefreshAllConnectionColors();
        }

        public void ClearRecipeNodeEntries()
        {
            // Hides every child of the container, not only the entries tracked in
            // activeRecipeNodes.
            foreach (Transform child in recipeNodeEntriesContainer.transform)
            {
                child.gameObject.SetActive(false);
            }
            recipeConnectionLineRenderer.Clear();
            activeRecipeNodes.Clear();
        }

        /// <summary>
        /// Neighbours are collected in two groups: first the items named in the outputs of the
        /// item's recipeInputs, then those named in the inputs of its recipeOutputs. Unresolved
        /// names, the item itself and repeats are skipped.
        /// </summary>
        private void TraverseNodeEntry(RecipeNodeEntry node)
        {
            List<Item> outputItems = new List<Item>();
            int inputCount = 0;
            foreach (Recipe recipe in node.item.recipeInputs)
            {
                foreach (ItemState inputState in recipe.outputs)
                {
                    Item inputItem = itemManager.GetItemByName(inputState.itemName);
                    if (inputItem != null && inputItem != node.item && !outputItems.Contains(inputItem))
                    {
                        outputItems.Add(inputItem);
                    }
                }
            }
            // Entries before this index came from the first group; an item found in both groups is
            // counted only there.
            inputCount = outputItems.Count;
            foreach (Recipe recipe in node.item.recipeOutputs)
            {
                foreach (ItemState outputState in recipe.inputs)
                {
                    Item outputItem = itemManager.GetItemByName(outputState.itemName);
                    if (outputItem != null && outputItem != node.item && !outputItems.Contains(outputItem))
                    {
                        outputItems.Add(outputItem);
                    }
                }
            }

            foreach (Item item in outputItems)
            {
                if (!activeRecipeNodes.ContainsKey(item))
                {
                    // Nodes are created for every neighbour even when this node is out of range;
                    // such nodes are later hidden by ViewItemRecipes unless another node reaches
                    // them.
                    CreateRecipeNodeEntry(item);
                }
            }

            // An out-of-range node gets no connections and enqueues nothing, which stops the walk
            // at that depth.
            if (node.outOfRange)
                return;

            for (int i = 0; i < outputItems.Count; i++)
            {
                Item item = outputItems[i];
                RecipeNodeEntry neighborNode = activeRecipeNodes[item];

                bool isInput = i < inputCount;

                AddNodeConnection(node, neighborNode, isInput);

                if (!neighborNode.traversed)
                {
                    traversalQueue.Enqueue(neighborNode);
                    // The neighbour is one level deeper than the node that found it.
                    neighborNode.SetTraversalState(this, node.branchDepth + 1);
                }
            }
        }

        /// <summary>
        /// Removes each line from the renderer and the matching back-reference in the neighbour, so
        /// no remaining node points at the hidden one.
        /// </summary>
        private void DestroyRecipeNodeEntry(RecipeNodeEntry node)
        {
            foreach (RecipeNodeEntry.Connection conn in node.connections)
            {
                recipeConnectionLineRenderer.RemoveLine(conn.line);
                conn.neighbor.connections.RemoveAll(c => c.neighbor == node);
            }
            node.connections.Clear();
            node.gameObject.SetActive(false);
        }

        private void AddNodeConnection(RecipeNodeEntry node, RecipeNodeEntry neighborNode, bool isInput)
        {
            // For a neighbour from the first group the line runs from the neighbour to this node;
            // otherwise it runs from this node to the neighbour.
            RecipeNodeEntry fromNode = isInput ? neighborNode : node;
            RecipeNodeEntry toNode = isInput ? node : neighborNode;
            AddConnectionLine(fromNode, toNode);
        }

        private void AddConnectionLine(RecipeNodeEntry fromNode, RecipeNodeEntry toNode)
        {
            // At most one line exists per pair of nodes, whichever direction it was first added
            // in.
            if (fromNode.connections.Exists(c => c.neighbor == toNode) || toNode.connections.Exists(c => c.neighbor == fromNode))
                return;

            // Range with int bounds excludes the upper bound, so colorIndex is 0–3 and a,b form a
            // quarter span; for example, 2 gives 0.5 and 0.75.
            int colorIndex = Random.Range(0, 4);
            float a = (colorIndex) / 4f;
            float b = (colorIndex + 1) / 4f;

            UILine newLine = recipeConnectionLineRenderer.AddLine(
                fromNode.transform.localPosition,
                toNode.transform.localPosition,
                Color.white,
                Color.white,
                8f,
                a,
                b);

            // Both ends hold the same line; the isInput flag tells RefreshAllConnectionColors
            // which end of the line belongs to which node.
            fromNode.connections.Add(new RecipeNodeEntry.Connection { neighbor = toNode, isInput = false, line = newLine });
            toNode.connections.Add(new RecipeNodeEntry.Connection { neighbor = fromNode, isInput = true, line = newLine });
        }

        private void RefreshAllConnectionColors()
        {
            // Each line appears in two nodes' lists, and this set makes sure it is coloured only
            // once.
            HashSet<UILine> processedLines = new HashSet<UILine>();
            foreach (RecipeNodeEntry node in activeRecipeNodes.Values)
            {
                foreach (RecipeNodeEntry.Connection conn in node.connections)
                {
                    if (conn.line == null || processedLines.Contains(conn.line))
                        continue;

                    // The a end always takes the alpha of the from node and the b end that of the
                    // to node, whichever side is visited first. Color.white * alpha scales all
                    // four channels, so 0.5 gives (0.5,0.5,0.5,0.5).
                    if(!conn.isInput)
                    {
                        conn.line.aColor = Color.white * node.alpha;
                        conn.line.bColor = Color.white * conn.neighbor.alpha;
                    }
                    else
                    {
                        conn.line.aColor = Color.white * conn.neighbor.alpha;
                        conn.line.bColor = Color.white * node.alpha;
                    }


                    processedLines.Add(conn.line);
                }
            }
            // Colour changes are made to existing lines, so the renderer is flagged to rebuild.
            recipeConnectionLineRenderer.SetLinesDirty();
        }

        private RecipeNodeEntry CreateRecipeNodeEntry(Item item)
        {
            RecipeNodeEntry node = recipeNodeEntryPool.GetNext().GetComponent<RecipeNodeEntry>();
            // TryAdd fails if the item already has a node; then only an error is logged and the
            // pooled object is returned without setup.
            if (activeRecipeNodes.TryAdd(item, node))
            {
                node.Initialize(itemManager, item, ViewItemRecipes, DragRecipeViewport, ZoomRecipeViewport);
                node.transform.SetParent(recipeNodeEntriesContainer, false);
                // Later siblings draw on top in UI, so nodes created later are drawn beneath
                // earlier ones.
                node.transform.SetAsFirstSibling();
                // Use pre-calculated position if available
                if (nodePositions.TryGetValue(item, out Vector2 position))
                {
                    node.transform.localPosition = position;
                }
                else
                {
                    // Fallback for items not in the layout (shouldn't happen, but just in case)
                    node.transform.localPosition = Vector2.zero; // Stack on top of other nodes
                    Debug.LogWarning($"[RecipeViewer] No pre-calculated position for item {item.name}");
                }
            }
            else
            {
                Debug.LogError($"[RecipeViewer] Attempted to create duplicate RecipeNodeEntry for item: {item.name}");
            }
            return node;
        }

        /// <summary>
        /// With start 2 and length 2, depths 0–2 give 1, depth 3 gives 0.5 and depth 4 gives 0;
        /// deeper values go below zero, since the result is not clamped.
        /// </summary>
        public float CalculateDepthAlpha(int branchDepth)
        {
            int distanceFromFrontier = Mathf.Max(0, branchDepth - branchDepthFadeStart);
            float alpha = 1f - ((float)distanceFromFrontier / branchDepthFadeLength);
            return alpha;
        }

        /// <summary>
        /// Islands are groups of interconnected items, separated from other islands by a gap.
        /// Each island is laid out using a radial algorithm, with the root item at the center.
        /// Each additional layer of connections is placed in a ring around the previous layer, with angles evenly distributed.
        /// Finally, a constraint resolution pass ensures that no two nodes are too close together.
        /// </summary>
        private void RecalculateItemPositions()
        {
            nodePositions.Clear();

            // Get all island roots
            List<Item> islandRoots = itemManager.GetAllItemIslandRoots();
            if (islandRoots == null || islandRoots.Count == 0)
                return;

            // Layout each island separately with a gap between them
            float xOffset = 0f;
            // With root at x 0 and an island reaching max x 300, the next island's root is placed
            // at x 1300.
            float interIslandGap = 1000f;
            
            foreach (Item root in islandRoots)
            {
                // Layout this island starting at the current xOffset
                var islandPositions = LayoutRadialIsland(root, new Vector2(xOffset, 0));
                
                // Update xOffset for next island based on the width of this island
                if (islandPositions.Count > 0)
                {
                    float maxX = islandPositions.Max(p => p.x);
                    xOffset = maxX + interIslandGap;
                }
            }
            
            // Per-island constraint pass: resolves pairwise overlaps within each island
            foreach (Item root in islandRoots)
            {
                // Uses the same neighbour rule as the layout, so it yields the same items that
                // LayoutRadialIsland placed.
                var itemsInIsland = CollectIslandItems(root);
                
                // Only run constraint pass if island has more than one item
                if (itemsInIsland.Count >= 2)
                {
                    for (int iteration = 0; iteration < constraintIterations; iteration++)
                    {
                        // Shuffled each iteration so the order in which pairs are pushed apart
                        // changes between passes.
                        var pairList = itemsInIsland.OrderBy(_ => UnityEngine.Random.value).ToList();
                        
                        for (int i = 0; i < pairList.Count; i++)
                        {
                            for (int j = i + 1; j < pairList.Count; j++)
                            {
                                var itemA = pairList[i];
                                var itemB = pairList[j];
                                
                                Vector2 posA = nodePositions[itemA];
                                Vector2 posB = nodePositions[itemB];
                                
                                Vector2 diff = posB - posA;
                                float magnitude = diff.magnitude;
                                
                                // Pairs closer than radius are set exactly radius apart about
                                // their midpoint. For example, A (0,0) and B (50,0) with radius
                                // 150 have midpoint (25,0), so A moves to (-50,0) and B to
                                // (100,0).
                                if (magnitude >= radius)
                                    continue; // Already far enough apart
                                
                                // Calculate direction
                                Vector2 direction;
                                // Nearly coincident items have no usable direction, so a random
                                // one is chosen, with right as a last resort.
                                if (magnitude < 0.001f)
                                {
                                    // Jitter slightly for perfectly overlapping items
                                    direction = UnityEngine.Random.insideUnitCircle.normalized;
                                    if (direction.sqrMagnitude < 0.001f)
                                        direction = Vector2.right; // Fallback
                                }
                                else
                                {
                                    direction = diff / magnitude;
                                }
                                
                                // Calculate correction
                                float correction = radius / 2f;
                                Vector2 midpoint = (posA + posB) / 2f;
                                
                                // Place A and B half a radius from the midpoint on either side
                                // This keeps the midpoint fixed
                                nodePositions[itemA] = midpoint - direction * correction;
                                nodePositions[itemB] = midpoint + direction * correction;
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Breadth-first search from the root over GetConnectedItems, returning each reachable item
        /// once in discovery order.
        /// </summary>
        private List<Item> CollectIslandItems(Item root)
        {
            List<Item> items = new List<Item>();
            HashSet<Item> visited = new HashSet<Item>();
            Queue<Item> queue = new Queue<Item>();
            
            queue.Enqueue(root);
            visited.Add(root);
            items.Add(root);
            
            while (queue.Count > 0)
            {
                Item item = queue.Dequeue();
                var connected = GetConnectedItems(item);
                
                foreach (Item neighbor in connected)
                {
                    if (!visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        queue.Enqueue(neighbor);
                        items.Add(neighbor);
                    }
                }
            }
            
            return items;
        }

        /// <summary>
        /// Breadth-first from the root: each item's not-yet-placed neighbours go at radius from it
        /// on a fan centred on that item's own angle. A root with 4 children spreads them over a
        /// full circle at steps of π/2 starting from -π, giving -π, -π/2, 0 and π/2. A non-root
        /// with 3 children and angleBreathe 3π/4 places them at its angle -3π/8, its angle, and
        /// +3π/8. A single child continues along the parent's angle. Items are marked visited when
        /// found, so each item is placed once, by whichever item discovers it first.
        /// </summary>
        private List<Vector2> LayoutRadialIsland(Item root, Vector2 rootPosition)
        {
            var placedPositions = new List<Vector2>();
            
            nodePositions[root] = rootPosition;
            placedPositions.Add(rootPosition);
            
            HashSet<Item> visited = new HashSet<Item>();
            visited.Add(root);
            
            Queue<Item> queue = new Queue<Item>();
            queue.Enqueue(root);
            
            Dictionary<Item, Item> parentMap = new Dictionary<Item, Item>();
            parentMap.Add(root, null);
            
            Dictionary<Item, float> angleMap = new Dictionary<Item, float>();
            angleMap.Add(root, 0f);
            
            while (queue.Count > 0)
            {
                Item currentItem = queue.Dequeue();
                var connected = GetConnectedItems(currentItem);
                var unvisitedConnected = new List<Item>();
                
                foreach (Item neighbor in connected)
                {
                    if (!visited.Contains(neighbor))
                    {
                        visited.Add(neighbor);
                        unvisitedConnected.Add(neighbor);
                        queue.Enqueue(neighbor);
                        parentMap[neighbor] = currentItem;
                    }
                }
                
                if (unvisitedConnected.Count > 0)
                {
                    // Only the root has a null parent entry.
                    bool isRoot = parentMap[currentItem] == null;
                    float breatheTotal = isRoot ? Mathf.PI * 2 : angleBreathe;
                    
                    float angleStep = unvisitedConnected.Count == 1 ? 0f : isRoot ? (breatheTotal / unvisitedConnected.Count) : (breatheTotal / (unvisitedConnected.Count - 1));
                    
                    float currentAngle = unvisitedConnected.Count == 1
                        ? angleMap[currentItem]
                        : angleMap[currentItem] - breatheTotal / 2;
                    
                    foreach (Item child in unvisitedConnected)
                    {
                        Vector2 offset = new Vector2(
                            Mathf.Cos(currentAngle) * radius,
                            Mathf.Sin(currentAngle) * radius
                        );
                        Vector2 position = nodePositions[currentItem] + offset;
                        nodePositions[child] = position;
                        angleMap[child] = currentAngle;
                        placedPositions.Add(position);
                        currentAngle += angleStep;
                    }
                }
            }
            return placedPositions;
        }

        /// <summary>
        /// Applies the same neighbour rule as TraverseNodeEntry, first group then second, so the
        /// layout and the view link the same items.
        /// </summary>
        private List<Item> GetConnectedItems(Item item)
        {
            List<Item> connectedItems = new List<Item>();
            HashSet<Item> seen = new HashSet<Item>();

            foreach (Recipe recipe in item.recipeInputs)
            {
                foreach (ItemState input in recipe.outputs)
                {
                    Item inputItem = itemManager.GetItemByName(input.itemName);
                    if (inputItem != null && inputItem != item && seen.Add(inputItem))
                    {
                        connectedItems.Add(inputItem);
                    }
                }
            }

            foreach (Recipe recipe in item.recipeOutputs)
            {
                foreach (ItemState output in recipe.inputs)
                {
                    Item outputItem = itemManager.GetItemByName(output.itemName);
                    if (outputItem != null && outputItem != item && seen.Add(outputItem))
                    {
                        connectedItems.Add(outputItem);
                    }
                }
            }

            return connectedItems;
        }
    }
}
