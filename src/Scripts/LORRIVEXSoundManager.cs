/*
 * Plays positional sound for animated instances in two ways: short one-off clips from a pool of
 * AudioSources, and looping cluster sources that stand in for many nearby instances firing the
 * same event. Animation events from the animation manager become samples, and each sample is
 * assigned to the nearest of ten persistent centroids. The next Update runs one k-means centroid
 * step on that frame's batch, then matches each cluster's events to a looping source of the same
 * template, creating one or falling back to a single clip. Update then glides looping sources
 * toward their targets, fades them in while they are refreshed, and fades out and destroys them
 * once aliveTime passes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXSoundManager : MonoBehaviour
    {
        /// <summary>
        /// Per-event settings. eventName is resolved to an animation event id when listeners
        /// subscribe. cluster feeds looping sources and single feeds one-off clips. aliveTime is
        /// how long, in seconds, a loop keeps its volume after its last refresh before the fade-out
        /// starts.
        /// </summary>
        [System.Serializable]
        public class SoundTemplate
        {
            public string eventName;
            public AudioGroup cluster;
            public AudioGroup single;
            public float aliveTime = 0.5f;
            public float fadeInTime = 0.1f;
            public float fadeOutTime = 0.2f;
        }

        [Header("Audio Pool")]
        [SerializeField]
        private AudioSource lorrivexInstanceAudioSourceTemplate;
        [SerializeField]
        private int preloadAudioSourceCount = 10;
        /// <summary>
        /// Caps every pooled source ever created, idle or playing, as counted by _totalSourceCount.
        /// </summary>
        [SerializeField]
        private int maxAudioSourceCount = 30;
        /// <summary>
        /// Caps concurrent one-off clips started from clustering; a negative value is treated as
        /// zero.
        /// </summary>
        [SerializeField]
        private int maxLORRIVEXSinglesPlayed = 10;
        [SerializeField]
        private bool debugSoundSources = false;
        [SerializeField]
        private AudioSource globalSoundSource;

        private int _totalSourceCount;


        // ── Runtime ───────────────────────────────────────────────────────────────

        private readonly List<ClusterSoundSource> activeClusterSoundSources = new List<ClusterSoundSource>();
        /// <summary>
        /// Holds every position in the current batch, used only to reseed empty clusters.
        /// </summary>
        private readonly List<Vector3> currentBatchPositions = new List<Vector3>();
        /// <summary>
        /// Centroid positions persist between batches; only their samples are cleared, so each
        /// batch refines the previous centroids.
        /// </summary>
        private readonly Cluster[] clusters = new Cluster[KMeansK];
        private readonly Dictionary<ushort, SoundTemplate> soundTemplateByEventId = new Dictionary<ushort, SoundTemplate>();
        private bool hasPendingSamples;
        /// <summary>
        /// Set by event handlers and consumed once in the next Update, so many events in one frame
        /// are digested together.
        /// </summary>
        private bool shouldDigestClusteredSounds;
        private const int KMeansK = 10;
        /// <summary>
        /// Serves both as the hearing cutoff for samples and as the max distance of looping
        /// sources.
        /// </summary>
        private const float ClusterAudioSourceMaxDistance = 32f;
        [SerializeField]
        public List<SoundTemplate> clusterSoundTemplates = new List<SoundTemplate>();
        /// <summary>
        /// The radius within which an existing looping source can be matched to a centroid; the
        /// default of 10 compares against a squared distance of 100.
        /// </summary>
        [SerializeField]
        private float clusterMatchMinDistance = 10f;
        /// <summary>
        /// The per-second factor of the lerp that moves looping sources toward their target.
        /// </summary>
        [SerializeField]
        private float clusterToTargetLerp = 5f;
        /// <summary>
        /// One-off clips currently playing from clustering, counted against
        /// maxLORRIVEXSinglesPlayed.
        /// </summary>
        private readonly HashSet<AudioSource> activeLORRIVEXSingleSources = new HashSet<AudioSource>();

        // ── Lifecycle ─────────────────────────────────────────────────────────────

        private void Awake()
        {
            EnsureClustersInitialized();
            BuildAudioSourcePool();
        }

        private void OnEnable()
        {
            SubscribeClusterEventListeners();
        }

        private void OnDisable()
        {
            UnsubscribeClusterEventListeners();
            // Drops any half-collected batch so that stale samples are not digested after the
            // component is re-enabled.
            FinishCurrentBatch();
            shouldDigestClusteredSounds = false;
        }

        // ── Audio source pool ─────────────────────────────────────────────────────

        private void BuildAudioSourcePool()
        {
            // Without a template the pool stays empty, and TakeAudioSource then returns null.
            if (lorrivexInstanceAudioSourceTemplate == null) return;

            for (int i = 0; i < preloadAudioSourceCount; i++)
            {
                AudioSource instance = Object.Instantiate(lorrivexInstanceAudioSourceTemplate);
                instance.gameObject.SetActive(false);
                instance.transform.SetParent(transform);
                _availableSources.Enqueue(instance);
                _totalSourceCount++;
            }
        }

        /// <summary>
        /// Reuses an idle source first, creates a new one while under maxAudioSourceCount, and
        /// otherwise returns null, which makes playback report false.
        /// </summary>
        private AudioSource TakeAudioSource()
        {
            if (_availableSources.Count > 0)
                return _availableSources.Dequeue();

            if (lorrivexInstanceAudioSourceTemplate != null && _totalSourceCount < maxAudioSourceCount)
            {
                AudioSource instance = Object.Instantiate(lorrivexInstanceAudioSourceTemplate);
                instance.gameObject.SetActive(false);
                instance.transform.SetParent(transform);
                _totalSourceCount++;
                return instance;
            }

            return null;
        }

        /// <summary>
        /// Frees the source's slot in the single-clip cap. A source destroyed while playing is not
        /// queued; the count drops so that a replacement can be created.
        /// </summary>
        private void ReturnAudioSource(AudioSource source)
        {
            activeLORRIVEXSingleSources.Remove(source);
            if (source == null)
            {
                _totalSourceCount--;
                return;
            }
            source.Stop();
            source.clip = null;
            source.transform.SetParent(transform);
            source.gameObject.SetActive(false);
            _availableSources.Enqueue(source);
        }

        private IEnumerator ReturnAudioSourceAfterDelay(AudioSource source, float delay)
        {
            yield return new WaitForSeconds(delay);
            ReturnAudioSource(source);
        }

        // ── Playback ──────────────────────────────────────────────────────────────

        /// <summary>Play a clip via the global source, without consuming a pool slot.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            globalSoundSource?.PlayOneShot(clip, volumeScale);
        }

        /// <summary>
        /// Calls through this public overload are never counted against the single-clip cap.
        /// </summary>
        public bool PlayAudioGroupAt(Vector3 position, AudioGroup audioGroup, bool cameraSound)
        {
            return PlayAudioGroupAt(position, audioGroup, cameraSound, false);
        }

        private bool PlayAudioGroupAt(Vector3 position, AudioGroup audioGroup, bool cameraSound, bool isLORRIVEXSingle)
        {
            if (isLORRIVEXSingle && activeLORRIVEXSingleSources.Count >= Mathf.Max(0, maxLORRIVEXSinglesPlayed))
                return false;

            if (!TryGetRandomClip(audioGroup, out var clip))
                return false;

            AudioSource source = TakeAudioSource();
            if (source == null) return false;

            // A camera sound is parented under the main camera and follows it. Other sounds are
            // unparented and left at the given world position. ReturnAudioSource restores the pool
            // parent.
            source.transform.SetParent(cameraSound ? Camera.main?.transform : null);
            source.pitch = 1f + Random.Range(-audioGroup.pitchRandom, audioGroup.pitchRandom);
            source.loop = false;
            source.transform.position = position;
            source.clip = clip;
            source.volume = audioGroup.volume;
            source.gameObject.SetActive(true);
            source.Play();
            if (isLORRIVEXSingle)
                activeLORRIVEXSingleSources.Add(source);
            // Waits at least the clip length and longer for slowed clips: a 2 s clip at pitch 0.8
            // returns after 2.5 s, at pitch 1.2 after 2 s.
            StartCoroutine(ReturnAudioSourceAfterDelay(source, Mathf.Max(clip.length, clip.length / source.pitch)));
            return true;
        }

        private static bool TryGetRandomClip(AudioGroup audioGroup, out AudioClip clip)
        {
            clip = null;
            if (audioGroup == null || audioGroup.clips == null || audioGroup.clips.Length == 0)
                return false;

            // Starts at a random index and wraps around to the first non-null clip; with clips
            // [null, A, null] and a start of 2, it checks 2, then 0, then picks A.
            int idx = Random.Range(0, audioGroup.clips.Length);
            for (int i = 0; i < audioGroup.clips.Length; i++)
            {
                var candidate = audioGroup.clips[(idx + i) % audioGroup.clips.Length];
                if (candidate == null) continue;
                clip = candidate;
                return true;
            }

            return false;
        }

        private bool PlayLORRIVEXSingleAt(Vector3 position, SoundTemplate soundTemplate)
        {
            if (soundTemplate == null) return false;
            return PlayAudioGroupAt(position, soundTemplate.single, false, true);
        }

        // ── Clustering ────────────────────────────────────────────────────────────

        /// <summary>
        /// Records one LORRIVEX sound sample. Samples are buffered until <see cref="UpdateClusteredSounds"/> runs,
        /// which performs k-means on the batch. Call once per animation event that requested sounds.
        /// </summary>
        /// <param name="samplePosition">World position of the instance that triggered the event.</param>
        public void MarkSamplePoint(ushort eventId, Vector3 samplePosition)
        {
            // Id 0 is also skipped when templates are registered, so it never carries sound.
            if (eventId == 0)
                return;

            // Skip samples beyond the hearing range of the camera to avoid filling up the cluster buffer with distant sounds.
            var camera = Camera.main;
            // With no main camera, no distance filter applies.
            if (camera != null)
            {
                Vector3 cameraToSample = samplePosition - camera.transform.position;
                if (cameraToSample.sqrMagnitude > (ClusterAudioSourceMaxDistance * ClusterAudioSourceMaxDistance))
                    return;
            }

            EnsureClustersInitialized();
            // The first sample of a new batch wipes leftovers from the previous one.
            if (!hasPendingSamples)
            {
                ClearCurrentClusterSamples();
                currentBatchPositions.Clear();
                hasPendingSamples = true;
            }

            // Ties go to the lowest index. In the first batch every centroid sits at the origin,
            // so all samples land in cluster 0 until reseeding spreads the centroids.
            int nearestClusterIndex = 0;
            float nearestClusterDistance = float.MaxValue;
            for (int i = 0; i < KMeansK; i++)
            {
                Vector3 clusterToSample = samplePosition - clusters[i].position;
                float sampleDistanceSqr = clusterToSample.sqrMagnitude;
                if (sampleDistanceSqr < nearestClusterDistance)
                {
                    nearestClusterDistance = sampleDistanceSqr;
                    nearestClusterIndex = i;
                }
            }

            clusters[nearestClusterIndex].samples.Add(new ClusterSample
            {
                eventId = eventId,
                position = samplePosition
            });

            currentBatchPositions.Add(samplePosition);
        }

        /// <summary>
        /// k-means on the current sample batch, then matches clusters to existing sound sources.
        /// Clears the buffered batch at the end.
        /// </summary>
        private void UpdateClusteredSounds()
        {
            // With nothing recorded, the batch state is only reset.
            if (!hasPendingSamples || currentBatchPositions.Count == 0)
            {
                FinishCurrentBatch();
                return;
            }

            // 1) Seed empty clusters with random data points (keeps k clusters alive).
            for (int clusterIndex = 0; clusterIndex < KMeansK; clusterIndex++)
            {
                var cluster = clusters[clusterIndex];
                if (cluster.samples.Count == 0)
                {
                    // A reseeded cluster still has no samples, so it is skipped in the matching
                    // step. It only attracts samples in the next batch.
                    int randomSampleIndex = Random.Range(0, currentBatchPositions.Count);
                    cluster.position = currentBatchPositions[randomSampleIndex];
                }
            }

            // 2) Update k-means centroids from assigned samples.
            for (int clusterIndex = 0; clusterIndex < KMeansK; clusterIndex++)
            {
                var cluster = clusters[clusterIndex];
                int sampleCount = cluster.samples.Count;
                if (sampleCount == 0) continue;

                Vector3 positionSum = Vector3.zero;
                for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                    positionSum += cluster.samples[sampleIndex].position;

                // The centroid becomes the mean of its samples, e.g. samples at (0,0,0) and
                // (4,0,2) give (2,0,1).
                cluster.position = positionSum / sampleCount;
            }

            // 3) Match each cluster to an existing sound source of the same template (nearest within range).
            //    Unmatched clusters spawn a new looping clip-based source. Sources not matched each
            //    frame are lerped to silence in Update until removed.
            var matchedSoundSources = new HashSet<ClusterSoundSource>();

            for (int clusterIndex = 0; clusterIndex < KMeansK; clusterIndex++)
            {
                var cluster = clusters[clusterIndex];

                for (int sampleIndex = 0; sampleIndex < cluster.samples.Count; sampleIndex++)
                {
                    var sample = cluster.samples[sampleIndex];
                    if (!soundTemplateByEventId.TryGetValue(sample.eventId, out var template) || template == null)
                        continue;

                    // A template without a playable cluster group plays every sample as a single,
                    // before the per-event deduplication below.
                    if (!HasUsableAudioGroup(template.cluster))
                    {
                        PlayLORRIVEXSingleAt(sample.position, template);
                        continue;
                    }

                    // Handles each event id once per cluster, at its first sample.
                    if (AlreadyHandledInCluster(cluster, sampleIndex, sample.eventId))
                        continue;

                    ClusterSoundSource matchedSoundSource = null;
                    // Starts at the matching radius and shrinks to the best distance found, so the
                    // nearest eligible source wins. Sources already matched in this batch are
                    // skipped, so one loop never serves two clusters.
                    float maxDistanceSqr = clusterMatchMinDistance * clusterMatchMinDistance;

                    foreach (var soundSource in activeClusterSoundSources)
                    {
                        if (matchedSoundSources.Contains(soundSource)) continue;
                        if (soundSource.soundTemplate != template) continue;
                        if (!IsClusterSoundSourceAlive(soundSource)) continue;

                        // Measures from the source's current position, which lags behind its
                        // target while it glides.
                        float distanceSqr = Vector3.SqrMagnitude(soundSource.source.transform.position - cluster.position);
                        if (distanceSqr < maxDistanceSqr)
                        {
                            maxDistanceSqr = distanceSqr;
                            matchedSoundSource = soundSource;
                        }
                    }

                    // A lone sample with no loop nearby plays as a single. Two or more samples of
                    // the event in this cluster start a new loop.
                    if (matchedSoundSource == null && CountSamplesForEvent(cluster, sample.eventId) < 2)
                    {
                        PlayLORRIVEXSingleAt(sample.position, template);
                        continue;
                    }

                    if (matchedSoundSource == null)
                    {
                        // If the cluster group has no clip left, the sample falls back to a
                        // single.
                        matchedSoundSource = CreateClusterSoundSource(template);
                        if (matchedSoundSource == null)
                        {
                            PlayLORRIVEXSingleAt(sample.position, template);
                            continue;
                        }

                        matchedSoundSource.source.transform.position = cluster.position;
                        activeClusterSoundSources.Add(matchedSoundSource);
                    }

                    // Refreshing the time keeps the loop out of fade-out for another aliveTime.
                    matchedSoundSource.targetPosition = cluster.position;
                    matchedSoundSource.lastUpdateTime = Time.time;
                    matchedSoundSource.fadingOut = false;
                    matchedSoundSources.Add(matchedSoundSource);
                }
            }

            FinishCurrentBatch();
        }

        /// <summary>
        /// Scans only the samples before sampleIndex, so it is true for every repeat of an event
        /// after its first.
        /// </summary>
        private bool AlreadyHandledInCluster(Cluster cluster, int sampleIndex, ushort eventId)
        {
            for (int i = 0; i < sampleIndex; i++)
                if (cluster.samples[i].eventId == eventId)
                    return true;

            return false;
        }

        private static int CountSamplesForEvent(Cluster cluster, ushort eventId)
        {
            int count = 0;
            for (int i = 0; i < cluster.samples.Count; i++)
                if (cluster.samples[i].eventId == eventId)
                    count++;

            return count;
        }

        private static bool HasUsableAudioGroup(AudioGroup audioGroup)
        {
            if (audioGroup == null || audioGroup.clips == null)
                return false;

            for (int i = 0; i < audioGroup.clips.Length; i++)
                if (audioGroup.clips[i] != null)
                    return true;

            return false;
        }

        private static bool IsClusterSoundSourceAlive(ClusterSoundSource soundSource)
        {
            // A loop counts as alive only while its object is active and its last refresh is
            // within the template's aliveTime.
            return soundSource.source != null
                   && soundSource.source.gameObject.activeInHierarchy
                   && Time.time - soundSource.lastUpdateTime <= soundSource.soundTemplate.aliveTime;
        }

        // ── Internals ─────────────────────────────────────────────────────────────

        private void EnsureClustersInitialized()
        {
            for (int i = 0; i < KMeansK; i++)
                if (clusters[i] == null)
                    clusters[i] = new Cluster();
        }

        private void ClearCurrentClusterSamples()
        {
            EnsureClustersInitialized();
            for (int i = 0; i < KMeansK; i++)
                clusters[i].samples.Clear();
        }

        private void FinishCurrentBatch()
        {
            ClearCurrentClusterSamples();
            currentBatchPositions.Clear();
            hasPendingSamples = false;
        }

        private void Update()
        {
            if (shouldDigestClusteredSounds)
            {
                UpdateClusteredSounds();
                shouldDigestClusteredSounds = false;
            }

            float currentTime = Time.time;

            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int soundSourceIndex = activeClusterSoundSources.Count - 1; soundSourceIndex >= 0; soundSourceIndex--)
            {
                var clusterSoundSource = activeClusterSoundSources[soundSourceIndex];
                clusterSoundSource.source.transform.position = Vector3.Lerp(
                    clusterSoundSource.source.transform.position,
                    clusterSoundSource.targetPosition,
                    clusterToTargetLerp * Time.deltaTime);

                float timeSinceLastUpdate = currentTime - clusterSoundSource.lastUpdateTime;
                if (timeSinceLastUpdate > clusterSoundSource.soundTemplate.aliveTime)
                {
                    float fadeOutTime = clusterSoundSource.soundTemplate.fadeOutTime;
                    // With aliveTime 0.5 and fadeOutTime 0.2, at 0.6 s since the refresh the
                    // progress is 0.5 and that frame halves the volume. From 0.7 s the progress is
                    // 1, so the volume drops to 0 and the source is destroyed.
                    float fadeProgress = fadeOutTime > 0f
                        ? Mathf.Clamp01((timeSinceLastUpdate - clusterSoundSource.soundTemplate.aliveTime) / fadeOutTime)
                        : 1f;
                    clusterSoundSource.source.volume = Mathf.Lerp(clusterSoundSource.source.volume, 0f, fadeProgress);
                    if (clusterSoundSource.source.volume < 0.001f)
                    {
                        // Looping sources are destroyed rather than returned to the pool.
                        Object.Destroy(clusterSoundSource.source.gameObject);
                        activeClusterSoundSources.RemoveAt(soundSourceIndex);
                    }
                }
                else
                {
                    float fadeInTime = clusterSoundSource.soundTemplate.fadeInTime;
                    // Rises by deltaTime / fadeInTime per frame, so reaching volume 1 from 0 takes
                    // fadeInTime seconds. The floor avoids dividing by zero.
                    clusterSoundSource.source.volume = Mathf.MoveTowards(
                        clusterSoundSource.source.volume,
                        clusterSoundSource.soundTemplate.cluster.volume,
                        Time.deltaTime / Mathf.Max(fadeInTime, 0.0001f));
                }
            }
        }

        private ClusterSoundSource CreateClusterSoundSource(SoundTemplate template)
        {
            if (!TryGetRandomClip(template.cluster, out var clip))
                return null;

            GameObject obj = new GameObject("ClusterSound_" + template.eventName);
            obj.transform.SetParent(transform);

            AudioSource source = obj.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            // Fully 3D, so the sound follows the position that Update glides toward the centroid.
            source.spatialBlend = 1f;
            // Starts silent; Update fades it in toward the cluster group's volume.
            source.volume = 0f;
            source.pitch = 1f + Random.Range(-template.cluster.pitchRandom, template.cluster.pitchRandom);
            source.maxDistance = ClusterAudioSourceMaxDistance;
            // A random start offset keeps loops that were started together out of step.
            source.time = Random.Range(0f, clip.length);
            source.Play();

            return new ClusterSoundSource
            {
                source = source,
                lastUpdateTime = Time.time,
                soundTemplate = template,
                targetPosition = obj.transform.position,
                fadingOut = false
            };
        }

        // ── LORRIVEXAnimationManager event routing (GPU-driven) ───────────────────────

        private void SubscribeClusterEventListeners()
        {
            if (World.lorrivexAnimationManager == null) return;

            // Rebuilds the id map on each enable. When two templates resolve to the same id, the
            // later one stays in the map.
            soundTemplateByEventId.Clear();
            foreach (var template in clusterSoundTemplates)
            {
                if (template == null || string.IsNullOrEmpty(template.eventName)) continue;
                ushort eventId = LORRIVEXAnimationManager.GetAnimationEventId(template.eventName);
                if (eventId == 0) continue;
                soundTemplateByEventId[eventId] = template;
                World.lorrivexAnimationManager.AddEventListener(template.eventName, HandleSoundEvent);
            }
        }

        private void UnsubscribeClusterEventListeners()
        {
            if (World.lorrivexAnimationManager == null) return;

            foreach (var template in clusterSoundTemplates)
            {
                if (template == null || string.IsNullOrEmpty(template.eventName)) continue;
                World.lorrivexAnimationManager.RemoveEventListener(template.eventName, HandleSoundEvent);
            }
            soundTemplateByEventId.Clear();
        }

        private void HandleSoundEvent(TriggeredAnimationEventGPU evt)
        {
            // Ignores events whose id has no template; the rest become samples for the next
            // Update.
            if (!soundTemplateByEventId.ContainsKey(evt.EventIndex)) return;
            MarkSamplePoint(evt.EventIndex, evt.instancePosition);
            shouldDigestClusteredSounds = true;
        }

        /// <summary>
        /// Idle pooled sources, kept inactive under this object.
        /// </summary>
        private readonly Queue<AudioSource> _availableSources = new Queue<AudioSource>();

        // ── Debug gizmos ──────────────────────────────────────────────────────────

        private void OnDrawGizmos()
        {
            if (!debugSoundSources) return;

            Gizmos.color = Color.green;
            foreach (var soundSource in activeClusterSoundSources)
            {
                if (soundSource.source == null) continue;
                Gizmos.DrawLine(soundSource.source.transform.position, soundSource.targetPosition);
                // Draws a line to the glide target and a vertical line as long as the source's max
                // distance.
                Gizmos.DrawLine(
                    soundSource.source.transform.position,
                    soundSource.source.transform.position + Vector3.up * soundSource.source.maxDistance);
            }
        }

        private class ClusterSoundSource
        {
            public AudioSource source;
            public float lastUpdateTime;
            public SoundTemplate soundTemplate;
            public Vector3 targetPosition;
            public bool fadingOut;
        }

        private struct ClusterSample
        {
            public ushort eventId;
            public Vector3 position;
        }

        private class Cluster
        {
            public Vector3 position;
            public readonly List<ClusterSample> samples = new List<ClusterSample>();
        }
    }
}
