/*
 * Spawns the player and the starting children, and later adds more children in batches whose size
 * grows with the current child count. Start seeds Unity's global Random before starting the spawn
 * coroutine, so the random spawn picks after it come from a sequence fixed by seed. Player and
 * child spawning both get their positions from TryGetRandomWalkableSpawnPosition. Children are
 * then created in one batch through World.lorrivex. The current child count is read back from the
 * spawn template's entry, and GrowChildren uses it to size the next batch.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LORRIVEX;

/// <summary>
/// Singleplayer entry: optionally applies textures to the heightfield, then spawns the player and the
/// starting children on walkable surfaces. Each spot is found by scanning downward from the heightfield
/// surface (clamped to 0..255) at a random position within <see cref="radius"/> blocks of the main
/// camera (floored to whole blocks).
/// </summary>
public class Singleplayer : MonoBehaviour
{
    [SerializeField] int seed = 1;
    [SerializeField] int childCountStart = 1;
    [SerializeField, Min(1f)] float childGrowthPow = 1.5f;
    [SerializeField] Template spawnTemplate;
    [SerializeField] Template playerTemplate;
    [SerializeField] int radius = 50;
    [SerializeField] NavManager navManager;
    [SerializeField] Heightfield heightfield;
    [SerializeField] ChildGrowthAnimation childGrowthAnimationPrefab;
    [SerializeField] Transform childGrowthUIParent;
    [SerializeField] LightManager lightManager;

    [SerializeField] Texture2D heightfieldTexture;
    [SerializeField] Texture2D effectsTexture;

    void Start()
    {
        if (heightfield != null && heightfieldTexture != null)
            heightfield.CopyHeightTexture(heightfieldTexture);

        if (heightfield != null && effectsTexture != null)
            heightfield.CopyEffectsTexture(effectsTexture);

        // Seeding happens after the texture copies and before the coroutine, so every spawn
        // position pick below draws from the seeded sequence.
        Random.InitState(seed);
        StartCoroutine(InitializeChildren());
    }

    IEnumerator InitializeChildren()
    {
        // Stops here if the player template is unset or has no valid entry, so no player and no
        // starting children are created.
        if (playerTemplate == null || !TryGetTemplateIndex(playerTemplate, out int playerTemplateIndex, "playerTemplate"))
            yield break;

        Vector3 spawnPosition;
        if (!TryGetRandomWalkableSpawnPosition(out spawnPosition))
        {
            Debug.LogWarning($"[{nameof(Singleplayer)}] Failed to find a walkable player spawn location.");
            yield break;
        }

        Matrix4x4 transformTRS = Matrix4x4.TRS(spawnPosition, Quaternion.identity, Vector3.one);
        // The player is created alone at the chosen position, with identity rotation and unit
        // scale.
        Handle playerHandle = World.lorrivex.CreateInstance(transformTRS, playerTemplateIndex, null);
        // Waits one frame after creating the player instance before the player controller is
        // activated and given its handle.
        yield return null;
        World.playerController?.gameObject.SetActive(true);
        World.playerController?.Possess(playerHandle);

        if (!TryGetSpawnTemplateIndex(out int templateIndex))
            yield break;

        // A negative childCountStart is clamped to zero, which makes SpawnChildren return at once
        // without creating anything.
        SpawnChildren(Mathf.Max(0, childCountStart), templateIndex);

        yield return null;
    }

    public void GrowChildren(System.Action onComplete)
    {
        StartCoroutine(GrowChildrenRoutine(onComplete));
    }

    /// <summary>
    /// onComplete is invoked on every path, including a missing spawn template, so callers are
    /// always notified.
    /// </summary>
    IEnumerator GrowChildrenRoutine(System.Action onComplete)
    {
        if (!TryGetSpawnTemplateIndex(out int templateIndex))
        {
            onComplete?.Invoke();
            yield break;
        }

        int currentCount = GetCurrentChildCount();
        // Example: 4 current children with childGrowthPow 1.5 gives 4^1.5 = 8 new children. With 0
        // children, 0^1.5 = 0 is raised to the floor of 1, so growth can start from empty.
        int growthCount = Mathf.Max(1, Mathf.RoundToInt(Mathf.Pow(currentCount, Mathf.Max(1f, childGrowthPow))));

        if (childGrowthAnimationPrefab != null)
        {
            bool animationFinished = false;
            ChildGrowthAnimation growthAnimation = Instantiate(childGrowthAnimationPrefab, childGrowthUIParent, false);
            growthAnimation.AnimateChildCounter(growthCount, () => animationFinished = true);

            // Spawning waits, one frame at a time, until the animation's callback sets the flag.
            // If the callback never fires, the children are never spawned and onComplete is never
            // called.
            while (!animationFinished)
                yield return null;
        }

        SpawnChildren(growthCount, templateIndex);
        onComplete?.Invoke();
    }

    bool TryGetSpawnTemplateIndex(out int templateIndex) => TryGetTemplateIndex(spawnTemplate, out templateIndex, nameof(spawnTemplate));

    bool TryGetTemplateIndex(Template template, out int templateIndex, string templateLabel)
    {
        // Any index outside the range of the template entries list is rejected below, and the
        // warning is logged under the given label.
        templateIndex = template == null ? 0 : World.lorrivex != null ? World.lorrivex.GetTemplateIndex(template) : -1;
        IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
        if (World.lorrivex == null || templateEntries == null || templateIndex < 0 || templateIndex >= templateEntries.Count)
        {
            Debug.LogWarning($"[{nameof(Singleplayer)}] {templateLabel} is not configured.");
            return false;
        }

        return true;
    }

    public int GetCurrentChildCount()
    {
        if (!TryGetSpawnTemplateIndex(out int templateIndex))
            return 0;

        return GetCurrentChildCount(templateIndex);
    }

    /// <summary>
    /// Returns the count field of the template's entry, or 0 if the entries list or that entry is
    /// missing. It expects World.lorrivex to be non-null, which the public overload checks first.
    /// </summary>
    int GetCurrentChildCount(int templateIndex)
    {
        IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex.GetTemplateEntries();
        if (templateEntries == null || templateIndex < 0 || templateIndex >= templateEntries.Count || templateEntries[templateIndex] == null)
            return 0;

        return templateEntries[templateIndex].count;
    }

    int SpawnChildren(int childCount, int templateIndex)
    {
        if (childCount <= 0)
            return 0;

        List<Matrix4x4> transformTRS = new List<Matrix4x4>(childCount);
        // Each failed position pick still uses up an attempt. Example: 3 children allow max(96,
        // 64) = 96 attempts, and 1 child allows 64.
        int maxAttempts = Mathf.Max(childCount * 32, 64);
        int attempts = 0;

        while (transformTRS.Count < childCount && attempts < maxAttempts)
        {
            attempts++;
            Vector3 spawnPosition;
            if (!TryGetRandomWalkableSpawnPosition(out spawnPosition))
                continue;

            transformTRS.Add(Matrix4x4.TRS(spawnPosition, Quaternion.identity, Vector3.one));
        }

        if (transformTRS.Count == 0)
        {
            Debug.LogWarning($"[{nameof(Singleplayer)}] Failed to find any walkable child spawn locations.");
            return 0;
        }

        if (transformTRS.Count < childCount)
            Debug.LogWarning($"[{nameof(Singleplayer)}] Only found {transformTRS.Count}/{childCount} walkable child spawn locations within {maxAttempts} attempts.");

        // Returns the number of positions found, not a count confirmed by the creation callback.
        // The handles reach the sight behaviour only when CreateInstances invokes the callback.
        World.lorrivex?.CreateInstances(transformTRS.ToArray(), templateIndex, handles =>
        {
            World.lorrivexSightBehavior?.Add(handles);
        });
        return transformTRS.Count;
    }

    /// <summary>
    /// Runs forever, one step per frame. ids, bases and colors are indexed together, so all three
    /// lists must have at least ids.Count items.
    /// </summary>
    IEnumerator AnimateLights(List<int> ids, List<Vector3> bases, List<Color> colors)
    {
        int n = ids.Count;

        // Precompute per-light random values
        float[] yPhases = new float[n];
        float[] ySpeeds = new float[n];
        float[] orbitPhases = new float[n];
        float[] orbitSpeeds = new float[n];
        float[] orbitRadii = new float[n];

        for (int i = 0; i < n; i++)
        {
            yPhases[i] = Random.value * Mathf.PI * 2f;
            ySpeeds[i] = Random.Range(0.5f, 1.5f);
            orbitPhases[i] = Random.value * Mathf.PI * 2f;
            orbitSpeeds[i] = Random.Range(0.3f, 1f);
            orbitRadii[i] = Random.Range(1f, 3f);
        }

        while (true)
        {
            float t = Time.time;

            for (int i = 0; i < n; i++)
            {
                // Vertical bob: +0.5 to +2.5 above base y
                float yOffset = Mathf.Sin(t * ySpeeds[i] + yPhases[i]) + 1.5f;

                // Circular orbit offset
                float angle = t * orbitSpeeds[i] + orbitPhases[i];
                // This local hides the spawn radius field and is only this light's orbit radius,
                // between 1 and 3.
                float radius = orbitRadii[i];
                Vector3 offset = new Vector3(
                    Mathf.Cos(angle) * radius,
                    yOffset,
                    Mathf.Sin(angle) * radius
                );

                Vector3 newPos = bases[i] + offset;

                Debug.DrawLine(newPos, newPos + Vector3.up * 0.5f, colors[i]);

                lightManager.UpdateLight(ids[i], newPos, colors[i]);
            }

            yield return null;
        }
    }

    bool TryGetRandomWalkableSpawnPosition(out Vector3 position)
    {
        if (navManager == null)
        {
            position = Vector3.zero;
            return false;
        }

        Vector3 center = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        int baseX = Mathf.FloorToInt(center.x);
        int baseZ = Mathf.FloorToInt(center.z);

        // The integer Random.Range excludes its upper bound, so with radius 50 the offsets run
        // from -50 to 49 around the floored camera position.
        int x = baseX + Random.Range(-radius, radius);
        int z = baseZ + Random.Range(-radius, radius);
        int surfaceY = 0;
        if (heightfield != null)
            surfaceY = Mathf.Clamp(Mathf.FloorToInt(heightfield.GetWorldHeightAtQuadCenter(x, z)), 0, 255);

        // The scan goes downward and stops at the first walkable voxel, so the highest walkable
        // voxel at or below the surface wins. Without a heightfield, only y = 0 is checked.
        for (int y = surfaceY; y >= 0; y--)
        {
            Vector3Int voxel = new Vector3Int(x, y, z);
            if (navManager.IsWalkableSurface(voxel))
            {
                // The position is centred on the voxel in x and z and sits at the voxel's integer
                // y.
                position = new Vector3(voxel.x + 0.5f, voxel.y, voxel.z + 0.5f);
                return true;
            }
        }

        position = Vector3.zero;
        return false;
    }
}
