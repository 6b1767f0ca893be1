/*
 * Inspector-editable asset bundling audio clips with phoneme text, phoneme frame rate, pitch
 * randomness and a volume limited to 0–1.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "AudioGroup", menuName = "LORRIVEX/AudioGroup")]
    public class AudioGroup : ScriptableObject
    {
        public AudioClip[] clips;
        public string phonemes = "";
        public int phonemeFramerate = 5;
        public float pitchRandom = 0.1f;

        [Range(0f, 1f)]
        public float volume = 1f;
    }
}
