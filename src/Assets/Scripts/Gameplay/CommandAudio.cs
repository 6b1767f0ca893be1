/*
 * Plays an audio group through the world sound manager at the main camera's position as a camera
 * sound, and does nothing when the manager, the group or the main camera is missing.
 */
using UnityEngine;

namespace LORRIVEX
    {
    internal static class CommandAudio
        {
        public static void Play(AudioGroup audioGroup)
            {
            if (World.soundManager == null || audioGroup == null)
                {
                return;
                }

            Camera listener = Camera.main;
            if (listener != null)
                {
                World.soundManager.PlayAudioGroupAt(listener.transform.position, audioGroup, cameraSound: true);
                }
            }
        }
    }
