/*
 * Drives a one-island preview scene in which UI slider callbacks write into a single shared
 * Island.Settings instance. GenerateIsland passes either those settings or a random set to
 * IslandGenerator, with QueueIsland as the completion callback. Update then takes the queued
 * result and swaps it in for the previous island's top and bottom objects. The generating flag
 * blocks overlapping requests and keeps a pulsing button animation running until a result is
 * consumed. Update also orbits this transform around focusPosition using look and scroll input,
 * and InstantiateIsland resets that focus and the zoom limits to fit each new island.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Pigeon;

public class SingleIslandGenerator : MonoBehaviour
{
    /// <summary>
    /// QueueIsland fills this queue and Update drains it one island per frame, so the new island's
    /// objects are built in Update rather than inside the generator callback.
    /// </summary>
    private readonly Queue<Island> islandGenerationQueue = new Queue<Island>();

    public ProceduralIslands proceduralIslands;
    public GameObject ui;

    public float lookSensitivity;
    public float scrollSensitivity;
    public float distanceFromEdge;

    /// <summary>
    /// Accumulated yaw in degrees, built from horizontal mouse delta.
    /// </summary>
    float x;
    /// <summary>
    /// Accumulated pitch in degrees, built from vertical mouse delta and kept within
    /// minYAngle..maxYAngle.
    /// </summary>
    float y;

    public float minYAngle;
    public float maxYAngle;
    public float minDistance;
    public float maxDistance;

    public Vector3 focusPosition;
    /// <summary>
    /// InstantiateIsland sets this to the magnitude of the island size vector. Update adds it to
    /// distanceFromEdge to get the full camera distance.
    /// </summary>
    float distanceToEdge;

    public Island island;
    /// <summary>
    /// Set by GenerateIsland and cleared by Update once a queued island is consumed. While it is
    /// true, new requests are ignored and AnimateThickness keeps restarting itself.
    /// </summary>
    bool generating = false;
    /// <summary>
    /// When true, GenerateIsland ignores islandSettings and asks proceduralIslands for random
    /// settings with a random seed.
    /// </summary>
    public bool random;
    public Island.Settings islandSettings = null;
    public Vector3 islandPosition;
    public ColorPicker[] colorSliders;

    [Space(20)]
    public EasySlider sliderTopHeight;
    public EasySlider sliderBottomHeight;
    public EasySlider sliderSize;
    public EasySlider sliderSeed;
    public EasySlider sliderScale;
    public EasySlider sliderOctaves;
    public EasySlider sliderPersistence;
    public EasySlider sliderLacunarity;
    public EasySlider sliderVertexDensity;
    public EasySlider sliderCellularWeighting;

    [Space(20)]
    public RectTransform generatingButton;
    public float generatingAnimateSpeed;
    /// <summary>
    /// Eases the button width from its current value to targetThickness over
    /// 1/generatingAnimateSpeed seconds. Example: a speed of 2 gives half-second swings. At the end
    /// it starts again toward the other width (900 or 500), so the button keeps bouncing for as
    /// long as generating stays true.
    /// </summary>
    IEnumerator AnimateThickness(float targetThickness)
    {
        float initialThickness = generatingButton.sizeDelta.x;
        float time = 0;

        while (time < 1f)
        {
            // If the result arrives mid-swing, the width snaps back to 500 and this run ends
            // without starting another.
            if(generating == false)
            {
                generatingButton.sizeDelta = new Vector2(500, generatingButton.sizeDelta.y);
                break;
            }

            time += generatingAnimateSpeed * Time.deltaTime;

            // Clamping means the last step evaluates the ease at exactly 1, and the loop then
            // exits.
            if (time > 1f)
            {
                time = 1f;
            }

            // LerpUnclamped keeps any ease value outside 0..1 instead of clipping it, so the width
            // can pass the target during the swing.
            generatingButton.sizeDelta = new Vector2(Mathf.LerpUnclamped(initialThickness, targetThickness, Pigeon.EaseFunctions.EaseOutElastic(time)), generatingButton.sizeDelta.y);
            
            yield return null;
        }

        if (generating == true)
        {
            // Alternates targets: 900 goes to 500 and anything else goes to 900.
            StartCoroutine(AnimateThickness(targetThickness == 900 ? 500 : 900));
        }
        else
        {
            generatingButton.sizeDelta = new Vector2(500, generatingButton.sizeDelta.y);
        }
    }

    /// <summary>
    /// Vertices per unit of size magnitude, used everywhere the vertex count is recomputed.
    /// </summary>
    public int vertexDensity = Island.verticesPerMeter;
    /// <summary>
    /// Recomputes the vertex count in the editor whenever inspector values change. Example: size
    /// (10,10) has magnitude ≈14.14, and with density 4 that rounds to 57.
    /// </summary>
    void OnValidate()
    {
        islandSettings.vertices = Mathf.RoundToInt(islandSettings.size.magnitude * vertexDensity);

        // A floor of 3 keeps the count positive when the size or density is tiny or zero.
        if (islandSettings.vertices < 3)
            islandSettings.vertices = 3;
    }

    void Start()
    {
        Time.timeScale = 1;
    }

    /// <summary>
    /// Pushes the current settings into the UI. Only size.x is shown because SetSize always makes
    /// both axes equal. Each color is split into HSV: hue goes to the hue slider, saturation to
    /// Value and value to ValueY.
    /// </summary>
    public void SetSliders()
    {
        sliderTopHeight.Value = islandSettings.topHeight;
        sliderBottomHeight.Value = islandSettings.bottomHeight;
        sliderSize.Value = islandSettings.size.x;
        sliderSeed.Value = islandSettings.seed;
        sliderScale.Value = islandSettings.scale;
        sliderOctaves.Value = islandSettings.octaves;
        sliderPersistence.Value = islandSettings.persistence;
        sliderLacunarity.Value = islandSettings.lacunarity;
        sliderCellularWeighting.Value = islandSettings.ridgeWeight;

        float h, s, v;
        Color.RGBToHSV(islandSettings.colorMap.a, out h, out s, out v);
        colorSliders[0].hueSlider.Value = h;
        colorSliders[0].Value = s;
        colorSliders[0].ValueY = v;
        // Raises the hue slider's change event by hand, so its listeners are notified of the new
        // hue.
        colorSliders[0].hueSlider.OnValueChanged?.Invoke(colorSliders[0].hueSlider.Value);
        Color.RGBToHSV(islandSettings.colorMap.b, out h, out s, out v);
        colorSliders[1].hueSlider.Value = h;
        colorSliders[1].Value = s;
        colorSliders[1].ValueY = v;
        colorSliders[1].hueSlider.OnValueChanged?.Invoke(colorSliders[1].hueSlider.Value);
        Color.RGBToHSV(islandSettings.colorMap.c, out h, out s, out v);
        colorSliders[2].hueSlider.Value = h;
        colorSliders[2].Value = s;
        colorSliders[2].ValueY = v;
        colorSliders[2].hueSlider.OnValueChanged?.Invoke(colorSliders[2].hueSlider.Value);
    }

    public void SetRandomSeed()
    {
        // Range with ints excludes the upper bound, so seeds fall in -100000..99999.
        islandSettings.seed = UnityEngine.Random.Range(-100000, 100000);
        sliderSeed.Value = islandSettings.seed;
    }

    /// <summary>
    /// Draws every setting from its own slider's random range and picks three random HSV colors. It
    /// then recomputes the vertex count with the current vertexDensity and updates the sliders to
    /// show the result.
    /// </summary>
    public void SetRandomSettings()
    {
        islandSettings = new Island.Settings(
            sliderSeed.RandomInt(), sliderSize.RandomInt(), sliderScale.RandomFloat(), sliderTopHeight.RandomFloat(), sliderBottomHeight.RandomFloat(), sliderOctaves.RandomInt(), 
            sliderPersistence.RandomFloat(), sliderLacunarity.RandomFloat(), sliderCellularWeighting.RandomFloat(), 
            new Island.Settings.ColorMap(UnityEngine.Random.ColorHSV(), UnityEngine.Random.ColorHSV(), UnityEngine.Random.ColorHSV()), 
            true
        );
        islandSettings.vertices = Mathf.RoundToInt(islandSettings.size.magnitude * vertexDensity);

        if (islandSettings.vertices < 3)
            islandSettings.vertices = 3;

        SetSliders();
    }

    public void SetCellularWeighting(float value)
    {
        islandSettings.ridgeWeight = value;
    }

    public void SetTopHeight(float value)
    {
        islandSettings.topHeight = value;
    }

    public void SetBottomHeight(float value)
    {
        islandSettings.bottomHeight = value;
    }

    /// <summary>
    /// Index 0, 1 and 2 map to colors a, b and c. Any other index changes nothing.
    /// </summary>
    public void SetColor(int index)
    {
        if (index == 0)
        {
            islandSettings.colorMap.a = colorSliders[index].GetColor();
        }
        else if (index == 1)
        {
            islandSettings.colorMap.b = colorSliders[index].GetColor();
        }
        else if (index == 2)
        {
            islandSettings.colorMap.c = colorSliders[index].GetColor();
        }
    }

    /// <summary>
    /// Makes the island square. Example: 12.4 rounds to (12,12), whose magnitude is ≈16.97; at
    /// density 3 that gives 51 vertices.
    /// </summary>
    public void SetSize(float value)
    {
        islandSettings.size = Vector2Int.one * Mathf.RoundToInt(value);
        islandSettings.vertices = Mathf.RoundToInt(islandSettings.size.magnitude * vertexDensity);

        if (islandSettings.vertices < 3)
            islandSettings.vertices = 3;
    }

    public void SetSeed(float value)
    {
        // The slider supplies a float, and the seed is stored rounded to the nearest int.
        islandSettings.seed = Mathf.RoundToInt(value);
    }

    public void SetScale(float value)
    {
        islandSettings.scale = value;
    }

    public void SetOctaves(float value)
    {
        islandSettings.octaves = Mathf.RoundToInt(value);
    }

    public void SetPersistence(float value)
    {
        islandSettings.persistence = value;
    }

    public void SetLacunarity(float value)
    {
        islandSettings.lacunarity = value;
    }

    /// <summary>
    /// Changes the density used by every later vertex recount, then recounts for the current size.
    /// </summary>
    public void SetVertexDensity(float value)
    {
        vertexDensity = Mathf.RoundToInt(value);
        islandSettings.vertices = Mathf.RoundToInt(islandSettings.size.magnitude * vertexDensity);

        if (islandSettings.vertices < 3)
            islandSettings.vertices = 3;
    }

    /// <summary>
    /// Ignored while a generation is pending. Otherwise it shows the button, starts its pulse
    /// toward 900 and requests an island at coordinate zero, whose result comes back through
    /// QueueIsland.
    /// </summary>
    public void GenerateIsland()
    {
        if (generating == false)
        {
            generating = true;
            generatingButton.gameObject.SetActive(true);
            StartCoroutine(AnimateThickness(900));
            IslandGenerator.GenerateIsland(random ? proceduralIslands.RandomSettings(UnityEngine.Random.Range(-100000, 100000)) : islandSettings, Vector2Int.zero, QueueIsland);
        }
    }

    public void QueueIsland(IChunkObject island)
    {
        // The callback receives an IChunkObject. Any object that isn't an Island throws
        // InvalidCastException here.
        islandGenerationQueue.Enqueue((Island)island);
    }

    void Update()
    {
        if (islandGenerationQueue.Count > 0)
        {
            generatingButton.gameObject.SetActive(false);

            // Unity's object comparison treats a destroyed GameObject as null, so cleanup runs
            // only when the old top object still exists.
            if (island != null && island.topGameObject)
            {
                Destroy(island.topGameObject);
                Destroy(island.bottomGameObject);
                island = null;
            }

            island = islandGenerationQueue.Dequeue();
            InstantiateIsland(island);
            // Clearing the flag ends the button pulse at its next step and allows GenerateIsland
            // again.
            generating = false;
        }

        if (Keyboard.current.leftShiftKey.wasPressedThisFrame)
        {
            ui.SetActive(!ui.activeSelf);
        }

        // Orbiting only happens while the right mouse button or Alt is held.
        if (Mouse.current.rightButton.isPressed || Keyboard.current.altKey.isPressed)
        {
            Vector2 lookVector = Mouse.current.delta.ReadValue();
            x += PlayerLook.ClampAngle(lookVector.x * lookSensitivity);
            y -= PlayerLook.ClampAngle(lookVector.y * lookSensitivity);

            if(y > maxYAngle)
            {
                y = maxYAngle;
            }
            else if(y < minYAngle)
            {
                y = minYAngle;
            }
        }

        var scrollVector = Mouse.current.scroll.ReadValue();

        if(scrollVector.y != 0)
        {
            distanceFromEdge += scrollVector.y * scrollSensitivity;
            // minDistance becomes negative after InstantiateIsland, so scrolling can pull the
            // camera inside distanceToEdge.
            distanceFromEdge = Mathf.Clamp(distanceFromEdge, minDistance, maxDistance);
        }

        Quaternion rotation = Quaternion.Euler(y, x, 0);

        // Moves the camera back along its own view direction from focusPosition, so it always
        // faces the focus. Example: distanceFromEdge 5 and distanceToEdge 14 put it 19 units away.
        // At minDistance the total is 0.
        transform.position = rotation * (new Vector3(0.0f, 0.0f, -distanceFromEdge - distanceToEdge)) + focusPosition;
        transform.rotation = rotation;
    }

    /// <summary>
    /// Builds the top and bottom objects under FloatingWorldOrigin.origin, with the top placed at
    /// islandPosition. It then scatters rocks, trees and bushes on the top mesh and refits the
    /// camera framing to the new island.
    /// </summary>
    public void InstantiateIsland(Island island)
    {
        
        island.topGameObject = new GameObject("Island " + island.Coordinate.ToString() + " (Top)");
        island.topGameObject.transform.parent = FloatingWorldOrigin.origin;
        island.topGameObject.transform.localPosition = islandPosition;
        Mesh topMesh = island.topMeshData.CreateMesh();
        AddMeshComponents(island.topGameObject, topMesh);

        island.bottomGameObject = new GameObject("Island " + island.Coordinate.ToString() + " (Bottom)");
        island.bottomGameObject.transform.parent = FloatingWorldOrigin.origin;
        AddMeshComponents(island.bottomGameObject, island.bottomMeshData.CreateMesh());
        
        //Invert bottom mesh.
        island.bottomGameObject.transform.eulerAngles = new Vector3(180, 0, 0);
        // Scale is applied before rotation, so (x,y,z) becomes (x,y,-z) and then (x,-y,z). The net
        // effect mirrors only y, keeping x and z aligned with the top mesh.
        island.bottomGameObject.transform.localScale = new Vector3(1, 1, -1);
        // If the top transform only translates, each TransformPoint returns t + h for a local y of
        // t. The height then reduces to t + topMin + bottomMin.
        island.bottomGameObject.transform.localPosition = new Vector3(island.topGameObject.transform.localPosition.x,
                                                                -island.topGameObject.transform.localPosition.y + island.topGameObject.transform.TransformPoint(Vector3.up * island.topMeshData.MinVertexHeight).y + island.topGameObject.transform.TransformPoint(Vector3.up * island.bottomMeshData.MinVertexHeight).y,
                                                                island.topGameObject.transform.localPosition.z);

        // Rocks are placed first, followed by the tree and bush passes, all against the same top
        // mesh.
        proceduralIslands.proceduralRocks.GenerateRocksOnIslandImmediately(island, topMesh);

        proceduralIslands.GenerateObjects(island, topMesh, proceduralIslands.trees, 1);

        proceduralIslands.GenerateObjects(island, topMesh, proceduralIslands.bushes, 2);

        // Camera distance now scales with island size. Setting minDistance to -distanceToEdge
        // allows zooming all the way to the focus point.
        distanceToEdge = island.settings.size.magnitude;
        focusPosition = island.topGameObject.transform.position;
        minDistance = -distanceToEdge;
    }

    /// <summary>
    /// Adds a filter, renderer and collider that share one Mesh instance, with the shared
    /// vertex-colour material.
    /// </summary>
    void AddMeshComponents(GameObject gameObject, Mesh mesh)
    {
        MeshFilter filter = gameObject.AddComponent<MeshFilter>();
        filter.mesh = mesh;

        MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.material = proceduralIslands.vertexColorsMaterial;

        MeshCollider collider = gameObject.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
    }

}
