using UnityEngine;
using System;
using System.Collections.Generic;

namespace family
{
    [Serializable]
    public class Item
    {
        public string name;
        public int manifestIndex;
        public int iconIndex;

        // Recipes that take this item as an input, and recipes that give it as an output.
        public List<Recipe> recipeInputs = new List<Recipe>();
        public List<Recipe> recipeOutputs = new List<Recipe>();
    }

    [Serializable]
    public class ItemManifest
    {
        [SerializeField] public string manifestName;
        [SerializeField] public Texture2D texture;
        [SerializeField] public int rows;
        [SerializeField] public List<Item> items = new();
    }
}
