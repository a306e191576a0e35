/*
 * Builds the game's scene entirely in code, then starts a game in it. Build clears the game's
 * static state and calls BuildScene. BuildScene registers the resource, foliage, part-spawner and
 * player prefabs with Host by path. It then creates inactive root objects for the world origin,
 * pause menu, world, clouds, sky and start-menu camera, fills their components' fields, and
 * finally activates every root except the pause menu. StartGame runs Host frames until chunk (0,0)
 * is an Island, raycasts a spawn point onto it, writes that point into the player prefab and
 * presses Play. The static helpers share layout conventions: UI on layer 5, a 3840x2160 reference
 * canvas, and Set for non-public fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Mewlist.MassiveClouds;
using Pigeon;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// The game scene and its prefabs, as Unity would load them: the objects, their components and the references their code reads.
public class GameScene
{
    /// <summary>
    /// Created under the "World Origin" root; it is also handed the pause canvas, which stays
    /// hidden after BuildScene.
    /// </summary>
    public FloatingWorldOrigin origin;
    public Canvas pauseMenu;
    public ProceduralIslands world;
    public ProceduralRocks rocks;
    public RockFieldGenerator rockFields;
    public StartMenu startMenu;
    public UICursor menuCursor;
    /// <summary>
    /// Main-menu buttons kept so callers can send pointer events to them. StartGame presses
    /// playButton this way.
    /// </summary>
    public OutlineThicknessButton playButton, twoPlayersButton, threePlayersButton, backButton, optionsButton, quitButton;
    /// <summary>
    /// Both are built by BuildOptions. The pause copy starts hidden and is shown by the pause
    /// canvas's Options button.
    /// </summary>
    public OptionsMenu optionsMenu, pauseOptions; // the start menu's options page and the pause canvas's options
    public MassiveCloudsPhysicsCloud clouds;
    public AtmosPad sky;
    /// <summary>
    /// Registered with Host under "Prefabs/Player" and "Prefabs/Part Spawner". They are not roots,
    /// so the activation loop at the end of BuildScene never touches them.
    /// </summary>
    public GameObject playerPrefab, partSpawnerPrefab;

    /// <summary>
    /// Every object made by Root, in creation order. Each one starts inactive, and BuildScene
    /// activates all but the pause menu once all fields are wired.
    /// </summary>
    readonly List<GameObject> roots = new List<GameObject>();

    public static GameScene Build()
    {
        // Runs before any object is made, so a second Build in the same process starts from the
        // same static values as the first.
        ResetStatics();
        GameScene scene = new GameScene();
        scene.BuildScene();
        return scene;
    }

    // What a fresh process starts with: the game's own statics that would carry over from a previous build.
    internal static void ResetStatics()
    {
        // Host's own state goes first, before the game's statics below.
        Host.Reset();
        ProceduralIslands.chunks.Clear();
        ProceduralIslands.cleanupList.Clear();
        ProceduralIslands.instance = null;
        ProceduralRocks.rockMaterial = null;
        FloatingWorldOrigin.origin = null;
        FloatingWorldOrigin.players.Clear();
        FloatingWorldOrigin.playerInteracts.Clear();
        // The chained assignment clears all four resource prefab references in one statement.
        Resource.woodObject = Resource.fiberObject = Resource.stoneObject = Resource.metalObject = null;
        OptionsMenu.playerControls = null;
        OptionsMenu.menuPlayerInteract = null;
        // Back to 1, the same value BuildOptions puts on the Rope Quality slider.
        OptionsMenu.ropeSimulationQuality = 1f;
        // assignedDefaults is not reachable directly, so Set locates it by reflection. Passing a
        // Type makes Set write the static field.
        Set(typeof(OptionsMenu), "assignedDefaults", false);
        PlayerInteract.onCollectableCollected = null;
        // A non-public static on PlayerInteract, cleared through Set for the same reason.
        Set(typeof(PlayerInteract), "pauseMenu", null);
    }

    void BuildScene()
    {
        // One prefab per Resource.Type value, with the enum name appended to the path. For Wood,
        // the path is "GameObjects/ResourceWood" and the material is named "Wood".
        foreach (Resource.Type type in Enum.GetValues(typeof(Resource.Type)))
        {
            GameObject resource = Prefab("GameObjects/Resource" + type);
            resource.AddComponent<MeshRenderer>().material = Mat(type.ToString());
            // A 0.41-unit cube collider. No localScale is set, so only the collider carries the
            // size.
            resource.AddComponent<BoxCollider>().size = Vector3.one * 0.41f;
            resource.AddComponent<Resource>().type = type;
        }
        // Built before the player because Player hands this object to PlayerDeath.partSpawner.
        partSpawnerPrefab = PartSpawner();
        playerPrefab = Player(partSpawnerPrefab);

        GameObject originObject = Root("World Origin");
        origin = originObject.AddComponent<FloatingWorldOrigin>();
        // The pause canvas's root stays inactive: the activation loop skips it.
        RectTransform pause = Canvas(Root("Pause Menu"));
        pauseMenu = pause.GetComponent<Canvas>();
        origin.pauseMenu = pauseMenu;

        GameObject worldObject = Root("World");
        // World adds ProceduralRocks to this object before ProceduralIslands, so GetComponent
        // finds the same instance that World wired into the islands.
        world = World(worldObject);
        rocks = worldObject.GetComponent<ProceduralRocks>();
        rockFields = worldObject.AddComponent<RockFieldGenerator>();
        // Linear(0, 1) is the straight ramp from 0 to 1. The rock-field curves below reuse it,
        // apart from saturation, which runs 0.1 to 0.5.
        rockFields.yPositionCurve = Linear(0f, 1f);
        rockFields.minSize = 2f;
        rockFields.maxSize = 5f;
        rockFields.sizeCurve = Linear(0f, 1f);
        rockFields.sizeComponentVariationCurve = Linear(0f, 1f);
        rockFields.sizeJitter = 0.4f;
        rockFields.minJitter = 0.1f;
        rockFields.maxJitter = 0.4f;
        rockFields.colorSaturationCurve = Linear(0.1f, 0.5f);
        rockFields.colorJitter = 0.05f;
        rockFields.fieldHeightRange = 40f;
        rockFields.minDensity = 0.05f;
        rockFields.maxDensity = 0.1f;
        rockFields.densityCurve = Linear(0f, 1f);
        rockFields.minFieldSize = 100f;
        rockFields.maxTorque = 20f;
        rockFields.rockLinearDrag = 0.5f;
        rockFields.rockAngularDrag = 0.5f;
        // These two Adds are taken to be the list's first entries, which is why the listeners are
        // attached at indices 0 and 1. The second number is passed to ChunkObject as given: 30 for
        // islands, 15 for fields.
        world.chunkObjects.Add(new ProceduralIslands.ChunkObject("Rock Island", 30f));
        world.chunkObjects[0].spawnMethod.AddListener(world.GenerateRockIsland);
        world.chunkObjects.Add(new ProceduralIslands.ChunkObject("Rock Field", 15f));
        world.chunkObjects[1].spawnMethod.AddListener(rockFields.GenerateRockField);

        // Must exist before BuildOptions runs, because BuildOptions copies clouds into each
        // OptionsMenu's cloudRenderer.
        clouds = Root("Clouds").AddComponent<MassiveCloudsPhysicsCloud>();
        sky = Root("Sky").AddComponent<AtmosPad>();
        // Centred on the pause canvas and hidden until the Options button below shows it.
        pauseOptions = BuildOptions(pause, Vector2.zero);
        pauseOptions.gameObject.SetActive(false);
        // The pause menu's Quit goes through its OptionsMenu rather than through a handler of its
        // own.
        Button("Quit", pause, V(0f, -200f), pauseOptions.Quit);
        Button("Options", pause, V(0f, 725f), () => pauseOptions.gameObject.SetActive(true));

        GameObject menuCamera = Root("Start Menu Camera");
        Camera camera = menuCamera.AddComponent<Camera>();
        menuCamera.AddComponent<AudioListener>();
        startMenu = menuCamera.AddComponent<StartMenu>();
        startMenu.camera = camera;
        startMenu.player = playerPrefab;
        // Two camera poses. Options moves the camera to index 1 and its Back button returns to
        // index 0.
        startMenu.cameraPositions = new[] { new Vector3(250f, 40f, 170f), new Vector3(290f, 30f, 200f) };
        startMenu.cameraRotations = new[] { new Vector3(20f, 0f, 0f), new Vector3(10f, -40f, 0f) };
        startMenu.cameraTransformSpeed = 1f;
        startMenu.ResetCamera();
        // Menu pages sit at multiples of this width: player select at x 0, main menu at 3840,
        // options at 7680. The indices used with SetMenuIndex line up as page x = −index × 3840.
        // So 0 selects player select, −1 the main menu, and −2 options, matching mainMenuIndex −1
        // here.
        startMenu.menuLength = 3840f;
        startMenu.mainMenuIndex = -1;
        startMenu.playerSelectedAnimateSpeed = 1f;
        // On the camera: the start menu goes with it when the game starts.
        RectTransform canvas = Canvas(Obj("Start Menu Canvas", menuCamera.transform, 5));
        startMenu.canvas = canvas.GetComponent<Canvas>();
        startMenu.menuMove = Rect("Menus", canvas, Vector2.zero, V(3840f, 2160f));
        playButton = Button("Play", startMenu.menuMove, V(3840f, 400f), startMenu.SpawnSinglePlayer);
        // Switches to the player-select page first, then starts pairing. False is passed for two
        // players and true for three.
        twoPlayersButton = Button("Two Players", startMenu.menuMove, V(3840f, 200f), () => { startMenu.SetMenuIndex(0); startMenu.BeginPairingPlayers(false); });
        threePlayersButton = Button("Three Players", startMenu.menuMove, V(3840f, 0f), () => { startMenu.SetMenuIndex(0); startMenu.BeginPairingPlayers(true); });
        startMenu.twoPlayersButton = twoPlayersButton.gameObject;
        startMenu.threePlayersButton = threePlayersButton.gameObject;
        // Index −2 is the options page at x 7680. The camera moves to pose 1.
        optionsButton = Button("Options", startMenu.menuMove, V(3840f, -200f), () => { startMenu.SetMenuIndex(-2); startMenu.StartCameraTransformCoroutine(1); });
        quitButton = Button("Quit", startMenu.menuMove, V(3840f, -400f), startMenu.QuitToDesktop);
        // The start menu's own options page, placed at x 7680 inside menuMove so it moves with the
        // other pages.
        optionsMenu = BuildOptions(startMenu.menuMove, V(7680f, 0f));
        RectTransform playMenu = Rect("Player Select", startMenu.menuMove, Vector2.zero, V(3840f, 2160f));
        // A second, vertical menu inside the player-select page, stepping 2160 units per page
        // instead of 3840.
        startMenu.playMenu = playMenu.gameObject.AddComponent<MovingMenu>();
        startMenu.playMenu.menu = Rect("Player Select Menus", playMenu, Vector2.zero, V(3840f, 2160f));
        startMenu.playMenu.menuLength = 2160f;
        startMenu.playMenu.vertical = true;
        // Pairing is stopped before the page changes back to the main menu.
        backButton = Button("Back", playMenu, V(0f, -800f), () => { startMenu.StopPairingPlayersEarly(); startMenu.SetMenuIndex(-1); });
        startMenu.playerSelectButtons = new Pigeon.Button[3];
        startMenu.playerSelectButtonTransforms = new RectTransform[3];
        startMenu.playerSelectText = new TextMeshProUGUI[3];
        // Three buttons at x −1200, 0 and 1200, with no click handler. Button's Label text is
        // found afterwards and kept per player.
        for (int i = 0; i < 3; i++)
        {
            OutlineThicknessButton select = Button("Player " + (i + 1), playMenu, V(-1200f + 1200f * i, 200f), null);
            startMenu.playerSelectButtons[i] = select;
            startMenu.playerSelectButtonTransforms[i] = (RectTransform)select.transform;
            // The true argument includes inactive children, so the label is found even if it is
            // hidden.
            startMenu.playerSelectText[i] = select.GetComponentInChildren<TextMeshProUGUI>(true);
        }
        startMenu.loadingObject = Rect("Loading", canvas, Vector2.zero, V(3840f, 2160f));
        startMenu.loadingObject.gameObject.AddComponent<RectOutline>();
        Text("Loading Text", startMenu.loadingObject, "Loading...");
        // Passing null gives the menu cursor no InputManager, unlike the player prefab's cursor.
        menuCursor = Cursor("Cursor", canvas, null);
        startMenu.cursor = menuCursor;

        foreach (GameObject root in roots)
        {
            // The pause canvas is left inactive. Everything else is activated only now, after
            // every field above has been assigned.
            if (root != pause.gameObject)
                root.SetActive(true);
        }
    }

    /// <summary>
    /// Builds one OptionsMenu page under parent at position, with per-player controls and global
    /// settings. It reads the clouds field, so clouds must be created first, and it reads startMenu
    /// only when Back is clicked.
    /// </summary>
    OptionsMenu BuildOptions(Transform parent, Vector2 position)
    {
        RectTransform canvas = Rect("Options", parent, position, V(3840f, 2160f));
        OptionsMenu o = canvas.gameObject.AddComponent<OptionsMenu>();
        o.cloudRenderer = clouds;
        o.infoText = Text("Info", canvas, "");
        // Every per-player array has three slots, filled by the loop below.
        o.controls = new RectTransform[3];
        o.playerButtons = new OutlineThicknessButton[3];
        o.cursorSensitivitySliders = new EasySlider[3];
        o.lookSensitivitySliders = new EasySlider[3];
        o.zoomSensitivitySliders = new EasySlider[3];
        o.objectRotationSensitivitySliders = new EasySlider[3];
        o.cursorSizeSliders = new EasySlider[3];
        o.cursorColorInnerPickers = new ColorPicker[3];
        o.cursorColorOuterPickers = new ColorPicker[3];
        o.cursorSizePreviews = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            // A per-iteration copy. The for-loop variable is shared by all closures, so capturing
            // i would make every button call SelectPlayer(3).
            int player = i;
            // Player tabs at x −1200, −400 and 400 along the top of the page.
            o.playerButtons[i] = Button("Player " + (i + 1), canvas, V(-1200f + 800f * i, 900f), () => o.SelectPlayer(player));
            // Each player's panel is placed at x 3840, one page width to the right of the tabs.
            RectTransform panel = o.controls[i] = Rect("Player " + (i + 1) + " Controls", canvas, V(3840f, 0f), V(3840f, 1600f));
            // Each slider wires the setter and the matching info call. Sensitivities range 0–100,
            // while cursor size ranges 0–1.
            o.cursorSensitivitySliders[i] = Slider("Cursor Sensitivity", panel, V(0f, 600f), 0f, 100f, o.SetCursorSensitivity, o.SetInfoCursorSensitivity);
            o.lookSensitivitySliders[i] = Slider("Look Sensitivity", panel, V(0f, 450f), 0f, 100f, o.SetLookSensitivity, o.SetInfoLookSensitivity);
            o.zoomSensitivitySliders[i] = Slider("Zoom Sensitivity", panel, V(0f, 300f), 0f, 100f, o.SetZoomSensitivity, o.SetInfoZoomSensitivity);
            o.objectRotationSensitivitySliders[i] = Slider("Object Rotation Sensitivity", panel, V(0f, 150f), 0f, 100f, o.SetObjectRotationSensitivity, o.SetInfoObjectRotationSensitivity);
            o.cursorSizeSliders[i] = Slider("Cursor Size", panel, Vector2.zero, 0f, 1f, o.SetCursorSize, o.SetInfoCursorSize);
            o.cursorColorInnerPickers[i] = Picker("Cursor Inner Color", panel, V(-600f, -400f), o.SetCursorColorInner, o.SetInfoCursorColor);
            o.cursorColorOuterPickers[i] = Picker("Cursor Outer Color", panel, V(600f, -400f), o.SetCursorColorOuter, o.SetInfoCursorColor);
            // A preview shaped like the crosshair (Pointer), one per player panel.
            o.cursorSizePreviews[i] = Pointer("Cursor Preview", panel);
        }
        // Starts at 1, the same default that ResetStatics gives OptionsMenu.ropeSimulationQuality.
        Slider("Rope Quality", canvas, V(1400f, 400f), 0.25f, 2f, o.SetRopeSimQuality, o.SetInfoRopeSimQuality).Value = 1f;
        Slider("Cloud Quality Lower", canvas, V(1400f, 250f), 0.25f, 1f, o.SetCloudQualityLower, o.SetInfoCloudResolution);
        Slider("Cloud Quality Upper", canvas, V(1400f, 100f), 0.25f, 1f, o.SetCloudQualityUpper, o.SetInfoCloudResolution);
        // No info callback here, unlike the other sliders.
        Slider("Time Of Day", canvas, V(1400f, -50f), 0f, 1f, o.SetTimeOfDay);
        // The info text is set first, then width, then height.
        Button("1920x1080", canvas, V(1400f, -250f), () => { o.SetInfoResolution(); o.SetResolutionWidth(1920); o.SetResolutionHeight(1080); });
        Button("Default Resolution", canvas, V(750f, -250f), () => { o.SetInfoResolution(); o.SetResolutionToDefault(); });
        Button("Fullscreen", canvas, V(1400f, -400f), () => { o.SetInfoScreenMode(); o.SetFullscreenMode((int)FullScreenMode.FullScreenWindow); });
        Button("Windowed", canvas, V(1400f, -550f), () => { o.SetInfoScreenMode(); o.SetFullscreenMode((int)FullScreenMode.Windowed); });
        // startMenu is read when Back is clicked, not when the page is built, so the pause copy
        // also sees the start menu once BuildScene has assigned it. Unity's object truth test
        // makes a destroyed start menu count as absent, in which case the page just hides itself.
        Button("Back", canvas, V(1400f, -700f), () => { if (startMenu) { startMenu.SetMenuIndex(-1); startMenu.StartCameraTransformCoroutine(0); startMenu.SetCursorSettings(); } else canvas.gameObject.SetActive(false); });
        return o;
    }

    /// <summary>
    /// Adds ProceduralRocks and ProceduralIslands to go and sets the island generator's tuning.
    /// BuildScene reuses it through GetComponent.
    /// </summary>
    internal static ProceduralIslands World(GameObject go)
    {
        ProceduralRocks rocks = go.AddComponent<ProceduralRocks>();
        rocks.material = Mat("Rock");
        ProceduralIslands w = go.AddComponent<ProceduralIslands>();
        // Serialized though hidden: the tool scene reads it without ProceduralIslands.Start, which sets it in the game.
        w.proceduralRocks = rocks;
        w.vertexColorsMaterial = Mat("Vertex Colors");
        w.startingIslandSeed = 1234;
        w.startingIslandPosition = new Vector3(250f, 0f, 250f);
        w.minIslandSize = 10;
        w.maxIslandSize = 20;
        w.chunkViewDistance = 1;
        // Passes through (0,0), (0.5,0.5) and (1,1) with slope 2 at the ends and 0.3 in the
        // middle. It is an S-shape that flattens around the midpoint.
        w.normalCurve = new AnimationCurve(new Keyframe(0f, 0f, 2f, 2f), new Keyframe(0.5f, 0.5f, 0.3f, 0.3f), new Keyframe(1f, 1f, 2f, 2f));
        // Flat at 0, then rising to slope 2 as it reaches (1,1).
        w.sizeCurve = new AnimationCurve(new Keyframe(0f, 0f, 0f, 0f), new Keyframe(1f, 1f, 2f, 2f));
        w.heightCurve = Linear(0f, 1f);
        w.maxObjectDistanceFromPlayer = 1500;
        w.minObjectHeight = -400;
        // Both tree kinds give Wood and get a leaves box. The bush gives Fiber and has none.
        w.trees = new[] { Foliage("Oak", Resource.Type.Wood, true), Foliage("Pine", Resource.Type.Wood, true) };
        w.bushes = new[] { Foliage("Bush", Resource.Type.Fiber, false) };
        w.minObjectSubtypes = 1;
        w.maxObjectSubtypes = 3;
        w.objectWeightingCurve = Linear(0.3f, 0.7f);
        w.woodBaseColor = new Color(0.4f, 0.26f, 0.13f);
        w.woodBaseColorWeight = 0.5f;
        w.objectScaleCurve = Linear(0f, 1f);
        w.objectScaleJitter = 0.1f;
        return w;
    }

    static ProceduralObject Foliage(string name, Resource.Type type, bool leaves)
    {
        ProceduralObject p = ScriptableObject.CreateInstance<ProceduralObject>();
        p.name = name;
        // Inverted from leaves: true for the bush, false for the trees.
        p.color1IsLeaf = !leaves;
        p.abundanceCurve = Linear(0.5f, 1f);
        p.minSize = 1f;
        p.maxSize = 2f;
        p.maxSizeExtreme = 3f;
        p.minMass = 2f;
        p.maxMass = 6f;
        p.yDisplacement = -0.2f;
        // One entry per Biomes.Biome value 0 to 4, set by casting the loop index.
        p.biomes = new ProceduralObject.Biome[5];
        for (int i = 0; i < 5; i++)
            p.biomes[i].biome = (Biomes.Biome)i;
        p.variants = new GameObject[2];
        for (int i = 0; i < 2; i++)
        {
            // Two variant prefabs per kind, with the index appended to the path. For example,
            // "Foliage/Oak0" and "Foliage/Oak1".
            GameObject variant = p.variants[i] = Prefab("Foliage/" + name + i);
            variant.AddComponent<MeshRenderer>().material = Mat(name);
            // The collider keeps its default size but is lifted 0.5, so it sits on the ground at
            // the object's origin.
            variant.AddComponent<BoxCollider>().center = Vector3.up * 0.5f;
            Extractable extractable = variant.AddComponent<Extractable>();
            extractable.type = type;
            extractable.extractionTime = 3f;
            if (leaves)
                Box("Leaves", variant.transform, Vector3.up * 1.5f, Vector3.one * 1.5f, false);
        }
        return p;
    }

    /// <summary>
    /// Builds the player prefab: a body with movement, interaction, grapple, menu and death
    /// components, a following camera, and three canvases. partSpawner goes to PlayerDeath.
    /// </summary>
    GameObject Player(GameObject partSpawner)
    {
        GameObject root = Prefab("Prefabs/Player");
        // The body goes on layer 2, which the masks below leave out.
        GameObject body = Obj("Player", root.transform, 2);
        // Held up: the stand-in's physics solves no collisions, so gravity would drop the player through the island (tests turn it on where a fall is needed).
        body.AddComponent<Rigidbody>().useGravity = false;
        body.AddComponent<BoxCollider>().size = new Vector3(0.8f, 2f, 0.8f);
        body.AddComponent<MeshRenderer>().material = Mat("Player");
        InputManager input = body.AddComponent<InputManager>();
        PlayerMovement movement = body.AddComponent<PlayerMovement>();
        // 1 << 2 is 4, and ~4 clears only bit 2. Ground checks therefore see every layer except
        // the body's own. These fields are not public, so they go through Set.
        Set(movement, "groundMask", (LayerMask)~(1 << 2));
        Set(movement, "walkSpeed", 6f);
        Set(movement, "sprintSpeed", 10f);
        movement.maxGroundVelocityChange = 1f;
        movement.maxAirVelocityChange = 0.2f;
        PlayerInteract interact = body.AddComponent<PlayerInteract>();
        GrapplingHook hook = body.AddComponent<GrapplingHook>();
        MenuController menu = body.AddComponent<MenuController>();
        PlayerDeath death = body.AddComponent<PlayerDeath>();

        // The camera is a sibling of the body, not its child, 6 units behind the root.
        GameObject cameraObject = At("Camera", root.transform, new Vector3(0f, 0f, -6f)).gameObject;
        PlayerLook look = cameraObject.AddComponent<PlayerLook>();
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioListener>();
        look.playerMovement = movement;
        look.minYAngle = -30f;
        look.maxYAngle = 60f;
        // The same mask keeps the camera's obstruction test from hitting the player's body.
        Set(look, "obstructionMask", (LayerMask)~(1 << 2));
        Set(look, "objectFocusSpeed", 2f);

        // Rope length 40 matches maxGrappleLength below. The line renderer starts disabled (see
        // Line).
        hook.rope = new VertletRope { lineRenderer = Line("Grapple Rope", root.transform), segments = 20, maxLength = 40f };
        hook.retractSpeed = 5f;
        hook.minGrappleLength = 2f;
        hook.maxGrappleLength = 40f;
        hook.boostForce = 8f;
        hook.boostUpForce = 4f;
        hook.boostCooldownTime = 1f;

        interact.playerLook = look;
        interact.previewMaterialClear = Mat("Preview");
        interact.previewColorLerpSpeed = 10f;
        interact.previewColorClear = new Color(0.3f, 0.8f, 1f, 0.5f);
        interact.previewColorObstructed = new Color(1f, 0.2f, 0.2f, 0.5f);
        interact.uiColorWhite = Color.white;
        interact.uiColorRed = new Color(1f, 0.2f, 0.2f);
        interact.outlineMaskMaterial = Mat("Outline Mask");
        interact.outlineFillMaterial = Mat("Outline Fill");
        interact.arrowScaleSpeed = 10f;
        interact.rotationArrows = Obj("Rotation Arrows", root.transform).transform;
        // Scaled to zero and inactive until interaction needs the arrows.
        interact.rotationArrows.localScale = Vector3.zero;
        interact.horizontalArrow = Box("Horizontal Arrow", interact.rotationArrows, Vector3.zero, new Vector3(1f, 0.1f, 0.1f), false).GetComponent<Renderer>();
        interact.verticalArrow = Box("Vertical Arrow", interact.rotationArrows, Vector3.zero, new Vector3(0.1f, 1f, 0.1f), false).GetComponent<Renderer>();
        interact.rotationArrows.gameObject.SetActive(false);
        interact.interactInfoSpeed = 10f;
        interact.interactTitleWidth = 600f;
        interact.interactDetailWidth = 800f;
        interact.interactionInfoOffset = V(80f, 80f);

        // UI layer 5. Canvas centres it on the screen and scales it to the screen height.
        RectTransform canvas = Canvas(Obj("Player Canvas", root.transform, 5));
        interact.playerCanvas = canvas.GetComponent<Canvas>();
        interact.crosshair = Pointer("Crosshair", canvas);
        interact.interactionInfoTitleOutline = Outline("Info Title", canvas);
        interact.interactionTitleText = Text("Title", interact.interactionInfoTitleOutline.transform, "");
        interact.interactionInfoDetailOutline = Outline("Info Detail", canvas);
        interact.interactionTextLeft = Text("Left", interact.interactionInfoDetailOutline.transform, "");
        interact.interactionTextRight = Text("Right", interact.interactionInfoDetailOutline.transform, "");
        interact.hintInfoOutline = Outline("Hint", canvas);
        interact.hintInfoText = Text("Hint Text", interact.hintInfoOutline.transform, "");
        // Created with no click handler, and kept as the grapple action's hint.
        interact.actionHintInfoText = Button("Grapple Hint", canvas, V(1500f, -900f), null);
        interact.lineRect = Outline("Tether Line", canvas);
        interact.lineRightText = Text("Tether Distance", canvas, "");
        interact.lineRightText.gameObject.SetActive(false);
        RectTransform cursorCanvas = Canvas(Obj("Cursor Canvas", root.transform, 5));
        interact.cursorCanvas = cursorCanvas.GetComponent<Canvas>();
        // Unlike the start menu's cursor, this one is driven by the player's InputManager. Its
        // canvas starts hidden.
        interact.cursor = Cursor("Cursor", cursorCanvas, input);
        cursorCanvas.gameObject.SetActive(false);

        RectTransform deathCanvas = Rect("Death Screen", canvas, Vector2.zero, Vector2.zero);
        // The anchors span the whole parent with sizeDelta zero, so the death screen covers the
        // full canvas.
        deathCanvas.anchorMin = Vector2.zero;
        deathCanvas.anchorMax = V(1f, 1f);
        death.player = body.transform;
        // −400, the same value as the world's minObjectHeight.
        death.deathHeight = -400f;
        death.deathCanvas = deathCanvas.gameObject;
        death.respawnStationButton = Button("Respawn At Station", deathCanvas, V(0f, 100f), death.RespawnAtRespawnStation).gameObject;
        Button("Respawn At Start", deathCanvas, V(0f, -100f), death.RespawnAtStart);
        death.partSpawner = partSpawner;
        deathCanvas.gameObject.SetActive(false);

        menu.menu = Rect("Menu", canvas, Vector2.zero, V(3840f, 2160f)).gameObject;
        // The pause pages sit to the left: the main pause menu at x −3840 and options at −7680.
        menu.menuMove = Rect("Menu Move", menu.menu.transform, Vector2.zero, V(3840f, 2160f));
        Button("Resume", menu.menuMove, V(-3840f, 300f), menu.DecreaseSubMenu);
        Button("Options", menu.menuMove, V(-3840f, 100f), menu.IncreaseSubMenu);
        Button("Die", menu.menuMove, V(-3840f, -100f), menu.OpenDeathScreenTEMP);
        Button("Quit To Desktop", menu.menuMove, V(-3840f, -300f), menu.QuitToDesktop);
        menu.optionsSubMenus = Rect("Options Sub Menus", menu.menuMove, V(-7680f, 0f), V(3840f, 2160f));
        Slider("Look Sensitivity", menu.optionsSubMenus, V(0f, 600f), 0f, 20f, menu.SetLookSensitivity);
        Slider("Zoom Sensitivity", menu.optionsSubMenus, V(0f, 450f), 0f, 10f, menu.SetZoomSensitivity);
        foreach (RebindButton.InputBindings binding in Enum.GetValues(typeof(RebindButton.InputBindings)))
        {
            // Placed 150 units apart, starting at y 250 for binding value 0. A binding whose value
            // is 2 lands at 250 − 300 = −50, which continues the 600/450 step of the sliders
            // above.
            RebindButton rebind = Button(binding.ToString(), menu.optionsSubMenus, new Vector2(0f, 250f - 150f * (int)binding), null).gameObject.AddComponent<RebindButton>();
            // The label is found through the inactive-inclusive search, as with the player-select
            // buttons.
            rebind.text = rebind.GetComponentInChildren<TextMeshProUGUI>(true);
            rebind.menuController = menu;
            rebind.inputBinding = binding;
        }
        menu.menu.SetActive(false);
        menu.title = Rect("Title", canvas, V(0f, 800f), V(1200f, 200f));
        Text("Title Text", menu.title, "Paused");
        menu.title.gameObject.SetActive(false);
        // Title x positions for hidden (−2500) and shown (−1200).
        menu.titleOutPosition = -2500f;
        menu.titleInPosition = -1200f;
        menu.menuLength = 3840f;
        menu.subMenuHeight = 2160f;
        menu.menuMoveSpeed = 10f;
        menu.cameraRectSpeed = 0.05f;
        return root;
    }

    /// <summary>
    /// Builds the part-spawner prefab. Each part is laid out along x, mostly at 2.5-unit steps from
    /// −10 to 10, one unit above the floor. Each part gets its mass, valid sides and child objects.
    /// </summary>
    GameObject PartSpawner()
    {
        GameObject spawner = Prefab("Prefabs/Part Spawner");
        Transform s = spawner.transform;
        Engine engine = Part<Engine>("Engine", s, -10f, 4f, AirshipPart.Sides.Back);
        engine.power = 30f;
        engine.spinUpSpeed = 1f;
        engine.maxPropellerSpeed = 720f;
        // The part body is a unit box, so z 0.55 places the propeller just past its front face.
        engine.propeller = Box("Propeller", engine.transform, new Vector3(0f, 0f, 0.55f), new Vector3(0.9f, 0.1f, 0.05f), false).transform;

        HorizontalRotator rotator = Part<HorizontalRotator>("Horizontal Rotator", s, -7.5f, 3f, AirshipPart.Sides.Everything);
        GameObject top = Box("Rotator", rotator.transform, new Vector3(0f, 0.4f, 0f), new Vector3(0.9f, 0.1f, 0.9f), true);
        rotator.rotator = top.transform;
        // The rotating top gets its own gravity-free Rigidbody, separate from the part's.
        rotator.rotatorRigidbody = top.AddComponent<Rigidbody>();
        rotator.rotatorRigidbody.useGravity = false;
        rotator.rotateSpeed = 1f;
        rotator.inertiaTensorMultiplier = 1f;

        GravityCore core = Part<GravityCore>("Gravity Core", s, -5f, 5f, AirshipPart.Sides.Everything);
        core.innerRing = Box("Inner Ring", core.transform, Vector3.zero, Vector3.one * 0.6f, false).transform;
        core.outerRing = Box("Outer Ring", core.transform, Vector3.zero, Vector3.one * 0.8f, false).transform;
        core.horizontalRotateSpeed = 2f;
        core.verticalRotateSpeed = 2f;
        core.overloadTime = 0.5f;
        core.overloadForceRange = V(-2f, 2f);

        // Placeable on the bottom side only. The active light starts off.
        RespawnStation station = Part<RespawnStation>("Respawn Station", s, -2.5f, 3f, AirshipPart.Sides.Bottom);
        station.activeRenderer = Box("Active Light", station.transform, new Vector3(0f, 0.6f, 0f), Vector3.one * 0.2f, false);
        station.activeRenderer.SetActive(false);
        station.spinObject = Box("Spinner", station.transform, new Vector3(0f, 0.7f, 0f), new Vector3(0.5f, 0.1f, 0.1f), false).transform;
        station.respawnPoint = new Vector3(0f, 1.5f, 0f);
        station.rotateSpeed = 90f;

        Part<ResearchStation>("Research Station", s, 0f, 3f, AirshipPart.Sides.Everything);

        // The balloon is not built through Part: its own sphere collider and Rigidbody carry its
        // physics.
        GameObject balloonObject = At("Platform Balloon", s, new Vector3(2.5f, 0.5f, 0f)).gameObject;
        balloonObject.AddComponent<SphereCollider>().radius = 0.5f;
        balloonObject.AddComponent<MeshRenderer>().material = Mat("Balloon");
        balloonObject.AddComponent<Rigidbody>().useGravity = false;
        PlatformBalloon balloon = balloonObject.AddComponent<PlatformBalloon>();
        balloon.mass = 1f;
        balloon.drag = 1f;
        balloon.upwardForce = 25f;
        balloon.topRopeLength = 3f;
        balloon.elasticity = 0.5f;
        balloon.topLineRenderer = Line("Top Rope", balloonObject.transform);
        balloon.bottomRope = new VertletRope { lineRenderer = Line("Bottom Rope", balloonObject.transform), segments = 10, maxLength = 4f };
        balloon.basePlatformPlacePosition = new Vector3(0f, 4f, 0f);
        // The platform hangs 4 units below the balloon, with a hook 5 up. It starts inactive.
        GameObject platform = Box("Balloon Platform", s, new Vector3(2.5f, -3.5f, 0f), new Vector3(3f, 0.2f, 3f), true);
        balloon.basePlatform = platform.AddComponent<AirshipGroup>();
        balloon.hook = At("Hook", platform.transform, new Vector3(0f, 5f, 0f));
        platform.SetActive(false);

        Extractor extractor = Part<Extractor>("Extractor", s, 5f, 4f, AirshipPart.Sides.Bottom);
        extractor.cameraFocus = At("Camera Focus", extractor.transform, new Vector3(0f, 1f, -2f));
        RectTransform extractorCanvas = Rect("Extractor Canvas", extractor.transform, V(0f, 1.2f), V(800f, 400f));
        extractorCanvas.localScale = Vector3.one * 0.002f;
        extractor.canvas = extractorCanvas.gameObject.AddComponent<Canvas>();
        extractor.progressBar = Outline("Progress Bar", extractorCanvas);
        extractor.progressBar.rectTransform.sizeDelta = V(600f, 60f);
        Button("Extract", extractorCanvas, V(0f, -100f), extractor.BeginExtraction);
        // Two tethers on either side of the extractor, each pointing at the other. Only the
        // attached one is the host and gets a rope line.
        extractor.attachedTether = Tether("Attached Tether", extractor.transform, new Vector3(0.4f, 0.6f, 0f));
        extractor.connectionTether = Tether("Connection Tether", extractor.transform, new Vector3(-0.4f, 0.6f, 0f));
        extractor.attachedTether.hostTether = true;
        extractor.attachedTether.connectedTether = extractor.connectionTether;
        extractor.connectionTether.connectedTether = extractor.attachedTether;
        extractor.attachedTether.rope.lineRenderer = Line("Tether Rope", extractor.attachedTether.transform);

        HarpoonGun gun = Inspectable<HarpoonGun>("Harpoon Gun", s, 7.5f);
        gun.fireForce = 40f;
        gun.retractForce = 20f;
        gun.retractSpeed = 5f;
        gun.reloadRadius = 1.5f;
        gun.canvas = Rect("Harpoon Canvas", gun.transform, V(0f, 1.5f), V(800f, 400f)).gameObject;
        gun.canvas.transform.localScale = Vector3.one * 0.002f;
        gun.canvas.AddComponent<Canvas>();
        // With a collider, Box leaves the scale at 1. The collider centre at z −0.8 makes the
        // 1.6-long spear extend backward from its origin.
        GameObject spear = Box("Harpoon", gun.verticalRotator, Harpoon.gunSpearPosition, new Vector3(0.1f, 0.1f, 1.6f), true);
        ((BoxCollider)spear.GetComponent<Collider>()).center = new Vector3(0f, 0f, -0.8f);
        // The spear's collider starts disabled and its Rigidbody kinematic, so it neither collides
        // nor falls while seated in the gun.
        spear.GetComponent<Collider>().enabled = false;
        Harpoon harpoon = gun.harpoon = spear.AddComponent<Harpoon>();
        harpoon.rigidbody = spear.AddComponent<Rigidbody>();
        harpoon.rigidbody.isKinematic = true;
        harpoon.collider = spear.GetComponent<Collider>();
        harpoon.harpoonGun = gun;
        harpoon.gun = gun.verticalRotator;
        harpoon.rope = new VertletRope { lineRenderer = Line("Harpoon Rope", spear.transform), segments = 20, maxLength = 40f };
        harpoon.keybindText = Text("Keybinds", gun.canvas.transform, "Fire\nRetract\nSwitch to Loosening");
        harpoon.attachedText = Text("Attached", gun.canvas.transform, "Ready");
        harpoon.distanceText = Text("Distance", gun.canvas.transform, "");
        harpoon.distanceText.gameObject.SetActive(false);
        harpoon.leftText = "Detach";
        harpoon.rightText = " E";
        harpoon.textLines = 1;
        gun.canvas.SetActive(false);

        Spyglass spyglass = Inspectable<Spyglass>("Spyglass", s, 10f);
        spyglass.fovSpeed = 1f;
        spyglass.spyglassVignetteIntensity = 0.6f;
        spyglass.spyglassLensDistortionIntensity = -0.5f;
        spyglass.postProcessVolume = Obj("Post Processing", spyglass.transform).AddComponent<Volume>();
        // A fresh profile with a Vignette at 0.2 and a LensDistortion at its defaults. The
        // spyglass fields above hold the intensities it uses.
        VolumeProfile profile = spyglass.postProcessVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        Vignette vignette = ScriptableObject.CreateInstance<Vignette>();
        vignette.intensity.value = 0.2f;
        profile.components.Add(vignette);
        profile.components.Add(ScriptableObject.CreateInstance<LensDistortion>());
        return spawner;
    }

    /// <summary>
    /// Every airship part is a unit box with a collider at height 0.5 along x, plus a gravity-free
    /// Rigidbody.
    /// </summary>
    static T Part<T>(string name, Transform parent, float x, float mass, AirshipPart.Sides sides) where T : AirshipPart
    {
        GameObject go = Box(name, parent, new Vector3(x, 0.5f, 0f), Vector3.one, true);
        // Held up like the player: placed parts get gravity from the game's own code.
        go.AddComponent<Rigidbody>().useGravity = false;
        T part = go.AddComponent<T>();
        part.mass = mass;
        part.validSides = sides;
        return part;
    }

    static T Inspectable<T>(string name, Transform parent, float x) where T : RotatingInspectable
    {
        T part = Part<T>(name, parent, x, 3f, AirshipPart.Sides.Bottom);
        // Calls the non-public Reset declared on RotatingInspectable before the rotators and
        // camera focus exist. The three assignments below then give those fields their final
        // values.
        typeof(RotatingInspectable).GetMethod("Reset", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(part, null);
        // A chain: the mount at 0.6 up, the vertical rotator 0.3 above it, then a barrel pointing
        // 0.3 forward and a camera focus behind and above.
        part.horizontalRotator = At("Horizontal Rotator", part.transform, Vector3.up * 0.6f);
        Box("Mount", part.horizontalRotator, Vector3.zero, new Vector3(0.4f, 0.2f, 0.4f), false);
        part.verticalRotator = At("Vertical Rotator", part.horizontalRotator, Vector3.up * 0.3f);
        Box("Barrel", part.verticalRotator, new Vector3(0f, 0f, 0.3f), new Vector3(0.15f, 0.15f, 0.8f), false);
        part.cameraFocus = At("Camera Focus", part.verticalRotator, new Vector3(0f, 0.3f, -0.5f));
        return part;
    }

    static Tether Tether(string name, Transform parent, Vector3 position)
    {
        Tether tether = Box(name, parent, position, Vector3.one * 0.25f, true).AddComponent<Tether>();
        // The rope gets no line renderer here. The extractor adds one only to its attached tether.
        tether.rope = new VertletRope { segments = 12, maxLength = 10f };
        return tether;
    }

    // Runs frames until the starting island is in, puts the player's spawn on it and clicks Play; returns the spawned player.
    public Transform StartGame()
    {
        // Bounds the wait at 60 seconds of real time, not game time.
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        IChunkObject start;
        // Three conditions must all hold: chunk (0,0) is loaded, it is an Island, and timeScale is
        // back to 1. Each pass runs one Host frame.
        while (!ProceduralIslands.chunks.TryGetValue(Vector2Int.zero, out start) || !(start is Island) || Time.timeScale != 1f)
        {
            if (watch.Elapsed.TotalSeconds > 60)
                throw new TimeoutException("The starting island never arrived.");
            Host.RunFrames(1);
            Thread.Sleep(1);
        }
        GameObject top = ((Island)start).topGameObject;
        // Starts 1000 above the island's top object and casts 2000 down, so it reaches as far
        // below as above.
        Ray ray = new Ray(top.transform.position + Vector3.up * 1000f, Vector3.down);
        RaycastHit hit;
        // Any hit on something other than the top object restarts the ray 0.01 below that hit. The
        // loop ends on the top object or on a miss; the mask skips layer 2.
        while (Physics.Raycast(ray, out hit, 2000f, ~(1 << 2)) && hit.collider.gameObject != top)
            ray.origin = hit.point + Vector3.down * 0.01f;
        // A collider-less hit means the loop ended on a miss rather than on the top object.
        if (hit.collider == null)
            throw new InvalidOperationException("The starting island has no surface under its centre.");
        // The hit is made relative to the floating origin and raised one unit. For example, a hit
        // at (250, 12, 250) with the origin at (200, 0, 200) gives a spawn of (50, 13, 50).
        Vector3 spawn = hit.point - FloatingWorldOrigin.origin.position + Vector3.up;
        // Child 0 is the "Player" body, the first child Player creates. The respawn point is set
        // to the same spot.
        playerPrefab.transform.GetChild(0).localPosition = spawn;
        playerPrefab.GetComponentInChildren<PlayerDeath>(true).startRespawnPoint = spawn;
        // Buttons listen on OnClickDown, so a single Down event followed by one frame triggers
        // Play.
        Host.SendPointerEvent(playButton.gameObject, PointerEventType.Down);
        Host.RunFrames(1);
        return FloatingWorldOrigin.players[0];
    }

    GameObject Root(string name)
    {
        GameObject go = new GameObject(name);
        // Inactive from birth, so no component on a root runs before BuildScene's final activation
        // loop.
        go.SetActive(false);
        roots.Add(go);
        return go;
    }

    static GameObject Prefab(string path)
    {
        // The name is the text after the last '/'; for example, "Prefabs/Player" becomes "Player".
        // A path without '/' keeps its whole text.
        GameObject go = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        Host.RegisterPrefab(path, go);
        return go;
    }

    internal static GameObject Obj(string name, Transform parent, int layer = 0)
    {
        GameObject go = new GameObject(name) { layer = layer };
        // False keeps the local position, rotation and scale, so the values set afterwards are
        // relative to the parent.
        go.transform.SetParent(parent, false);
        return go;
    }

    static Transform At(string name, Transform parent, Vector3 position)
    {
        Transform t = Obj(name, parent).transform;
        t.localPosition = position;
        return t;
    }

    internal static GameObject Box(string name, Transform parent, Vector3 position, Vector3 scale, bool collider)
    {
        // Inherits the parent's layer, so boxes under the layer-2 body or a UI object match it.
        GameObject go = Obj(name, parent, parent.gameObject.layer);
        go.transform.localPosition = position;
        go.AddComponent<MeshRenderer>().material = Mat(name);
        // Either the collider gets the size or the transform gets the scale, never both. Boxes
        // with colliders keep scale 1.
        if (collider)
            go.AddComponent<BoxCollider>().size = scale;
        else
            go.transform.localScale = scale;
        return go;
    }

    static LineRenderer Line(string name, Transform parent)
    {
        LineRenderer line = Obj(name, parent).AddComponent<LineRenderer>();
        line.material = Mat(name);
        line.startWidth = line.endWidth = 0.05f;
        // Lines start disabled.
        line.enabled = false;
        return line;
    }

    internal static Vector2 V(float x, float y) => new Vector2(x, y);

    /// <summary>
    /// Each call makes a new URP Lit material named after its object.
    /// </summary>
    internal static Material Mat(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

    /// <summary>
    /// Both tangents equal the slope to − from, which makes the curve a straight line. Linear(0.1,
    /// 0.5) rises 0.4 across 0..1.
    /// </summary>
    internal static AnimationCurve Linear(float from, float to) => new AnimationCurve(new Keyframe(0f, from, to - from, to - from), new Keyframe(1f, to, to - from, to - from));

    // A screen-space canvas: 3840x2160 units scaled onto the screen, so UI positions come out in screen pixels.
    internal static RectTransform Canvas(GameObject go)
    {
        RectTransform rect = go.AddComponent<RectTransform>();
        rect.sizeDelta = V(3840f, 2160f);
        // Centred on the screen and scaled by screen height over 2160. On a 1080-high screen the
        // scale is 0.5, so the 3840x2160 canvas halves.
        rect.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        rect.localScale = Vector3.one * (Screen.height / 2160f);
        go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        return rect;
    }

    internal static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        // Every UI element goes on layer 5. The size is applied before the position.
        RectTransform rect = Obj(name, parent, 5).AddComponent<RectTransform>();
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        TextMeshProUGUI label = Rect(name, parent, Vector2.zero, V(500f, 100f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static RectOutline Outline(string name, Transform parent)
    {
        // Anchored at the parent's bottom-left corner and placed at (1920, 1080), the centre of
        // the reference canvas. It starts 1 wide and 90 high, and inactive.
        RectTransform rect = Rect(name, parent, V(1920f, 1080f), V(1f, 90f));
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        RectOutline outline = rect.gameObject.AddComponent<RectOutline>();
        outline.thickness = 6f;
        rect.gameObject.SetActive(false);
        return outline;
    }

    static RectTransform Pointer(string name, Transform parent)
    {
        RectTransform rect = Rect(name, parent, Vector2.zero, V(40f, 40f));
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        // Also anchored at the bottom-left and centred at (1920, 1080). It is a 40-unit square
        // with a 24-unit inner square.
        rect.anchoredPosition = V(1920f, 1080f);
        rect.gameObject.AddComponent<RectOutline>();
        Rect("Inner", rect, Vector2.zero, V(24f, 24f)).gameObject.AddComponent<RectOutline>();
        return rect;
    }

    static UICursor Cursor(string name, Transform parent, InputManager input)
    {
        UICursor cursor = Pointer(name, parent).gameObject.AddComponent<UICursor>();
        cursor.input = input;
        return cursor;
    }

    /// <summary>
    /// A 600x150 outlined button whose label is its name. A null click leaves OnClickDown without
    /// listeners.
    /// </summary>
    internal static OutlineThicknessButton Button(string name, Transform parent, Vector2 position, UnityAction click)
    {
        RectTransform rect = Rect(name, parent, position, V(600f, 150f));
        rect.gameObject.AddComponent<RectOutline>();
        OutlineThicknessButton button = rect.gameObject.AddComponent<OutlineThicknessButton>();
        if (click != null)
            button.OnClickDown.AddListener(click);
        Text("Label", rect, name);
        return button;
    }

    internal static EasySlider Slider(string name, Transform parent, Vector2 position, float min, float max, UnityAction<float> changed, UnityAction info = null) => Slider<EasySlider>(name, parent, position, min, max, changed, info);

    static T Slider<T>(string name, Transform parent, Vector2 position, float min, float max, UnityAction<float> changed, UnityAction info = null) where T : EasySlider
    {
        // An 800x60 bar with its range and a label named after it.
        T slider = Rect(name, parent, position, V(800f, 60f)).gameObject.AddComponent<T>();
        slider.minValue = min;
        slider.maxValue = max;
        if (changed != null)
            slider.OnValueChanged.AddListener(changed);
        if (info != null)
            slider.OnValueChanged.AddListener(v => info());
        Text("Label", slider.transform, name);
        return slider;
    }

    internal static ColorPicker Picker(string name, Transform parent, Vector2 position, UnityAction changed, UnityAction info = null)
    {
        // A ColorPicker is a slider over 0..1. Its value and the hue child's value are both
        // dropped, so changed runs with no argument.
        ColorPicker picker = Slider<ColorPicker>(name, parent, position, 0f, 1f, v => changed(), info);
        picker.hueSlider = Slider("Hue", picker.transform, V(0f, -100f), 0f, 1f, v => changed());
        return picker;
    }

    // Sets a private serialized field (or a static one when target is a Type), as the scene file would.
    public static void Set(object target, string field, object value)
    {
        // Walks from the given type up to object. DeclaredOnly checks each level on its own, which
        // reaches private fields declared on base classes.
        for (Type t = target as Type ?? target.GetType(); t != null; t = t.BaseType)
        {
            FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null)
            {
                // A static field is written with a null target, so both the Type form and the
                // instance form work.
                f.SetValue(f.IsStatic ? null : target, value);
                return;
            }
        }
        // Reached only when no type in the chain declares the field.
        throw new MissingFieldException(target.ToString(), field);
    }
}
