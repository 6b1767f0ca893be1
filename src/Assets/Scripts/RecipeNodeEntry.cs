/*
 * A pooled UI node that shows one item's icon and name in a recipe graph, holds its connections to
 * neighbouring nodes and forwards click, drag and scroll events to callbacks supplied in
 * Initialize. During a traversal, SetTraversalState records the smallest depth reached and fades
 * the node using RecipeViewer.CalculateDepthAlpha, while MarkAsTraversed flags the node as
 * visited. ResetTraversalState restores full opacity and no depth, and it also runs whenever the
 * node is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;
using System;

namespace family
{
    public class RecipeNodeEntry : PoolInstance
    {
        [SerializeField] private RawImage iconImage;
        [SerializeField] private TMP_Text labelText;
        [SerializeField] private Item m_item;
        public Item item => m_item;

        [SerializeField] private EventTrigger m_eventTrigger;
        public EventTrigger eventTrigger => m_eventTrigger;

        public readonly List<Connection> connections = new List<Connection>();

        private Action<Item> onClick;
        private Action<BaseEventData> onDrag;
        private Action<BaseEventData> onScroll;
        private bool m_traversed = false;

        private float m_alpha = 1f;
        public float alpha => m_alpha;
        public bool outOfRange { get; private set; }

        /// <summary>
        /// int.MaxValue means no depth has been recorded yet, so the first SetTraversalState call
        /// always applies.
        /// </summary>
        private int m_branchDepth = int.MaxValue;
        public bool traversed => m_traversed;

        public int branchDepth => m_branchDepth;

        protected override void OnDisable()
        {
            // The click callback, item, connections and traversal state are cleared before the
            // base pool handling runs.
            onClick = null;
            m_item = null;
            connections.Clear();
            ResetTraversalState();
            base.OnDisable();
        }

        public void Initialize(ItemManager itemManager, Item _item, Action<Item> _onClick, Action<BaseEventData> _onDrag, Action<BaseEventData> _onScroll)
        {
            if (_item == null || itemManager == null)
            {
                Debug.LogError("[ItemEntry] Cannot initialize with null item or itemManager");
                return;
            }
            ItemManifest manifest = itemManager.GetManifestByIndex(_item.manifestIndex);
            if (manifest == null)
            {
                Debug.LogError($"[ItemEntry] Manifest not found for item {_item.name}");
                return;
            }
            Texture2D texture = manifest.texture;
            if (texture == null)
            {
                Debug.LogError($"[ItemEntry] Texture not found in manifest for item {_item.name}");
                return;
            }
            m_item = _item;
            int rows = manifest.rows;
            // The icon is picked from a rows-by-rows grid counted from the top-left, while UVs
            // start bottom-left; with rows 4 and iconIndex 6 this gives x 0.5, y 1 - (1+1)/4 =
            // 0.5, and size 0.25.
            iconImage.uvRect = new Rect((float)(_item.iconIndex % rows) / rows, 1.0f - (float)(_item.iconIndex / rows + 1) / rows, 1.0f / rows, 1.0f / rows);
            iconImage.texture = texture;
            labelText.text = _item.name;

            this.onClick = _onClick;
            this.onDrag = _onDrag;
            this.onScroll = _onScroll;
        }

        public void ResetTraversalState()
        {
            m_branchDepth = int.MaxValue;
            outOfRange = false;
            m_alpha = 1f;
            labelText.color = Color.white;
            iconImage.color = Color.white;
            m_traversed = false;
        }

        public void MarkAsTraversed()
        {
            m_traversed = true;
        }

        public void SetTraversalState(RecipeViewer recipeViewer, int depth)
        {
            // Only a depth no greater than the recorded one is applied, so a node reached by
            // several branches keeps its shallowest depth.
            if (depth > m_branchDepth)
                return;
            m_branchDepth = depth;
            m_alpha = recipeViewer.CalculateDepthAlpha(depth);
            // A negative alpha marks the node out of range. Clamping and then squaring turns 0.5
            // into 0.25 and -0.2 into 0.
            outOfRange = m_alpha < 0f;
            m_alpha = Mathf.Clamp01(m_alpha);
            m_alpha *= m_alpha;

            labelText.color = new Color(1f, 1f, 1f, alpha);
            iconImage.color = new Color(1f, 1f, 1f, alpha);
        }

        /// <summary>
        /// Each forwarder does nothing when its callback is not set.
        /// </summary>
        public void Click() => onClick?.Invoke(m_item);
        public void Drag(BaseEventData eventData) => onDrag?.Invoke(eventData);
        public void Scroll(BaseEventData eventData) => onScroll?.Invoke(eventData);

        /// <summary>
        /// Describes one edge from this node to neighbor, with an isInput flag and the UILine
        /// associated with it.
        /// </summary>
        public class Connection
        {
            public RecipeNodeEntry neighbor;
            public bool isInput;
            public UILine line;
        }
    }
}
