/*
 * Plain data for a named process with its manifest and icon indices, plus a serializable manifest
 * that groups processes with a shared icon texture and row count.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


namespace family
{
    public class Process
    {
        public string name;
        public int manifestIndex;
        public int iconIndex;

        public int lineIndex;
    }

    [Serializable]
    public class ProcessManifest
    {
        [SerializeField] public string manifestName;
        [SerializeField] public Texture2D texture;
        [SerializeField] public int rows;
        [SerializeField] public List<Process> processes = new();
    }
}
