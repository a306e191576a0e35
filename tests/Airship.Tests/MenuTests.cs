/*
 * Tests of the start menu, pause menu, options, rebinding, input manager and Pigeon widgets,
 * driven through simulated devices and pointer events. Loaded waits for the starting island, which
 * is when the menu's time scale becomes 1; Play starts the game straight away. Most checks read
 * menu positions, sensitivities and colours after fixed frame counts, with frames 1/60 s apart as
 * the cursor test's comment works out. Slider values map to player settings linearly: cursor
 * sensitivity 0.05 per unit (14 gives 0.7), look sensitivity 0.005 per unit (50 gives 0.25),
 * cursor size 7 times the value (2/7 gives scale 2).
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Pigeon;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using UnityEngine.SceneManagement;
using Xunit;
using static Pigeon.EaseFunctions;
using Button = Pigeon.Button;

public class MenuTests
{
    static Keyboard Keys => Keyboard.current;

    // The example's scene once the starting island is in: till then the loading screen covers the menu, whose time stands still.
    static GameScene Loaded()
    {
        GameScene scene = GameScene.Build();
        Stopwatch watch = Stopwatch.StartNew();
        do
        {
            // Fails after 60 seconds of real time, checked before each frame, so a scene that
            // never loads cannot hang the run.
            Assert.True(watch.Elapsed.TotalSeconds < 60, "The starting island never arrived.");
            Host.RunFrames(1);
            // Sleeps a millisecond each frame so real time passes between frames.
            Thread.Sleep(1);
        }
        while (Time.timeScale != 1f);
        return scene;
    }

    static PlayerInteract Play(out GameScene scene)
    {
        // Starts the game without waiting for loading.
        scene = GameScene.Build();
        return scene.StartGame().GetComponent<PlayerInteract>();
    }

    /// <summary>
    /// A synthetic pointer event straight on the widget, with no cursor involved.
    /// </summary>
    static void Send(Component widget, PointerEventType type) => Host.SendPointerEvent(widget.gameObject, type);

    static void Click(Component widget) => Send(widget, PointerEventType.Click);

    /// <summary>
    /// Exact name match, inactive children included; First throws if no child matches.
    /// </summary>
    static T Find<T>(Component root, string name) where T : Component => root.GetComponentsInChildren<T>(true).First(c => c.name == name);

    /// <summary>
    /// Plain distance check with no message.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) => Assert.True(Vector3.Distance(expected, actual) < tolerance);

    /// <summary>
    /// Reports whether the action raised Application.quitting.
    /// </summary>
    static bool Quits(Action action)
    {
        bool quit = false;
        Application.quitting += () => quit = true;
        action();
        return quit;
    }

    /// <summary>
    /// Escape moves the start menu one 3840-wide page, to -3840; Options moves it a second page,
    /// and East or Back returns, each with its camera view.
    /// </summary>
    [Fact]
    public void StartMenuNavigatesAndMovesTheCamera()
    {
        GameScene scene = Loaded();
        StartMenu menu = scene.startMenu;
        Gamepad pad = Host.AddGamepad();
        TestSupport.Tap(Keys.escapeKey);
        Host.RunFrames(60);
        // Checked to one decimal place.
        Assert.Equal(-3840f, menu.menuMove.localPosition.x, 1);
        Near(menu.cameraPositions[0], menu.transform.position);

        // The options page, left by the gamepad's East or by Back: the main page and its camera view, and the mouse's cursor reaches Play.
        foreach (Action leave in new Action[] { () => TestSupport.Tap(pad.buttonEast), () => Click(Find<Button>(scene.optionsMenu, "Back")) })
        {
            Click(scene.optionsButton);
            Host.RunFrames(70);
            Assert.Equal(-7680f, menu.menuMove.localPosition.x, 1);
            Near(menu.cameraPositions[1], menu.transform.position);
            leave();
            Host.RunFrames(70);
            Assert.Equal(-3840f, menu.menuMove.localPosition.x, 1);
            Near(menu.cameraPositions[0], menu.transform.position);
            // Moves the menu cursor onto Play using the cursor's sensitivity, so Play must then be
            // hovered.
            TestSupport.Point(scene.menuCursor.transform, scene.playButton.transform.position, scene.menuCursor.sensitivity);
            Assert.True(scene.playButton.Hovered);
        }
        // The Quit button raises Application.quitting.
        Assert.True(Quits(() => Click(scene.quitButton)));
    }

    /// <summary>
    /// The loading screen slides out of view and is gone within 70 frames; Play then starts exactly
    /// one player with the default sensitivities.
    /// </summary>
    [Fact]
    public void LoadingSlidesAwayAndPlaySpawnsOnePlayer()
    {
        GameScene scene = Loaded();
        RectTransform loading = scene.startMenu.loadingObject;
        Host.RunFrames(30);
        // Part way through: between -100 and -2060 after 30 frames.
        Assert.True(loading && loading.anchoredPosition.y < -100f && loading.anchoredPosition.y > -2060f);
        Host.RunFrames(40);
        // Destroyed by 70 frames, so Unity's bool conversion is false.
        Assert.False(loading);
        // The mouse puts the menu's cursor on Play; the start menu and its cursor go with the game's start, so a left click in the game presses nothing.
        TestSupport.Point(scene.menuCursor.transform, scene.playButton.transform.position, scene.menuCursor.sensitivity);
        Transform player = scene.StartGame();
        TestSupport.Tap(Mouse.current.leftButton);

        // Exactly one player, so the left click after the start did not press Play again.
        Assert.Equal(new[] { player }, FloatingWorldOrigin.players);
        Assert.True(player.gameObject.activeInHierarchy);
        Assert.True(scene.startMenu.camera == null && scene.menuCursor == null);
        PlayerInteract interact = player.GetComponent<PlayerInteract>();
        Assert.Equal(0.7f, interact.cursorSensitivity, 4);
        Assert.Equal(1f, interact.objectRotationSensitivity, 4);
        Host.Press(Keys.wKey);
        // W alone gives straight forward, (0, 1).
        Assert.Equal(new Vector2(0f, 1f), interact.input.Movement);
        Host.Release(Keys.wKey);
    }

    /// <summary>
    /// Space, a gamepad's South and a second gamepad's West each join one player in turn; stick
    /// moves and Start join nobody.
    /// </summary>
    [Fact]
    public void ThreePlayersPairIntoSplitScreen()
    {
        GameScene scene = Loaded();
        StartMenu menu = scene.startMenu;
        Gamepad pad = Host.AddGamepad();
        Click(scene.threePlayersButton);
        Host.RunFrames(2);
        TestSupport.Tap(Keys.spaceKey);
        TestSupport.Tap(Mouse.current.leftButton);
        Host.SetValue(pad.leftStick, new Vector2(0f, 1f));
        Host.SetValue(pad.leftStick, Vector2.zero);
        TestSupport.Tap(pad.start);
        // Space, the mouse click, the stick and Start have left one player.
        Assert.Single(FloatingWorldOrigin.players);
        TestSupport.Tap(pad.buttonSouth);
        Gamepad pad2 = Host.AddGamepad();
        TestSupport.Tap(pad2.buttonWest);
        TestSupport.Tap(pad2.buttonWest);

        PlayerInteract[] players = FloatingWorldOrigin.playerInteracts.ToArray();
        Assert.Equal(new[] { "Mouse & Keyboard", "Gamepad", "Gamepad1" }, menu.playerSelectText.Select(t => t.text));
        // The first player holds the keyboard and the mouse.
        Assert.Equal(new[] { "Keyboard", "Mouse" }, players[0].input.controls.devices.Value.Select(d => d.name));
        Assert.Equal(new[] { false, true, true }, players.Select(p => p.input.gamepad));
        // Two players share the left 0.65 of the screen, one above the other; the third has the
        // right 0.35 at full height.
        Assert.Equal(new[] { "0 0.5 0.65 0.5", "0 0 0.65 0.5", "0.65 0 0.35 1" }, players.Select(p => p.playerLook.camera.rect).Select(r => $"{r.x:0.##} {r.y:0.##} {r.width:0.##} {r.height:0.##}"));
        // Listening for unpaired devices has stopped.
        Assert.Equal(0, InputUser.listenForUnpairedDeviceActivity);

        Host.RunFrames(70);
        Assert.True(menu.camera == null);
        for (int i = 0; i < 3; i++)
        {
            Assert.True(players[i].gameObject.activeInHierarchy);
            // Each player's screen centre is within 0.5 of its player select button.
            Near(players[i].ScreenCenter, menu.playerSelectButtonTransforms[i].anchoredPosition, 0.5f);
            Assert.Equal(0.7f, players[i].cursorSensitivity, 4);
        }
        Host.SetValue(pad.rightStick, new Vector2(0.5f, 1f));
        // The stick gives 2250 units a second scaled by the frame time: at 1/60 s, (0.5, 1) gives
        // (18.75, 37.5).
        Assert.Equal(new Vector2(0.5f, 1f) * 2250f * Time.deltaTime, players[1].input.MouseDelta);
        // Only the gamepad's owner receives the stick.
        Assert.Equal(Vector2.zero, players[2].input.MouseDelta);

        // Full right stick: a second turns player 2's camera 90 degrees; a third of one moves the crosshair (left trigger held), then the pause menu's cursor.
        PlayerInteract p = players[1];
        // Centres the stick, reads, holds it full right for the given frames and returns how far
        // the value moved.
        float Push(int frames, Func<float> read)
        {
            Host.SetValue(pad.rightStick, Vector2.zero);
            float from = read();
            Host.SetValue(pad.rightStick, new Vector2(1f, 0f));
            Host.RunFrames(frames);
            return read() - from;
        }
        // 60 frames, one second, turn the camera 90 degrees; Repeat folds a wrap past 360 back.
        Assert.Equal(90f, Mathf.Repeat(Push(60, () => p.playerLook.transform.eulerAngles.y), 360f), 1);
        Host.Press(pad.leftTrigger);
        // A third of a second moves the crosshair 745.5 units, 2236.5 a second.
        Assert.Equal(745.5f, Push(20, () => p.crosshair.localPosition.x), 1);
        Host.Release(pad.leftTrigger);
        TestSupport.Tap(pad.start);
        // With the pause menu open, the same push moves that player's menu cursor 525 units, 1575
        // a second.
        Assert.Equal(525f, Push(20, () => p.cursor.transform.localPosition.x), 1);
        TestSupport.Tap(pad.start);

        // Each player's menu key opens its own menu; the pause canvas closes with its opener's menu and frees everyone.
        TestSupport.Tap(Keys.escapeKey);
        TestSupport.Tap(pad.start);
        Assert.True(scene.pauseMenu.gameObject.activeSelf);
        TestSupport.Tap(pad.start);
        Assert.True(scene.pauseMenu.gameObject.activeSelf);
        TestSupport.Tap(Keys.escapeKey);
        // Only the opener's Escape closes it, and no player keeps any lock request.
        Assert.False(scene.pauseMenu.gameObject.activeSelf);
        Assert.All(players, p => Assert.Equal(0, p.InteractionLockRequests + p.playerLook.RotationLockRequests + p.playerLook.ZoomLockRequests));
        TestSupport.Tap(pad.start);
        Click(Find<Button>(players[1].GetComponent<MenuController>().menuMove, "Die"));
        // Die from player 2's menu shows only player 2's death canvas.
        Assert.Equal(new[] { false, true, false }, players.Select(p => p.GetComponent<PlayerDeath>().deathCanvas.activeSelf));
    }

    /// <summary>
    /// Escape or Back in the play menu removes the player who joined, and a later join makes a new
    /// one.
    /// </summary>
    [Fact]
    public void EscapeAndBackUndoPairing()
    {
        GameScene scene = Loaded();
        Click(scene.twoPlayersButton);
        Host.RunFrames(2);
        TestSupport.Tap(Keys.escapeKey);
        Assert.True(FloatingWorldOrigin.origin);
        // With nobody joined, Escape leaves the floating origin as the only entry in the players
        // list.
        Assert.Equal(new[] { FloatingWorldOrigin.origin }, FloatingWorldOrigin.players);

        // A joined player waits for the others (its menu key opens nothing); its devices join again after Escape and after Back.
        Click(scene.twoPlayersButton);
        Host.RunFrames(2);
        TestSupport.Tap(Keys.spaceKey);
        // The joined player's parent object, checked after Escape for destruction.
        GameObject joined = FloatingWorldOrigin.players[0].parent.gameObject;
        TestSupport.Tap(Keys.escapeKey);
        Assert.False(joined);
        // The joined player's menu key opened no pause menu.
        Assert.False(scene.pauseMenu.gameObject.activeSelf);
        Assert.Equal(new[] { FloatingWorldOrigin.origin }, FloatingWorldOrigin.players);
        Assert.Equal(0, InputUser.listenForUnpairedDeviceActivity);

        Click(scene.twoPlayersButton);
        Host.RunFrames(2);
        TestSupport.Tap(Keys.spaceKey);
        joined = FloatingWorldOrigin.players[0].parent.gameObject;
        Click(scene.backButton);
        Host.RunFrames(1);
        Assert.False(joined);
        Assert.Equal(new[] { FloatingWorldOrigin.origin }, FloatingWorldOrigin.players);
        Assert.Equal(0, InputUser.listenForUnpairedDeviceActivity);

        Click(scene.twoPlayersButton);
        Host.RunFrames(2);
        TestSupport.Tap(Keys.spaceKey);
        // Joining after Back gives a new player rather than the origin.
        Assert.NotSame(FloatingWorldOrigin.origin, FloatingWorldOrigin.players[0]);
    }

    /// <summary>
    /// Each play menu index is one 2160-unit page along y, and Escape brings the start menu back to
    /// its first page.
    /// </summary>
    [Fact]
    public void MovingMenuSlidesToItsIndex()
    {
        GameScene scene = Loaded();
        MovingMenu playMenu = scene.startMenu.playMenu;
        Click(scene.twoPlayersButton);
        playMenu.SetMenuIndex(-1);
        Host.RunFrames(60);
        // Index -1 puts the menu at -2160.
        Assert.Equal(-2160f, playMenu.menu.localPosition.y, 1);
        TestSupport.Tap(Keys.escapeKey);
        Host.RunFrames(60);
        Assert.Equal(0f, scene.startMenu.menuMove.localPosition.x, 1);
        Assert.Equal(1, InputUser.listenForUnpairedDeviceActivity);

        // From -1 up by 2 gives index 1, that is 2160.
        playMenu.IncreaseMenuIndex(2);
        Host.RunFrames(60);
        Assert.Equal(2160f, playMenu.menu.localPosition.y, 1);
    }

    /// <summary>
    /// Escape opens the pause menu at 3840 with locks on and a free cursor; Escape steps back from
    /// the options; Resume, or Escape twice, closes everything and releases the locks.
    /// </summary>
    [Fact]
    public void MenuKeyOpensStepsBackAndCloses()
    {
        PlayerInteract player = Play(out GameScene scene);
        MenuController menu = player.GetComponent<MenuController>();
        TestSupport.Tap(Keys.escapeKey);
        Host.RunFrames(120);
        Assert.True(menu.menu.activeSelf && menu.title.gameObject.activeSelf);
        Assert.Equal(3840f, menu.menuMove.localPosition.x, 1);
        // The menu asks for rotation and interaction locks.
        Assert.True(player.playerLook.RotationLockRequests > 0 && player.InteractionLockRequests > 0);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        Click(Find<Button>(menu.menuMove, "Options"));
        Host.RunFrames(120);
        Assert.Equal(7680f, menu.menuMove.localPosition.x, 1);
        TestSupport.Tap(Keys.escapeKey);
        Host.RunFrames(120);
        Assert.Equal(3840f, menu.menuMove.localPosition.x, 1);
        // Options on the pause canvas are opened so that Resume has to close them too.
        Click(Find<Button>(scene.pauseMenu, "Options"));
        Click(Find<Button>(menu.menuMove, "Resume"));
        Host.RunFrames(120);
        Assert.False(menu.menu.activeSelf || menu.title.gameObject.activeSelf || scene.pauseMenu.gameObject.activeSelf || scene.pauseOptions.gameObject.activeInHierarchy);
        Assert.Equal(0, player.playerLook.RotationLockRequests + player.InteractionLockRequests + player.playerLook.ZoomLockRequests);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        TestSupport.Tap(Keys.escapeKey);
        Click(Find<Button>(menu.menuMove, "Options"));
        // Three Escapes without frames between them: the options are left, then the menu closes.
        TestSupport.Tap(Keys.escapeKey);
        TestSupport.Tap(Keys.escapeKey);
        Host.RunFrames(120);
        Assert.False(menu.menu.activeSelf || scene.pauseMenu.gameObject.activeSelf);
        Assert.Equal(0, player.playerLook.RotationLockRequests + player.InteractionLockRequests + player.playerLook.ZoomLockRequests);
    }

    /// <summary>
    /// The labels follow the order of InputBindings; after clicking a rebind button the next key
    /// becomes its binding.
    /// </summary>
    [Fact]
    public void RebindButtonTakesTheNextKey()
    {
        PlayerInteract player = Play(out GameScene scene);
        MenuController menu = player.GetComponent<MenuController>();
        TestSupport.Tap(Keys.escapeKey);
        Click(Find<Button>(menu.menuMove, "Options"));
        RebindButton[] rebinds = menu.optionsSubMenus.GetComponentsInChildren<RebindButton>();
        // Each label has a leading space, and mouse buttons use InputManager's names.
        Assert.Equal(new[] { " W", " SPACE", " LEFTSHIFT", " " + InputManager.leftMouse, " " + InputManager.rightMouse, " E", " R", " " + InputManager.middleMouse }, rebinds.Select(r => r.text.text));

        RebindButton jump = rebinds[(int)RebindButton.InputBindings.Jump];
        int jumps = 0;
        player.input.JumpPressed += () => jumps++;
        Click(jump);
        TestSupport.Tap(Keys.altKey);
        Assert.Equal(" ALT", jump.text.text);
        Assert.Equal(" ALT", menu.GetInputKeybind(RebindButton.InputBindings.Jump));
        TestSupport.Tap(Keys.altKey);
        TestSupport.Tap(Keys.spaceKey);
        // Over the two Alt taps and the Space tap, exactly one jump is counted.
        Assert.Equal(1, jumps);
    }

    /// <summary>
    /// Slider values reach the player; Escape cancels a pending rebind; a mouse button can be
    /// bound; unknown bindings throw; Quit, Die and LoadScene behave as named.
    /// </summary>
    [Fact]
    public void MenuRules()
    {
        PlayerInteract player = Play(out GameScene scene);
        MenuController menu = player.GetComponent<MenuController>();
        TestSupport.Tap(Keys.escapeKey);
        Click(Find<Button>(menu.menuMove, "Options"));
        TestSupport.Slide(Find<EasySlider>(menu.optionsSubMenus, "Look Sensitivity"), 10f);
        TestSupport.Slide(Find<EasySlider>(menu.optionsSubMenus, "Zoom Sensitivity"), 4f);
        // Look slider 10 times 0.005 is 0.05.
        Assert.Equal(0.05f, player.playerLook.lookSensitivity, 5);
        Assert.Equal(4f, player.playerLook.zoomSensitivity, 4);
        RebindButton sprint = menu.optionsSubMenus.GetComponentsInChildren<RebindButton>()[(int)RebindButton.InputBindings.Sprint];
        Click(sprint);
        // Movement is disabled while the rebind waits for a key.
        Assert.False(player.input.controls.Player.Movement.enabled);
        TestSupport.Tap(Keys.escapeKey);
        // Escape cancels: the label keeps LEFTSHIFT and the menu stays open.
        Assert.Equal(" LEFTSHIFT", sprint.text.text);
        Assert.True(menu.menu.activeSelf);
        Host.Press(Keys.wKey);
        Assert.Equal(new Vector2(0f, 1f), player.input.Movement);
        Host.Release(Keys.wKey);

        Click(sprint);
        TestSupport.Tap(Mouse.current.rightButton);
        Assert.Equal(" " + InputManager.rightMouse, sprint.text.text);
        Host.Press(Mouse.current.rightButton);
        // Sprint now reads the right mouse button.
        Assert.True(player.input.controls.Player.Sprint.ReadValue<float>() > 0.5f);
        Host.Release(Mouse.current.rightButton);
        // Binding 99 is outside InputBindings: both calls throw.
        Assert.ThrowsAny<Exception>(() => menu.RemapInput((RebindButton.InputBindings)99, null));
        Assert.ThrowsAny<Exception>(() => menu.GetInputKeybind((RebindButton.InputBindings)99));
        // Jump is enabled again after the rebinds.
        Assert.True(player.input.controls.Player.Jump.enabled);

        Assert.True(Quits(() => Click(Find<Button>(menu.menuMove, "Quit To Desktop"))));
        Click(Find<Button>(menu.menuMove, "Die"));
        Host.RunFrames(2);
        Assert.False(menu.menu.activeSelf);
        Assert.True(player.GetComponent<PlayerDeath>().deathCanvas.activeSelf);
        // Loads build index 3 and makes it the active scene.
        MenuController.LoadScene(3);
        Assert.Equal(3, SceneManager.GetActiveScene().buildIndex);
    }

    /// <summary>
    /// Options opened from the pause canvas reach the player when the canvas closes, and the
    /// options read their values back from the player when they open again.
    /// </summary>
    [Fact]
    public void OptionsReachThePlayerOnClose()
    {
        PlayerInteract player = Play(out GameScene scene);
        OptionsMenu o = scene.pauseOptions;
        // Opened from the pause canvas, the options close with it (here by Escape) and hand their values to the player.
        TestSupport.Tap(Keys.escapeKey);
        Click(Find<Button>(scene.pauseMenu, "Options"));
        // Slider values map to 1, 0.25, 3, 3 and scale 2, as checked below.
        TestSupport.Slide(o.cursorSensitivitySliders[0], 20f);
        TestSupport.Slide(o.lookSensitivitySliders[0], 50f);
        TestSupport.Slide(o.zoomSensitivitySliders[0], 25f);
        TestSupport.Slide(o.objectRotationSensitivitySliders[0], 100f);
        TestSupport.Slide(o.cursorSizeSliders[0], 2f / 7f);
        ColorPicker inner = o.cursorColorInnerPickers[0];
        // Hue 1/3 with x and y both at 1 gives full green, as checked below.
        TestSupport.Slide(inner.hueSlider, 1f / 3f);
        TestSupport.Slide(inner, 1f);
        TestSupport.SlideY(inner, 1f);
        TestSupport.Tap(Keys.escapeKey);

        Assert.False(o.gameObject.activeInHierarchy);
        Assert.Equal(new[] { 1f, 0.25f, 3f, 3f }, new[] { player.cursorSensitivity, player.playerLook.lookSensitivity, player.playerLook.zoomSensitivity, player.objectRotationSensitivity }.Select(v => (float)Math.Round(v, 4)));
        Near(Vector3.one * 2f, player.crosshair.localScale);
        Assert.Equal("RGBA(0.000, 1.000, 0.000, 1.000)", player.crosshair.GetChild(0).GetComponent<RectOutline>().color.ToString());

        // Set directly, so the reopened options must read it from the player: 0.1 / 0.005 = 20.
        player.playerLook.lookSensitivity = 0.1f;
        TestSupport.Tap(Keys.escapeKey);
        // The mouse takes the opener's cursor onto the pause canvas's Options: its press opens the options and sets none of them.
        Host.RunFrames(60);
        TestSupport.Point(player.cursor.transform, Find<Button>(scene.pauseMenu, "Options").transform.position, player.cursorSensitivity);
        TestSupport.Tap(Mouse.current.leftButton);
        Assert.True(o.gameObject.activeInHierarchy);
        Near(Vector3.one * 2f, o.cursorSizePreviews[0].localScale);
        Assert.Equal(20f, o.lookSensitivitySliders[0].Value, 3);
        Assert.Equal(20f, o.cursorSensitivitySliders[0].Value, 3);
        // The pause menu's opener takes its cursor into the options: pressed at a slider's centre, it sets it to 50.
        TestSupport.Point(player.cursor.transform, o.zoomSensitivitySliders[0].transform.position, player.cursorSensitivity);
        TestSupport.Tap(Mouse.current.leftButton);
        // Pressed at its centre, the slider reads 50.
        Assert.Equal(50f, o.zoomSensitivitySliders[0].Value, 0);

        // Rope quality: every rope is set up again (a tether from its host end).
        GameObject parts = UnityEngine.Object.Instantiate(scene.partSpawnerPrefab, FloatingWorldOrigin.origin);
        Host.RunFrames(1);
        VertletRope[] ropes = { player.GetComponent<GrapplingHook>().rope, parts.GetComponentInChildren<Harpoon>().rope, Find<Tether>(parts.transform, "Attached Tether").rope, Find<Tether>(parts.transform, "Connection Tether").rope };
        EasySlider quality = Find<EasySlider>(o, "Rope Quality");
        TestSupport.Slide(quality, 2f);
        // Quality 2 gives 40, 40 and 24, quality 0.5 gives 10, 10 and 6; the connection tether
        // stays at 12 either way.
        Assert.Equal(new[] { 40, 40, 24, 12 }, ropes.Select(r => r.segments));
        TestSupport.Slide(quality, 0.5f);
        Assert.Equal(new[] { 10, 10, 6, 12 }, ropes.Select(r => r.segments));
    }

    /// <summary>
    /// Player tabs, per-player values, cloud, time and screen settings, and the menu cursor
    /// following player 1's cursor sensitivity.
    /// </summary>
    [Fact]
    public void OptionsRules()
    {
        GameScene scene = Loaded();
        OptionsMenu o = scene.optionsMenu;
        OptionsMenu.PlayerControls[] c = OptionsMenu.playerControls;
        Assert.All(c, p => Assert.Equal(new[] { 0.04f, 2f, 1f }, new[] { p.lookSensitivity, p.zoomSensitivity, p.cursorSize }.Select(v => (float)Math.Round(v, 4))));
        // 14 times 0.05 is the 0.7 default.
        Assert.Equal(14f, o.cursorSensitivitySliders[0].Value, 3);

        Click(o.playerButtons[1]);
        Host.RunFrames(120);
        Assert.Equal(new[] { false, true, false }, o.playerButtons.Select(b => b.Hovered));
        // Only the chosen player's controls sit at x = 0; the others sit one page away at 3840.
        Assert.Equal(new[] { 3840f, 0f, 3840f }, o.controls.Select(r => (float)Math.Round(r.anchoredPosition.x)));
        TestSupport.Slide(o.cursorSensitivitySliders[1], 50f);
        TestSupport.Slide(o.cursorSizeSliders[1], 0.5f);
        ColorPicker outer = o.cursorColorOuterPickers[1];
        TestSupport.Slide(outer, 1f);
        TestSupport.SlideY(outer, 0.5f);
        // With x at 1 and y at 0.5 the outer colour is half-bright red.
        Assert.Equal("RGBA(0.500, 0.000, 0.000, 0.860)", c[1].cursorColorOuter.ToString());
        // Size 0.5 times 7 is 3.5.
        Near(Vector3.one * 3.5f, o.cursorSizePreviews[1].localScale);
        Assert.StartsWith("Cursor/Crosshair Color", o.infoText.text);
        Click(o.playerButtons[0]);
        Click(o.playerButtons[0]);
        // Switching tabs keeps each player's value: 50 gives 2.5 for player 2, while player 1
        // keeps 0.7.
        Assert.Equal(2.5f, c[1].cursorSensitivity, 4);
        Assert.Equal(0.7f, c[0].cursorSensitivity, 4);

        EasySlider Slider(string name) => Find<EasySlider>(o, name);
        TestSupport.Slide(Slider("Cloud Quality Lower"), 0.5f);
        TestSupport.Slide(Slider("Cloud Quality Upper"), 0.75f);
        Assert.StartsWith("Cloud Quality", o.infoText.text);
        TestSupport.Slide(Slider("Time Of Day"), 0.25f);
        Assert.Equal(new[] { 0.5f, 0.75f, 9f }, new[] { scene.clouds.PhysicsCloudPass.resolution, scene.clouds.LayeredCloudPass.resolution, scene.sky.hour }.Select(v => (float)Math.Round(v, 4)));

        // Fullscreen first, so the Windowed button's change can be seen.
        Screen.SetResolution(1280, 720, FullScreenMode.FullScreenWindow);
        Click(Find<Button>(o, "Windowed"));
        Assert.StartsWith("Screen Mode", o.infoText.text);
        Click(Find<Button>(o, "1920x1080"));
        Assert.Equal((1920, 1080, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
        Assert.StartsWith("Resolution", o.infoText.text);
        Click(Find<Button>(o, "Default Resolution"));
        // Default Resolution keeps the windowed mode.
        Assert.Equal((2560, 1440, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));

        TestSupport.Slide(o.cursorSizeSliders[0], 0.25f);
        Click(Find<Button>(o, "Back"));
        // Applied on Back: size 0.25 gives scale 1.75.
        Assert.Equal(Vector3.one * 1.75f, scene.menuCursor.transform.localScale);
        Assert.Equal(c[0].cursorColorInner, scene.menuCursor.transform.GetChild(0).GetComponent<RectOutline>().color);

        // The menu cursor moves at player 1's cursor sensitivity: 0.7, then 2 once it has opened the options, pressed
        // that slider at its centre (50), dragged it 80 units left (40) and pressed Back.
        Transform cursor = scene.menuCursor.transform;
        // Moves the mouse for one frame and returns how far the cursor went along x.
        float Move(Vector2 delta)
        {
            float from = cursor.localPosition.x;
            Host.SetValue(Mouse.current.delta, delta);
            Host.RunFrames(1);
            Host.SetValue(Mouse.current.delta, Vector2.zero);
            return cursor.localPosition.x - from;
        }
        void Press(Component widget)
        {
            // Let go first so the next press counts as new; the button stays held for the frame
            // that follows.
            Host.Release(Mouse.current.leftButton);
            TestSupport.Point(cursor, widget.transform.position, scene.menuCursor.sensitivity);
            Host.Press(Mouse.current.leftButton);
            Host.RunFrames(1);
        }
        // 100 times 0.7 is 70.
        Assert.Equal(70f, Move(new Vector2(100f, 0f)), 3);
        Press(scene.optionsButton);
        Host.RunFrames(120);
        Press(o.cursorSensitivitySliders[0]);
        // The centre gives 50, that is 2.5.
        Assert.Equal(2.5f, c[0].cursorSensitivity, 4);
        // Mouse delta of -80 / 0.7 moves the cursor 80 units left, dragging the slider from 50 to
        // 40, that is 2.
        Move(new Vector2(-80f / 0.7f, 0f));
        Assert.Equal(2f, c[0].cursorSensitivity, 3);
        Press(Find<Button>(o, "Back"));
        Host.Release(Mouse.current.leftButton);
        // 100 times 2 is 200.
        Assert.Equal(200f, Move(new Vector2(100f, 0f)), 1);
    }

    /// <summary>
    /// States, events and keybind names of the input manager, with every public Action field logged
    /// by name.
    /// </summary>
    [Fact]
    public void InputManagerStatesAndEvents()
    {
        InputManager input = Play(out GameScene scene).input;
        string log = "";
        // Adds a logger to each public Action field, so the log lists event names in the order
        // they fire.
        foreach (FieldInfo f in typeof(InputManager).GetFields().Where(f => f.FieldType == typeof(Action)))
            f.SetValue(input, Delegate.Combine((Action)f.GetValue(input), (Action)(() => log += f.Name + " ")));

        Host.Press(Keys.wKey);
        Host.Press(Keys.dKey);
        // W and D together give a normalised diagonal.
        Assert.Equal(new Vector2(1f, 1f).normalized, input.Movement);
        Host.Release(Keys.wKey);
        Host.Release(Keys.dKey);
        Host.SetValue(Mouse.current.delta, new Vector2(3f, 4f));
        Host.SetValue(Mouse.current.scroll, new Vector2(0f, 120f));
        Host.SetValue(Mouse.current.position, new Vector2(100f, 200f));
        // The mouse's delta, scroll and position are read back in the same frame.
        Assert.Equal((new Vector2(3f, 4f), new Vector2(3f, 4f), new Vector2(0f, 120f), new Vector2(100f, 200f)), (input.MouseDelta, input.RotateDelta, input.ScrollDelta, input.CursorPosition));
        Host.SetValue(Mouse.current.delta, Vector2.zero);
        Host.SetValue(Mouse.current.scroll, Vector2.zero);
        Host.SetValue(Host.AddGamepad().rightStick, new Vector2(0f, 1f)); // a rate per second: this frame's share
        // The stick's 2250 units a second scaled by this frame's time.
        Assert.Equal(new Vector2(0f, 2250f) * Time.deltaTime, input.MouseDelta);
        log = "";

        var buttons = new[] { Keys.eKey, Keys.rKey, Keys.spaceKey, Mouse.current.middleButton, Mouse.current.leftButton, Mouse.current.rightButton, Keys.fKey, Keys.qKey, Keys.leftShiftKey };
        // Seven held states; F and Q have none.
        Func<bool[]> held = () => new[] { input.PrimaryInteract, input.SecondaryInteract, input.Jump, input.PrimaryAction, input.SecondaryAction, input.TertiaryAction, input.Sprint };
        Array.ForEach(buttons, Host.Press);
        Assert.DoesNotContain(false, held());
        Array.ForEach(buttons, Host.Release);
        Assert.DoesNotContain(true, held());
        // Presses fire in button order, with Middle raising ScrollAction, Q DropPressed and Shift
        // no event; releases fire only for R, Left, Right and F.
        Assert.Equal("PrimaryInteractPressed SecondaryInteractPressed JumpPressed ScrollAction PrimaryActionPressed SecondaryActionPressed TertiaryActionPressed DropPressed "
            + "SecondaryInteractReleased PrimaryActionReleased SecondaryActionReleased TertiaryActionReleased ", log);

        // Control names map to InputManager's mouse labels.
        Assert.Equal(new[] { " " + InputManager.forwardMouse, " " + InputManager.backMouse }, new[] { "forwardButton", "backButton" }.Select(InputManager.FormatKeybindString));
    }

    /// <summary>
    /// A gamepad stick moves the menu cursor onto Play; a left mouse press then clicks it and
    /// starts a player.
    /// </summary>
    [Fact]
    public void MenuCursorPressesTheButtonUnderIt()
    {
        GameScene scene = Loaded();
        // Sixty frames for the loading screen to leave.
        Host.RunFrames(60);
        Gamepad pad = Host.AddGamepad();
        Host.SetValue(pad.rightStick, new Vector2(0f, 1f)); // 2250 units a second: 412.5 up in 11 frames
        Host.RunFrames(11);
        Host.SetValue(pad.rightStick, Vector2.zero);
        Host.RunFrames(60);
        Assert.True(scene.playButton.Hovered);
        Assert.False(scene.twoPlayersButton.Hovered);
        // The outline has eased to the hover thickness.
        Assert.Equal(scene.playButton.hoverThickness, scene.playButton.outline.thickness, 3);

        Host.Press(Mouse.current.leftButton);
        Host.RunFrames(1);
        Assert.True(scene.playButton.Clicked);
        Assert.True(FloatingWorldOrigin.players[0].GetComponent<PlayerInteract>());
        Host.Release(Mouse.current.leftButton);
        Host.RunFrames(1);
        // Once the game has started, the Play button is destroyed.
        Assert.False(scene.playButton);
    }

    /// <summary>
    /// Button thickness easing and ignored events, slider clamping and random values, a colour
    /// picker's silent setter, and the ease functions.
    /// </summary>
    [Fact]
    public void PigeonWidgetRules()
    {
        // Built without waiting for loading; the widgets do not need it.
        GameScene scene = GameScene.Build();
        OutlineThicknessButton button = scene.quitButton;
        int clicks = 0;
        button.OnClickDown.AddListener(() => clicks++);
        Host.RunFrames(1);
        Send(button, PointerEventType.Enter);
        Send(button, PointerEventType.Down);
        Host.RunFrames(30);
        // Held down, the outline eases to the click thickness within 30 frames.
        Assert.Equal(button.clickThickness, button.outline.thickness, 3);
        Send(button, PointerEventType.Up);
        Send(button, PointerEventType.Exit);
        Host.RunFrames(30);
        Assert.Equal(button.thickness, button.outline.thickness, 3);
        button.ignoreEvents = true;
        Send(button, PointerEventType.Enter);
        Send(button, PointerEventType.Down);
        Assert.False(button.Hovered || button.Clicked);
        // Ignored events leave the button unhovered and unclicked, and the count stays at the
        // first press.
        Assert.Equal(1, clicks);

        EasySlider slider = Find<EasySlider>(scene.optionsMenu, "Rope Quality");
        float heard = 0f;
        slider.OnValueChanged.AddListener(v => heard = v);
        TestSupport.Slide(slider, 5f);
        // Rope Quality runs from 0.25 to 2: 5 clamps to 2 and is reported to the listener.
        Assert.Equal((2f, 2f), (slider.Value, heard));
        TestSupport.Slide(slider, -1f);
        Assert.Equal(0.25f, heard);
        for (int i = 0; i < 50; i++)
        {
            // Random values stay inside the slider's range; RandomInt stays within 1 to 2.
            Assert.InRange(slider.RandomFloat(), 0.25f, 2f);
            Assert.InRange(slider.RandomInt(), 1, 2);
        }

        ColorPicker picker = scene.optionsMenu.cursorColorInnerPickers[2];
        picker.OnValueChanged.AddListener(v => heard = -1f);
        TestSupport.Slide(picker.hueSlider, 2f / 3f);
        TestSupport.Slide(picker, 0.5f);
        heard = 0f;
        picker.ValueY = 3f; // setting a value is silent: only a user's drag tells the listeners
        // 3 clamps to 1, and the listener heard nothing.
        Assert.Equal((0f, 1f), (heard, picker.ValueY));
        // Hue 2/3 is blue; x 0.5 and y 1 give (0.5, 0.5, 1).
        Assert.Equal("RGBA(0.500, 0.500, 1.000, 1.000)", picker.GetColor().ToString());

        Func<float, float>[] eases = { EaseInQuadratic, EaseInOutQuadratic, EaseOutCubic, EaseInQuartic, EaseInOutQuartic, EaseOutQuintic, EaseInOutQuintic, EaseInOutExponential, EaseOutElastic };
        // Values at 0.25: 0.25² = 0.0625, 0.25⁴ = 0.00390625, 1 - 0.75³ = 0.578125, 1 - 0.75⁵ ≈
        // 0.7627.
        float[] quarter = { 0.0625f, 0.125f, 0.578125f, 0.00390625f, 0.03125f, 0.7626953f, 0.015625f, 0.015625f, 0.9116117f };
        for (int i = 0; i < eases.Length; i++)
        {
            Assert.Equal(0f, eases[i](0f), 5);
            Assert.Equal(1f, eases[i](1f), 5);
            Assert.Equal(quarter[i], eases[i](0.25f), 5);
            // The in-out functions are symmetric: f(0.75) = 1 - f(0.25).
            if (i == 1 || i == 4 || i == 6 || i == 7)
                Assert.Equal(1f - quarter[i], eases[i](0.75f), 5);
        }
    }
}
