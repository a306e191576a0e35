/*
 * Builds the standalone island-generator scene in code and lets a host drive it frame by frame.
 * Build creates three inactive objects and wires them together. The first is the world whose
 * settings the generator borrows, the second is a camera carrying SingleIslandGenerator, and the
 * third is a canvas of sliders, colour pickers and buttons that call the generator's setters. It
 * activates all three once every field is set. RunUntilIsland then steps frames until the
 * generator's island has its top object.
 */
using System;
using Pigeon;
using UnityEngine;
using static GameScene;

// The island generator tool scene: the orbiting camera with SingleIslandGenerator, its UI, and the world settings it borrows.
public class IslandToolScene
{
    /// <summary>
    /// Kept so a host can reach the generator, the borrowed world, the UI root and the three
    /// buttons it clicks, as Program does with generateButton.
    /// </summary>
    public SingleIslandGenerator generator;
    public ProceduralIslands world;
    public GameObject ui;
    public OutlineThicknessButton generateButton, randomSeedButton, randomSettingsButton;

    public static IslandToolScene Build()
    {
        ResetStatics();
        IslandToolScene scene = new IslandToolScene();

        // Each object starts inactive so Unity holds back Awake and OnEnable of the components
        // added to it until the end of Build, when all their fields are assigned.
        GameObject worldObject = new GameObject("Procedural Islands");
        worldObject.SetActive(false);
        scene.world = World(worldObject);
        // The tool borrows the world's settings, rocks, trees and material only: the world itself does not stream chunks here.
        scene.world.enabled = false;

        GameObject cameraObject = new GameObject("Camera");
        cameraObject.SetActive(false);
        cameraObject.AddComponent<Camera>();
        SingleIslandGenerator g = scene.generator = cameraObject.AddComponent<SingleIslandGenerator>();
        g.proceduralIslands = scene.world;
        g.lookSensitivity = 0.2f;
        g.scrollSensitivity = 2f;
        g.distanceFromEdge = 20f;
        g.minYAngle = -10f;
        g.maxYAngle = 80f;
        g.minDistance = -20f;
        g.maxDistance = 200f;
        g.generatingAnimateSpeed = 2f;
        g.islandSettings = new Island.Settings(1234, 20, 6f, 3f, 8f, 5, 1.5f, 2f, 0.3f,
            new Island.Settings.ColorMap(new Color(0.35f, 0.6f, 0.25f), new Color(0.45f, 0.7f, 0.3f), new Color(0.6f, 0.55f, 0.4f)), true);
        // The vertex count follows size and density: a size vector of magnitude 30 at a density of
        // 10 would give 300 vertices.
        g.islandSettings.vertices = Mathf.RoundToInt(g.islandSettings.size.magnitude * g.vertexDensity);

        GameObject uiObject = new GameObject("UI");
        uiObject.SetActive(false);
        RectTransform canvas = Canvas(uiObject);
        scene.ui = g.ui = uiObject;
        // Each slider gets its min and max, and its change event calls the matching generator
        // setter; the left column sits at x -1400, stepping down 150 from y 900.
        g.sliderTopHeight = Slider("Top Height", canvas, V(-1400f, 900f), 0f, 40f, g.SetTopHeight);
        g.sliderBottomHeight = Slider("Bottom Height", canvas, V(-1400f, 750f), 0f, 90f, g.SetBottomHeight);
        g.sliderSize = Slider("Size", canvas, V(-1400f, 600f), 10f, 40f, g.SetSize);
        g.sliderSeed = Slider("Seed", canvas, V(-1400f, 450f), -100000f, 100000f, g.SetSeed);
        g.sliderScale = Slider("Scale", canvas, V(-1400f, 300f), 1f, 30f, g.SetScale);
        g.sliderOctaves = Slider("Octaves", canvas, V(-1400f, 150f), 1f, 8f, g.SetOctaves);
        g.sliderPersistence = Slider("Persistence", canvas, V(-1400f, 0f), 0.1f, 8f, g.SetPersistence);
        g.sliderLacunarity = Slider("Lacunarity", canvas, V(-1400f, -150f), 0.5f, 3.25f, g.SetLacunarity);
        g.sliderVertexDensity = Slider("Vertex Density", canvas, V(-1400f, -300f), 3f, 30f, g.SetVertexDensity);
        g.sliderCellularWeighting = Slider("Cellular Weighting", canvas, V(-1400f, -450f), 0f, 1f, g.SetCellularWeighting);
        g.colorSliders = new ColorPicker[3];
        for (int i = 0; i < 3; i++)
        {
            // A per-iteration copy: the lambda would otherwise capture the shared loop variable
            // and see 3 when clicked, past the end of colorSliders.
            int index = i;
            g.colorSliders[i] = Picker("Color " + "ABC"[i], canvas, V(1400f, 900f - 300f * i), () => g.SetColor(index));
        }
        scene.generateButton = Button("Generate", canvas, V(0f, -850f), g.GenerateIsland);
        scene.randomSeedButton = Button("Random Seed", canvas, V(-700f, -850f), g.SetRandomSeed);
        scene.randomSettingsButton = Button("Random Settings", canvas, V(700f, -850f), g.SetRandomSettings);
        // The Generating panel gets its outline and text but is left inactive; only the generator
        // holds it.
        g.generatingButton = Rect("Generating", canvas, V(0f, -650f), V(500f, 120f));
        g.generatingButton.gameObject.AddComponent<RectOutline>();
        Text("Generating Text", g.generatingButton, "Generating...");
        g.generatingButton.gameObject.SetActive(false);
        // Runs only after every slider and picker field above is assigned.
        g.SetSliders();

        // Activated in the order world, camera, UI, so the world's components wake before the
        // generator that points at it.
        worldObject.SetActive(true);
        cameraObject.SetActive(true);
        uiObject.SetActive(true);
        return scene;
    }

    // Runs frames until the generator has put its island in (bounded); returns it.
    public Island RunUntilIsland()
    {
        // A wall-clock limit of 60 seconds across all frames, so a generator that never finishes
        // ends in a TimeoutException instead of a hang.
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        // Waits for both an island and its top object; Unity's bool test on topGameObject is false
        // while it is unassigned or destroyed.
        while (generator.island == null || !generator.island.topGameObject)
        {
            if (watch.Elapsed.TotalSeconds > 60)
                throw new TimeoutException("The generated island never arrived.");
            Host.RunFrames(1);
            System.Threading.Thread.Sleep(1);
        }
        return generator.island;
    }
}
