// Stand-in for the Unity engine's audio (UnityEngine.AudioSource, AudioClip): sources keep their clip, volume,
// pitch and playing state and advance a play position with Time; nothing is heard.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A blank clip of lengthSamples samples per channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The stream argument is ignored and no sample data is kept, whereas Unity can create
            // a streamed clip filled through a read callback.
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        AudioClip _clip;
        float _pitch = 1f;
        bool _playing, _paused;
        float _position;       // play position (s) at _anchor
        float _anchor;         // Time.time when _position was taken
        float _oneShotEnd = float.NegativeInfinity;

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;

        public AudioClip clip
        {
            get => _clip;
            set { _clip = value; _position = 0f; _anchor = Time.time; }
        }

        public float pitch
        {
            get => _pitch;
            set { float t = time; _pitch = value; time = t; }
        }

        // Current play position in seconds, wrapped when looping.
        public float time
        {
            get
            {
                float len = _clip != null ? _clip.length : 0f;
                float t = _position + (_playing && !_paused ? (Time.time - _anchor) * Mathf.Abs(_pitch) : 0f);
                if (len <= 0f) return 0f;
                return loop ? t % len : Mathf.Min(t, len);
            }
            set { _position = Mathf.Max(0f, value); _anchor = Time.time; }
        }

        public bool isPlaying
        {
            get
            {
                if (Time.time < _oneShotEnd) return true;
                if (!_playing || _paused || _clip == null) return false;
                return loop || _position + (Time.time - _anchor) * Mathf.Abs(_pitch) < _clip.length;
            }
        }

        public void Play()
        {
            if (_playing && !_paused) _position = 0f;
            _playing = true;
            _paused = false;
            _anchor = Time.time;
        }

        /// <summary>
        /// volumeScale is ignored and the clip itself is not kept. A one-shot only pushes back the
        /// time until which isPlaying reports true, while Unity mixes each one-shot at volume times
        /// volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            float end = Time.time + clip.length / Mathf.Max(Mathf.Abs(_pitch), 0.0001f);
            _oneShotEnd = Mathf.Max(_oneShotEnd, end);
        }

        public void Stop()
        {
            _playing = _paused = false;
            _position = 0f;
            _oneShotEnd = float.NegativeInfinity;
        }

        public void Pause()
        {
            if (!_playing || _paused) return;
            _position = time;
            _paused = true;
        }

        public void UnPause()
        {
            if (!_paused) return;
            _paused = false;
            _anchor = Time.time;
        }
    }
}
