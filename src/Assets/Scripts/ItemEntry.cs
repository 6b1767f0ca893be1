/*
 * Shows one item as a pooled row. Initialize sets the icon cell, label and click callback, and
 * Click passes the item on. OnDisable clears the item and callback so a reused row keeps neither.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace family
{
    public class ItemEntry : PoolInstance
    {
        [SerializeField] private RawImage iconImage;
        [SerializeField] private TMP_Text labelText;
        [SerializeField] private Item m_item;
        public Item item => m_item;

        private Action<Item> onClick;

        protected override void OnDisable()
        {
            onClick = null;
            m_item = null;
            base.OnDisable();
        }

        public void Initialize(ItemManager itemManager, Item _item, Action<Item> _onClick)
        {
            ItemManifest manifest = _item != null && itemManager != null ? itemManager.GetManifestByIndex(_item.manifestIndex) : null;
            // With a missing item or manifest, the entry is left as it was.
            if (manifest == null)
            {
                Debug.LogError($"[ItemEntry] Cannot initialize item {_item?.name}: item or manifest missing");
                return;
            }
            m_item = _item;
            int rows = manifest.rows;
            // Cells count left to right from the top row, but UV y starts at the bottom. Example:
            // rows 3 and icon 4 give x 1/3, y 1 - 2/3 = 1/3 and size 1/3.
            iconImage.uvRect = new Rect((float)(_item.iconIndex % rows) / rows, 1.0f - (float)(_item.iconIndex / rows + 1) / rows, 1.0f / rows, 1.0f / rows);
            iconImage.texture = manifest.texture;
            labelText.text = _item.name;
            onClick = _onClick;
        }

        public void Click() => onClick?.Invoke(m_item);
    }
}
