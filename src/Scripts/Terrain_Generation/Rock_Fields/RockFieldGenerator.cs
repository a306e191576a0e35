/*
 * Builds rock fields one at a time, as coroutines spread over many frames. GenerateRockField only
 * enqueues the work; Update starts the next queued coroutine whenever none is running, and the
 * coroutine itself sets and clears the generating flag. Each field draws a seed, an extent, a
 * position from its chunk coordinate, an average rock size, a density and a base color. It then
 * creates rocks one per frame, meshing each with RockGenerator and giving it physics, wind and
 * extraction components on the following frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RockFieldGenerator : MonoBehaviour
{
    private ProceduralRocks proceduralRocks;

    public Queue<IEnumerator> generationQueue = new Queue<IEnumerator>();
    private bool generating;

    public AnimationCurve yPositionCurve;

    [Space(20)]
    public float minSize;
    public float maxSize;
    public AnimationCurve sizeCurve;
    public AnimationCurve sizeComponentVariationCurve;
    public float sizeJitter;

    [Space(10)]
    public float minJitter;
    public float maxJitter;

    [Space(10)]
    public AnimationCurve colorSaturationCurve;
    public float colorJitter;

    [Space(10)]
    public float fieldHeightRange;

    public float minDensity;
    public float maxDensity;
    public AnimationCurve densityCurve;

    public float minFieldSize;

    public float maxTorque;

    public float rockLinearDrag;
    public float rockAngularDrag;

    /// <summary>
    /// Computed once, when the type initializes, from the ProceduralIslands height bounds.
    /// </summary>
    public static float heightRange = ProceduralIslands.maxHeight - ProceduralIslands.minHeight;

    private void Awake()
    {
        proceduralRocks = GetComponent<ProceduralRocks>();
    }

    private void Update()
    {
        // StartCoroutine runs the coroutine up to its first yield immediately, so generating is
        // already true before the next Update and no second field starts.
        if (!generating && generationQueue.Count > 0)
        {
            StartCoroutine(generationQueue.Dequeue());
        }
    }

    public void GenerateRockField(Vector2Int coordinate)
    {
        generationQueue.Enqueue(GenerateRockFieldOverTime(coordinate));
    }

    private IEnumerator GenerateRockFieldOverTime(Vector2Int coordinate)
    {
        generating = true;

        RockField rockField = new RockField()
        {
            seed = UnityEngine.Random.Range(-100000, 100000),
            gameObject = new GameObject("Rock Field")
        };
        UnityEngine.Random.InitState(rockField.seed);

        // Horizontal extents lie between minFieldSize and 500; the vertical extent is a random
        // fraction of fieldHeightRange.
        rockField.size = new Vector3(UnityEngine.Random.Range(minFieldSize, 500), UnityEngine.Random.value * fieldHeightRange, UnityEngine.Random.Range(minFieldSize, 500));
        rockField.height = ProceduralIslands.RandomHeight;

        rockField.gameObject.transform.parent = FloatingWorldOrigin.origin;
        // Horizontally, the field sits 250 units past the chunk coordinate's origin. Its height
        // comes from yPositionCurve scaled over the island height range.
        rockField.gameObject.transform.localPosition = new Vector3(coordinate.x * ProceduralIslands.chunkSize + 250, yPositionCurve.Evaluate(UnityEngine.Random.value) * heightRange + ProceduralIslands.minHeight, coordinate.y * ProceduralIslands.chunkSize + 250);
        rockField.Coordinate = coordinate;

        // Yields between setup stages spread the work across frames.
        yield return null;

        float sizeRange = maxSize - minSize;
        Vector3 averageSize = new Vector3()
        {
            x = sizeCurve.Evaluate(UnityEngine.Random.value) * sizeRange + minSize,
            y = sizeCurve.Evaluate(UnityEngine.Random.value) * sizeRange + minSize,
            z = sizeCurve.Evaluate(UnityEngine.Random.value) * sizeRange + minSize
        };

        averageSize.y = Mathf.Lerp(averageSize.x, averageSize.y, sizeComponentVariationCurve.Evaluate(UnityEngine.Random.value));
        averageSize.z = Mathf.Lerp(averageSize.x, averageSize.z, sizeComponentVariationCurve.Evaluate(UnityEngine.Random.value));

        // Density is divided by the average rock size, so larger rocks mean fewer of them. A
        // curve-mapped density of 10 with an average size magnitude of 5 gives 2, and a field
        // extent magnitude of 150 then yields 300 rocks.
        float density = (densityCurve.Evaluate(UnityEngine.Random.value) * (maxDensity - minDensity) + minDensity) / averageSize.magnitude;

        Vector3 RandomSize()
        {
            // Each axis varies by up to twice sizeJitter on either side of the average.
            return new Vector3()
            {
                x = (UnityEngine.Random.value * 2 - 1) * sizeJitter * 2 + averageSize.x,
                y = (UnityEngine.Random.value * 2 - 1) * sizeJitter * 2 + averageSize.y,
                z = (UnityEngine.Random.value * 2 - 1) * sizeJitter * 2 + averageSize.z
            };
        }

        Color meshColor = Color.HSVToRGB(UnityEngine.Random.value, colorSaturationCurve.Evaluate(UnityEngine.Random.value), UnityEngine.Random.value);

        yield return null;

        int count = (int)(density * rockField.size.magnitude);

        for (int i = 0; i < count; i++)
        {
            // A random angle scales x by its cosine and z by its sine, each times a random
            // fraction in [-1, 1] of the extent. So |x| stays within size.x·|cos| and |z| within
            // size.z·|sin|.
            float ringPos = UnityEngine.Random.value * Mathf.PI * 2;

            Vector3 rockPos = new Vector3()
            {
                x = (UnityEngine.Random.value * 2 - 1) * rockField.size.x * 
                    Mathf.Cos(ringPos),
                y = UnityEngine.Random.Range(-rockField.size.y, rockField.size.y),
                z = (UnityEngine.Random.value * 2 - 1) * rockField.size.z *
                    Mathf.Sin(ringPos)
            };

            GameObject rock = new GameObject();
            rockField.rocks.Add(rock);

            Vector3 size = RandomSize();

            // The jitter argument is drawn before the call, but GenerateRock then reseeds
            // UnityEngine.Random with seed + i. The color, rotation, torque and the next rock's
            // position therefore all come from this rock's sequence.
            rock.AddComponent<MeshFilter>().mesh = RockGenerator.GenerateRock(
                rockField.seed + i,
                RockGenerator.defaultVerticesPerMeter,
                size,
                UnityEngine.Random.Range(minJitter, maxJitter),
                false,
                200);

            MeshRenderer mr = rock.AddComponent<MeshRenderer>();

            mr.material = ProceduralRocks.rockMaterial;

            Color rockColor = new Color(meshColor.r + (UnityEngine.Random.value * 2 - 1) * colorJitter,
                meshColor.g + (UnityEngine.Random.value * 2 - 1) * colorJitter,
                meshColor.b + (UnityEngine.Random.value * 2 - 1) * colorJitter);

            mr.material.SetColor("MainColor", rockColor);
            mr.material.SetColor("ShadowColor", ProceduralIslands.SetColorSV(rockColor));

            rock.AddComponent<MeshCollider>().convex = true;

            Transform rockTransform = rock.transform;
            rockTransform.parent = rockField.gameObject.transform;
            rockTransform.localPosition = rockPos;
            rockTransform.localRotation = UnityEngine.Random.rotation;

            // Physics components are added on the next frame, after the rock's mesh, collider and
            // transform are set.
            yield return null;

            FloatingRigidbody floatingRigidbody = rock.AddComponent<FloatingRigidbody>();

            floatingRigidbody.useGravity = false;
            floatingRigidbody.Rigidbody = rock.AddComponent<Rigidbody>();

            rock.AddComponent<WindObject>().rigidbody = floatingRigidbody.Rigidbody;

            floatingRigidbody.SetRigidbodyValues();

            floatingRigidbody.Rigidbody.useGravity = false;
            // Mass is the size magnitude times massPerMeter, rounded, so magnitude 4 gives 10. It
            // is written to both the FloatingRigidbody and its Rigidbody, as are both drag values.
            floatingRigidbody.mass = Mathf.RoundToInt(size.magnitude * RockGenerator.massPerMeter);
            floatingRigidbody.Rigidbody.mass = floatingRigidbody.mass;
            floatingRigidbody.Rigidbody.drag = rockLinearDrag;
            floatingRigidbody.drag = rockLinearDrag;
            floatingRigidbody.Rigidbody.angularDrag = rockAngularDrag;
            floatingRigidbody.angularDrag = rockAngularDrag;
            floatingRigidbody.Rigidbody.AddTorque(UnityEngine.Random.insideUnitSphere * maxTorque, ForceMode.Impulse);

            Extractable extractable = rock.AddComponent<Extractable>();

            // The Extractable starts disabled. Its extraction time scales with mass and is
            // truncated to an int.
            extractable.enabled = false;

            extractable.mass = floatingRigidbody.Rigidbody.mass;
            extractable.rigidbody = floatingRigidbody.Rigidbody;
            extractable.type = Resource.Type.Stone;
            extractable.extractionTime = (int)(extractable.mass * proceduralRocks.rockExtractTimeMultiplier);

            floatingRigidbody.OnRigidbodyChanged += extractable.OnRigidbodyChanged;

            yield return null;
        }

        // The field is registered only after every rock exists. Clearing generating last lets
        // Update start the next queued field.
        ProceduralIslands.chunks[coordinate] = rockField;
        if (!ProceduralIslands.instance.activeChunks.Contains(coordinate))
            rockField.SetActive(false);

        generating = false;
    }
}
