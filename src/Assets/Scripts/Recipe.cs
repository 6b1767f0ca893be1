/*
 * Data types for recipes: an item name with optional key/value states, a recipe linking input and
 * output states through a named process, and a serializable manifest grouping recipes with an icon
 * texture and row count.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;


namespace family
{
    public class ItemState
    {
        public string itemName;
        public Dictionary<string, string> states = new Dictionary<string, string>();

        public override string ToString()
        {
            if (states.Count == 0)
                return $"{itemName}";

            // For itemName "ice" with states temp=cold and form=cube, the loop builds
            // "ice(temp=cold,form=cube," and the Substring call replaces the trailing comma with
            // ")".
            string states_str = $"{itemName}(";
            foreach (var pair in states)
            {
                states_str += $"{pair.Key}={pair.Value},";
            }
            states_str = states_str.Substring(0, states_str.Length - 1) + ")";
            return states_str;
        }
    }

    public class Recipe
    {
        public List<ItemState> inputs = new List<ItemState>();
        public List<ItemState> outputs = new List<ItemState>();
        public string process;


        public override string ToString()
        {
            // Each ItemState is formatted by its own ToString, giving for example "boil = water =
            // steam(temp=hot)".
            string inputs_str = string.Join("+", inputs);
            string outputs_str = string.Join("+", outputs);

            return $"{process} = {inputs_str} = {outputs_str}";
        }

    }

    [Serializable]
    public class RecipeManifest
    {
        [SerializeField] public string manifestName;
        [SerializeField] public Texture2D texture;
        [SerializeField] public int rows;
        [SerializeField] public List<Recipe> recipes = new();
    }
}
