/*
 * Drives the player's movement, camera, interaction, death, respawn and grappling-hook components
 * through simulated keyboard and mouse input, then checks their state. Each test calls Start
 * first, which builds the game scene and fills the shared fields that Settle, Part and the
 * assertions read. The input helpers set a control's value or press a button, advance frames
 * through Host, then clear the input, so each step's effect is settled before the next assertion.
 * Positions are worked out relative to the stored stand point `at`, and extra colliders are built
 * with Box under the floating world origin.
 */
using System.Linq;
using Pigeon;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using Xunit;
using static TestSupport;

public class PlayerTests
{
    GameScene scene;
    Transform player;
    PlayerMovement movement;
    PlayerInteract interact;
    PlayerLook look;
    GrapplingHook hook;
    /// <summary>
    /// The player's local position that Settle restores and that Box and Part offsets are measured
    /// from; Start sets it, 200 m higher when lifting.
    /// </summary>
    Vector3 at;
    /// <summary>
    /// spawner is created on the first Part call and reused by later calls; floor exists only after
    /// a lifted Start or when a test builds its own.
    /// </summary>
    GameObject floor, spawner;

    // The example's game, started with Play; with lift the player stands on a floor high above the island, clear of its trees.
    void Start(bool lift = true)
    {
        scene = GameScene.Build();
        player = scene.StartGame();
        movement = player.GetComponent<PlayerMovement>();
        interact = player.GetComponent<PlayerInteract>();
        hook = player.GetComponent<GrapplingHook>();
        look = interact.playerLook;
        at = player.localPosition;
        if (lift)
        {
            at += Vector3.up * 200f;
            player.localPosition = at;
            // The box's centre is 1.5 m below and its height is 1 m, so its top face sits 1 m
            // under `at`.
            floor = Box(at + Vector3.down * 1.5f, new Vector3(40f, 1f, 40f));
        }
        // Runs 30 frames so the player lands and the components finish their first updates before
        // any input is sent.
        Host.RunFrames(30);
    }

    void Settle()
    {
        // Puts the player back at `at` and zeroes its velocity, so each phase of a test starts at
        // rest; two frames let physics take in the reset.
        player.localPosition = at;
        movement.Rigidbody.velocity = Vector3.zero;
        Host.RunFrames(2);
    }

    static GameObject Box(Vector3 position, Vector3 size)
    {
        GameObject go = new GameObject("Box");
        // Parenting under FloatingWorldOrigin.origin and setting localPosition puts boxes in the
        // same local frame that `at` is measured in.
        go.transform.SetParent(FloatingWorldOrigin.origin);
        go.transform.localPosition = position;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // The part spawner (as PlayerDeath spawns it), placed so that the part at local x is 4 m straight ahead.
    T Part<T>(float x) where T : Component
    {
        // The `!spawner` check is false after Object.Destroy as well, so a destroyed spawner is
        // instantiated again.
        if (!spawner)
            spawner = Object.Instantiate(scene.partSpawnerPrefab, FloatingWorldOrigin.origin);
        // The offset is negated in x so the child at local x lands at at.x; for example
        // Part(-2.5f) moves the spawner to at.x + 2.5, putting a child at local x -2.5 at at.x, 4
        // m ahead in z.
        spawner.transform.localPosition = at + new Vector3(-x, -0.5f, 4f);
        // Two frames let the moved spawner's colliders and the player's aim update before the
        // component is returned.
        Host.RunFrames(2);
        // Returns the first child with a component of type T, or null if there is none.
        return spawner.GetComponentInChildren<T>();
    }

    static void Nudge(Vector2Control control, Vector2 value, int frames = 1)
    {
        Host.SetValue(control, value);
        Host.RunFrames(frames);
        // The value is reset to zero and one more frame run, so a delta or scroll applies only for
        // the given number of frames.
        Host.SetValue(control, Vector2.zero);
        Host.RunFrames(1);
    }

    static void Hold(ButtonControl button, int frames)
    {
        Host.Press(button);
        Host.RunFrames(frames);
        // No frame runs after the release; the caller's next step is the first to see the button
        // up.
        Host.Release(button);
    }

    static Keyboard Keys => Keyboard.current;
    static Mouse Pointer => Mouse.current;
    /// <summary>
    /// A vector with no symmetry, used to compare rotations by where they send it rather than by
    /// quaternion components.
    /// </summary>
    static readonly Vector3 V = new Vector3(1f, 2f, 3f);

    /// <summary>
    /// Rope length is the gap count times the segment length; for example 16 segments of 0.5 m give
    /// 15 × 0.5 = 7.5 m.
    /// </summary>
    float RopeLength => hook.rope.SegmentLength * (hook.rope.segments - 1);

    /// <summary>
    /// Searches inactive buttons too and picks the first one with that name; First throws if none
    /// matches.
    /// </summary>
    static void Click(Transform root, string button) => Host.SendPointerEvent(root.GetComponentsInChildren<Button>(true).First(b => b.name == button).gameObject, PointerEventType.Down);

    [Fact]
    public void WalksAlongTheCameraYawAndSprints()
    {
        Start();
        // Dividing by lookSensitivity makes the applied yaw exactly 90°, so the camera faces +x
        // and the player turns to match.
        Nudge(Pointer.delta, new Vector2(90f / look.lookSensitivity, 0f));
        Host.RunFrames(90);
        Assert.Equal(90f, player.eulerAngles.y, 0);
        Vector3 start = player.localPosition;
        Hold(Keys.wKey, 30);
        // Facing +x, W drives the whole walk velocity into x: 6 m/s walking here and 10 m/s with
        // shift below.
        Assert.Equal(6f, movement.Rigidbody.velocity.x, 1);
        Assert.InRange(player.localPosition.x - start.x, 2f, 3.1f);
        Assert.Equal(start.z, player.localPosition.z, 1);
        Host.Press(Keys.wKey);
        Hold(Keys.leftShiftKey, 20);
        Assert.Equal(10f, movement.Rigidbody.velocity.x, 1);
        Host.Release(Keys.wKey);
        Host.RunFrames(30);
        // Within 30 frames of letting go, the player is grounded and stopped.
        Assert.True(movement.Grounded);
        Assert.Equal(0f, movement.Rigidbody.velocity.magnitude, 1);
    }

    [Fact]
    public void JumpsOnlyGroundedAndUnlocked_RidesAMovingBody()
    {
        Start();
        // The Rigidbody's built-in gravity is switched on only for the jump phase and off again
        // before Settle.
        movement.Rigidbody.useGravity = true;
        Tap(Keys.spaceKey);
        Assert.False(movement.Grounded);
        float up = movement.Rigidbody.velocity.y;
        Assert.InRange(up, 6f, 7f);
        // A second Space press while airborne adds no upward speed; the vertical velocity has only
        // fallen since the first jump.
        Tap(Keys.spaceKey);
        Assert.True(movement.Rigidbody.velocity.y < up);
        // Waits at most 200 frames for the player to come back down to its starting height.
        for (int i = 0; i < 200 && player.localPosition.y > at.y; i++)
            Host.RunFrames(1);
        Assert.True(player.localPosition.y <= at.y);
        movement.Rigidbody.useGravity = false;
        Settle();

        // Interaction locks are a counter; while it is above zero both jumping and walking are
        // ignored, so each increment needs a matching decrement.
        interact.InteractionLockRequests++;
        Tap(Keys.spaceKey);
        Hold(Keys.wKey, 20);
        Assert.Equal(Vector3.zero, movement.Rigidbody.velocity);
        Assert.True(movement.Grounded);
        interact.InteractionLockRequests--;

        // The floor is hidden so the only ground left is the moving deck, which the player must
        // ride.
        floor.SetActive(false);
        GameObject deck = Box(at + Vector3.down * 1.5f, new Vector3(10f, 1f, 10f));
        Rigidbody body = deck.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.velocity = new Vector3(3f, 0f, 0f);
        Host.RunFrames(60);
        Assert.Same(body, movement.LastConnectedRigidbody);
        Assert.Equal(3f, movement.velocityFromConnectedRigidbody.x, 2);
        Assert.Equal(3f, movement.Rigidbody.velocity.x, 1);
        // After 60 frames the player has moved with the deck, so their x positions agree to the
        // nearest metre.
        Assert.Equal(deck.transform.localPosition.x, player.localPosition.x, 0);
    }

    [Fact]
    public void MouseOrbitsWheelZoomsMiddleMouseResets()
    {
        Start();
        Assert.Equal(6f, look.distance, 1);
        // Positive scroll of 2 / zoomSensitivity moves the camera 2 m further out, from 6 m to 8
        // m.
        Nudge(Pointer.scroll, new Vector2(0f, 2f / look.zoomSensitivity));
        Host.RunFrames(120);
        Assert.Equal(8f, look.distance, 1);
        // A larger scroll held for 10 frames overshoots and is clamped at maxDistance; the middle
        // button then returns to 6 m.
        Nudge(Pointer.scroll, new Vector2(0f, 4f / look.zoomSensitivity), 10);
        Host.RunFrames(120);
        Assert.Equal(look.maxDistance, look.distance, 1);
        Tap(Pointer.middleButton);
        Host.RunFrames(120);
        Assert.Equal(6f, look.distance, 1);

        // Mouse x yaws the camera by 45° and negative mouse y pitches it down by 20°, giving Euler
        // angles (20, 45, 0).
        Nudge(Pointer.delta, new Vector2(45f, -20f) / look.lookSensitivity);
        Host.RunFrames(5);
        Assert.Equal(new Vector3(20f, 45f, 0f), look.transform.eulerAngles, new Approx(0.1f));
        Assert.Equal(6f, Vector3.Distance(look.transform.position, player.position), 1);
        // Pitch is clamped: a large downward drag stops at 60° and a large upward drag at 330°,
        // that is -30°.
        Nudge(Pointer.delta, new Vector2(0f, -200f) / look.lookSensitivity);
        Assert.Equal(60f, look.transform.eulerAngles.x, 1);
        Nudge(Pointer.delta, new Vector2(0f, 200f) / look.lookSensitivity);
        Assert.Equal(330f, look.transform.eulerAngles.x, 1);
    }

    [Fact]
    public void ObstructionPullsTheCameraIn_LocksStopRotationAndZoom()
    {
        Start();
        // The wall's near face is 3.9 m behind the player (centre 4 m, half-thickness 0.1 m), so
        // the camera pulls in to 3.9 m and stays on the player's side.
        GameObject wall = Box(at + new Vector3(0f, 0f, -4f), new Vector3(4f, 4f, 0.2f));
        Host.RunFrames(120);
        Assert.Equal(3.9f, look.distance, 1);
        Assert.True(look.transform.position.z > wall.transform.position.z);
        Object.Destroy(wall);
        Host.RunFrames(120);
        Assert.Equal(6f, look.distance, 1);

        // While the rotation and zoom lock counters are raised, mouse movement and scroll change
        // neither yaw nor distance.
        look.RotationLockRequests++;
        look.ZoomLockRequests++;
        Nudge(Pointer.delta, new Vector2(30f, 0f) / look.lookSensitivity);
        Nudge(Pointer.scroll, new Vector2(0f, 2f / look.zoomSensitivity));
        Host.RunFrames(60);
        Assert.Equal(0f, look.transform.eulerAngles.y, 1);
        Assert.Equal(6f, look.distance, 1);
        look.RotationLockRequests--;
        look.ZoomLockRequests--;
        Nudge(Pointer.delta, new Vector2(30f, 0f) / look.lookSensitivity);
        Host.RunFrames(2);
        Assert.Equal(30f, look.transform.eulerAngles.y, 1);
    }

    [Fact]
    public void LeftMouseCollectsAPartAndPlacesItWhereTheCrosshairPoints()
    {
        Start();
        // Part(0) places the research station 4 m straight ahead, under the crosshair, so its
        // title and the Pick Up prompt appear.
        ResearchStation part = Part<ResearchStation>(0f);
        Assert.Equal("Research Station", interact.interactionTitleText.text);
        Assert.Equal("Pick Up", interact.interactionTextLeft.text);
        Tap(Pointer.leftButton);
        Assert.Same(part, interact.currentCollectable);
        Assert.StartsWith("Place", interact.interactionTextLeft.text);
        Host.RunFrames(30);
        // A held part is shown at half scale; placing it later restores scale 1.
        Assert.Equal(0.5f, part.transform.localScale.x, 2);

        // Pitching the camera down aims the crosshair at the floor, where the placement preview is
        // computed.
        Nudge(Pointer.delta, new Vector2(0f, -30f) / look.lookSensitivity);
        Host.RunFrames(10);
        Vector3 target = part.previewPosition;
        Assert.Equal(at.y - 0.5f, target.y, 2);
        Tap(Pointer.leftButton);
        Assert.Null(interact.currentCollectable);
        // Waits at most 60 frames for the place coroutine to finish before checking the result.
        for (int i = 0; i < 60 && part.placeCoroutine != null; i++)
            Host.RunFrames(1);
        Assert.Equal(target, part.transform.localPosition, new Approx(0.05f));
        Assert.Equal(1f, part.transform.localScale.x, 2);
        Assert.NotNull(part.GetComponent<Rigidbody>());
    }

    [Fact]
    public void DropInteractInspectCrosshairHintAndOutline()
    {
        Start();
        // With nothing aimed at, a left click collects nothing.
        Tap(Pointer.leftButton);
        Assert.Null(interact.currentCollectable);
        ResearchStation part = Part<ResearchStation>(0f);
        // Three materials on the aimed part show the outline is applied; dropping it leaves a
        // single material.
        Assert.Equal(3, part.GetComponent<Renderer>().materials.Length);
        // Two left clicks ten frames apart still leave the part held.
        Tap(Pointer.leftButton);
        Host.RunFrames(10);
        Tap(Pointer.leftButton);
        Assert.Same(part, interact.currentCollectable);
        Tap(Keys.qKey);
        Assert.Null(interact.currentCollectable);
        Assert.False(part.heldByPlayer);
        Assert.Single(part.GetComponent<Renderer>().materials);

        OptionsMenu.AssignControlValues(0);
        RespawnStation station = spawner.GetComponentInChildren<RespawnStation>();
        Vector2 centre = interact.crosshair.anchoredPosition;
        // The station's screen position is scaled to a 2160-pixel-high reference, the space in
        // which the crosshair's anchoredPosition is compared.
        Vector2 aim = (Vector2)look.camera.WorldToScreenPoint(station.transform.position) * (2160f / Screen.height);
        // Holding the right button makes mouse movement steer the crosshair instead of the camera,
        // so the yaw stays at 0.
        Host.Press(Pointer.rightButton);
        Nudge(Pointer.delta, (aim - centre) / (interact.cursorSensitivity * 1.42f));
        Host.RunFrames(2);
        Assert.Equal((Vector3)aim, interact.crosshair.anchoredPosition, new Approx(0.5f));
        Assert.Equal(0f, look.transform.eulerAngles.y, 1);
        Assert.Equal("Respawn Station", interact.interactionTitleText.text);
        Assert.Equal(3, station.GetComponent<Renderer>().materials.Length);
        // E on a respawn station makes it the player's respawn station and switches on its active
        // renderer.
        Tap(Keys.eKey);
        Assert.Same(station, interact.respawnStation);
        Assert.True(station.activeRenderer.activeSelf);
        Host.Release(Pointer.rightButton);
        Host.RunFrames(60);
        // Releasing the right button sends the crosshair back to the centre.
        Assert.Equal(centre, interact.crosshair.anchoredPosition);

        // Moving the spawner so the spyglass is ahead takes the aim off the station, which loses
        // its outline.
        Spyglass spyglass = Part<Spyglass>(10f);
        Assert.Single(station.GetComponent<Renderer>().materials);
        Assert.Equal("Spyglass", interact.interactionTitleText.text);
        // E on the spyglass starts inspecting: one interaction lock, the crosshair hidden and the
        // camera moved to the spyglass's cameraFocus; E again reverses all three.
        Tap(Keys.eKey);
        Host.RunFrames(60);
        Assert.Same(spyglass, interact.currentInspectable);
        Assert.Equal(1, interact.InteractionLockRequests);
        Assert.False(interact.crosshair.gameObject.activeSelf);
        Assert.Equal(spyglass.cameraFocus.position, look.transform.position, new Approx(0.01f));
        Tap(Keys.eKey);
        Host.RunFrames(120);
        Assert.Null(interact.currentInspectable);
        Assert.Equal(0, interact.InteractionLockRequests);
        Assert.True(interact.crosshair.gameObject.activeSelf);
        Assert.Equal(6f, Vector3.Distance(look.transform.position, player.position), 1);

        interact.SetHintText("Too Far", 5f, 0.5f);
        Host.RunFrames(20);
        // The hint outline is showing 20 frames after SetHintText and has gone 60 frames later.
        Assert.True(interact.hintInfoOutline.gameObject.activeSelf);
        Assert.Equal("Too Far", interact.hintInfoText.text);
        Host.RunFrames(60);
        Assert.False(interact.hintInfoOutline.gameObject.activeSelf);
    }

    [Fact]
    public void MenuKeyTogglesThePauseCanvasAndLocksThePlayer()
    {
        Start();
        Tap(Keys.escapeKey);
        Assert.True(scene.pauseMenu.gameObject.activeSelf);
        Assert.True(interact.cursorCanvas.gameObject.activeSelf);
        Assert.False(interact.crosshair.gameObject.activeSelf);
        // The pause menu raises all three lock counters, so W and mouse movement leave the player
        // and camera unmoved.
        Assert.True(interact.InteractionLockRequests > 0 && look.RotationLockRequests > 0 && look.ZoomLockRequests > 0);
        Hold(Keys.wKey, 20);
        Nudge(Pointer.delta, new Vector2(30f, 0f) / look.lookSensitivity);
        Assert.Equal(at, player.localPosition);
        Assert.Equal(0f, look.transform.eulerAngles.y, 1);

        Tap(Keys.escapeKey);
        Assert.False(scene.pauseMenu.gameObject.activeSelf);
        Assert.False(interact.cursorCanvas.gameObject.activeSelf);
        Assert.True(interact.crosshair.gameObject.activeSelf);
        // Closing the menu releases every lock it took, bringing all three counters back to zero.
        Assert.Equal(0, interact.InteractionLockRequests + look.RotationLockRequests + look.ZoomLockRequests);
        Hold(Keys.wKey, 20);
        Assert.True(player.localPosition.z > at.z + 1f);
    }

    [Fact]
    public void FallingBelowDeathHeightKillsAndRespawnAtStartPutsItBack()
    {
        // Start(false) keeps the player on the island; the stand point is then moved to 3 m above
        // deathHeight.
        Start(false);
        PlayerDeath death = player.GetComponent<PlayerDeath>();
        at = new Vector3(at.x, death.deathHeight + 3f, at.z);
        player.localPosition = at;
        // A floor only 4 m wide in x lets the player walk off its side by holding D.
        floor = Box(at + Vector3.down * 1.5f, new Vector3(4f, 1f, 40f));
        ResearchStation part = Part<ResearchStation>(0f);
        Tap(Pointer.leftButton);
        Assert.Same(part, interact.currentCollectable);
        movement.Rigidbody.useGravity = true;
        Host.Press(Keys.dKey);
        // Waits at most 300 frames for the fall to trigger the death canvas.
        for (int i = 0; i < 300 && !death.deathCanvas.activeSelf; i++)
            Host.RunFrames(1);
        Host.Release(Keys.dKey);
        Assert.True(death.deathCanvas.activeSelf);
        Assert.True(player.position.y < death.deathHeight);
        Assert.True(movement.Rigidbody.isKinematic);
        // On death the Rigidbody turns kinematic, one interaction lock is taken, and the held part
        // is dropped.
        Assert.Equal(1, interact.InteractionLockRequests);
        Assert.Null(interact.currentCollectable);
        Assert.False(part.heldByPlayer);
        // No respawn station has been activated, so only the start respawn button is offered.
        Assert.False(death.respawnStationButton.activeSelf);
        Assert.True(interact.cursorCanvas.gameObject.activeSelf);

        Vector3 body = player.localPosition;
        Host.RunFrames(30);
        // The kinematic body stays where it died while the death canvas is up.
        Assert.Equal(body, player.localPosition);
        // FindObjectsOfType(false) counts only active research stations, so the check below sees
        // the one added by the respawn's new part spawner.
        int spawners = Object.FindObjectsOfType<ResearchStation>(false).Length;
        Click(death.deathCanvas.transform, "Respawn At Start");
        // Respawning at the start puts the player at startRespawnPoint, makes the body dynamic
        // again and releases the death lock.
        Assert.Equal(death.startRespawnPoint, player.localPosition);
        Assert.False(movement.Rigidbody.isKinematic);
        Host.RunFrames(2);
        Assert.True(movement.Rigidbody.velocity.magnitude < 1f);
        Assert.False(death.deathCanvas.activeSelf);
        Assert.Equal(0, interact.InteractionLockRequests);
        Assert.Equal(spawners + 1, Object.FindObjectsOfType<ResearchStation>(false).Length);
    }

    [Fact]
    public void DeathFromTheMenuAndRespawnAtTheActiveStation()
    {
        Start();
        PlayerDeath death = player.GetComponent<PlayerDeath>();
        // Part(-2.5f) puts the respawn station straight ahead, so E activates it and F attaches
        // the hook.
        RespawnStation station = Part<RespawnStation>(-2.5f);
        Tap(Keys.eKey);
        Tap(Keys.fKey);
        Assert.True(hook.enabled);
        Tap(Keys.escapeKey);
        // The pause menu's Die button is searched for under the player's parent.
        Click(player.parent, "Die");
        Host.RunFrames(2);
        Assert.True(death.deathCanvas.activeSelf);
        // Dying turns off the grappling hook and, with an active station, shows the station
        // respawn button.
        Assert.False(hook.enabled);
        Assert.True(death.respawnStationButton.activeSelf);
        Assert.True(movement.Rigidbody.isKinematic);
        Host.SendPointerEvent(death.respawnStationButton, PointerEventType.Down);
        // The station's local respawnPoint is turned into world space for the comparison with the
        // player's world position.
        Assert.Equal(station.transform.TransformPoint(station.respawnPoint), player.position, new Approx(0.01f));
        Assert.False(death.deathCanvas.activeSelf || scene.pauseMenu.gameObject.activeSelf);
        Assert.True(interact.crosshair.gameObject.activeSelf);
        // Opening and closing the menu again checks that death and respawn left every lock counter
        // at zero.
        Tap(Keys.escapeKey);
        Tap(Keys.escapeKey);
        Assert.False(scene.pauseMenu.gameObject.activeSelf);
        Assert.Equal(0, interact.InteractionLockRequests + look.RotationLockRequests + look.ZoomLockRequests);
    }

    [Fact]
    public void GrappleHooksWhatTheCrosshairHitsAndPullsThePlayer()
    {
        Start();
        // The pillar's near face is 7.5 m ahead (centre 8 m, half-depth 0.5 m), where the hook
        // lands and sets the rope to 7.5 m.
        GameObject pillar = Box(at + new Vector3(0f, 0f, 8f), new Vector3(1f, 6f, 1f));
        Tap(Keys.fKey);
        Assert.True(hook.enabled);
        Assert.True(hook.rope.lineRenderer.enabled);
        Assert.Equal(at.z + 7.5f, hook.HookPosition.z, 2);
        Assert.Equal(7.5f, RopeLength, 1);
        // Walking backwards with S cannot stretch the player beyond the rope length.
        Hold(Keys.sKey, 60);
        Assert.InRange(Vector3.Distance(player.localPosition, hook.HookPosition), 7f, 7.6f);
        // For the hook, positive scroll shortens the rope rather than zooming, and the camera
        // distance stays at 6 m.
        Nudge(Pointer.scroll, new Vector2(0f, 1f), 30);
        Host.RunFrames(30);
        Assert.True(RopeLength < 5f);
        Assert.True(Vector3.Distance(player.localPosition, hook.HookPosition) < 5f);
        Assert.Equal(6f, look.distance, 1);
        // Releasing the hook hides the rope and clears the zoom lock it held.
        Tap(Keys.fKey);
        Assert.False(hook.enabled);
        Assert.False(hook.rope.lineRenderer.enabled);
        Assert.Equal(0, look.ZoomLockRequests);

        // The hooked object destroyed: the grapple ends and the hook stays readable.
        Tap(Keys.fKey);
        Object.Destroy(pillar);
        Host.RunFrames(2);
        Assert.False(hook.enabled);
        Assert.Equal(player.localPosition, hook.HookPosition);
    }

    [Fact]
    public void LengthLimitsBoostHookedBodiesAndExtractables()
    {
        Start();
        // With nothing in reach, F does not attach the hook.
        Tap(Keys.fKey);
        Assert.False(hook.enabled);
        GameObject pillar = Box(at + new Vector3(0f, 0f, 8f), new Vector3(1f, 6f, 1f));
        Tap(Keys.fKey);
        Tap(Keys.spaceKey);
        // A grounded jump while hooked gives the usual jumpSpeed with no forward push.
        Assert.Equal(movement.jumpSpeed, movement.Rigidbody.velocity.y, 1);
        Assert.Equal(0f, movement.Rigidbody.velocity.z, 1);
        floor.SetActive(false);
        Settle();
        // Airborne and hooked, Space boosts with boostUpForce up and boostForce toward the hook
        // (+z).
        Tap(Keys.spaceKey);
        Assert.Equal(new Vector3(0f, hook.boostUpForce, hook.boostForce), movement.Rigidbody.velocity, new Approx(0.2f));
        // A second boost still leaves forward speed at boostForce, not double it.
        Tap(Keys.spaceKey);
        Assert.Equal(hook.boostForce, movement.Rigidbody.velocity.z, 1);
        floor.SetActive(true);
        Settle();
        // Long scrolls clamp the rope length at minGrappleLength and at maxGrappleLength.
        Nudge(Pointer.scroll, new Vector2(0f, 1f), 120);
        Assert.Equal(hook.minGrappleLength, RopeLength, 2);
        Nudge(Pointer.scroll, new Vector2(0f, -1f), 600);
        Assert.Equal(hook.maxGrappleLength, RopeLength, 2);
        Tap(Keys.fKey);
        Object.Destroy(pillar);
        Settle();

        ResearchStation part = Part<ResearchStation>(0f);
        Tap(Keys.fKey);
        Assert.True(hook.enabled);
        // Hooking a movable part and backing away pulls the part toward the player (negative z).
        Hold(Keys.sKey, 40);
        Assert.True(part.GetComponent<Rigidbody>().velocity.z < -0.5f);
        // Collecting the hooked part ends the grapple.
        Tap(Pointer.leftButton);
        Assert.Same(part, interact.currentCollectable);
        Assert.False(hook.enabled);
        Tap(Keys.qKey);
        Object.Destroy(spawner);
        Object.Destroy(part.gameObject);

        // Mass 5 keeps the extractable enabled and its Rigidbody kinematic; mass 0.5 is pulled
        // free, disabling it and leaving the body dynamic.
        foreach (float mass in new[] { 5f, 0.5f })
        {
            Settle();
            GameObject rock = Box(at + new Vector3(0f, 0f, 6f), Vector3.one);
            Extractable extractable = rock.AddComponent<Extractable>();
            extractable.mass = mass;
            Host.RunFrames(2);
            Tap(Keys.fKey);
            Hold(Keys.sKey, 30);
            Assert.Equal(mass > 1f, extractable.enabled);
            Assert.Equal(mass > 1f, extractable.rigidbody.isKinematic);
            Tap(Keys.fKey);
            Object.Destroy(rock);
        }
    }

    [Fact]
    public void RotateCollectableTurnsIn90DegreeStepsWhileTheSecondaryActionIsHeld()
    {
        Start();
        GameObject item = new GameObject("Item");
        // The object stays inactive while its fields are set, so they are in place before the
        // component's enable-time code runs.
        item.SetActive(false);
        item.transform.SetParent(FloatingWorldOrigin.origin);
        RotateCollectable rotate = item.AddComponent<RotateCollectable>();
        rotate.playerLook = look;
        rotate.rotateSpeed = 10f;
        rotate.rotationSensitivity = 2f;
        rotate.mouseDeltaThreshold = 0.1f;
        item.SetActive(true);
        // One unit of mouse delta is the amount that becomes 1 after both look and rotation
        // sensitivity are applied.
        float unit = 1f / (look.lookSensitivity * rotate.rotationSensitivity);

        // Without the right button held, mouse movement leaves the item unrotated.
        Nudge(Pointer.delta, new Vector2(2f * unit, 0f));
        Host.RunFrames(60);
        Assert.Equal(V, item.transform.localRotation * V);
        Host.Press(Pointer.rightButton);
        // A delta of 0.05 units stays under the 0.1 threshold and causes no turn.
        Nudge(Pointer.delta, new Vector2(0.05f * unit, 0f), 10);
        Host.RunFrames(60);
        Assert.Equal(V, item.transform.localRotation * V);
        // Five units across turn the item one 90° step, to yaw 270°, that is -90°.
        Nudge(Pointer.delta, new Vector2(5f * unit, 0f));
        Host.RunFrames(60);
        Assert.Equal(270f, item.transform.localEulerAngles.y, 0);
        // 1.5 units up add one 90° pitch step, applied on top of the earlier yaw.
        Nudge(Pointer.delta, new Vector2(0f, 1.5f * unit));
        Host.RunFrames(60);
        Host.Release(Pointer.rightButton);
        Assert.Equal(Quaternion.Euler(90f, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * V, item.transform.localRotation * V, new Approx(0.02f));
    }

    [Fact]
    public void MovingPlatformMovesBackAndForthAlongItsCurveAndTurns()
    {
        Start();
        GameObject deck = Box(at + new Vector3(0f, -1.5f, 20f), new Vector3(4f, 1f, 4f));
        deck.SetActive(false);
        deck.AddComponent<Rigidbody>().useGravity = false;
        MovingPlatform platform = deck.AddComponent<MovingPlatform>();
        platform.moveSpeed = 1f;
        platform.targetVelocity = new Vector3(2f, 0f, 0f);
        // The curve rises from 0 to 1 and falls back to 0, driving the platform out along
        // targetVelocity and back.
        platform.moveCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
        // π/4 rad/s gives 45° after 60 frames and 90° after 120, so the checks below assume 60
        // frames per second.
        platform.angularVelocity = Mathf.PI / 4f;
        deck.SetActive(true);
        Vector3 start = deck.transform.localPosition;
        Host.RunFrames(30);
        Assert.True(deck.GetComponent<Rigidbody>().velocity.x > 1.5f);
        Host.RunFrames(30);
        float far = deck.transform.localPosition.x - start.x;
        Assert.InRange(far, 0.8f, 1.5f);
        Assert.Equal(45f, deck.transform.localEulerAngles.y, 0);
        Host.RunFrames(30);
        // In the second half of the curve the velocity reverses, and after 120 frames the platform
        // is back at its start.
        Assert.True(deck.GetComponent<Rigidbody>().velocity.x < -1.5f);
        Host.RunFrames(30);
        Assert.Equal(start, deck.transform.localPosition, new Approx(0.1f));
        Assert.Equal(90f, deck.transform.localEulerAngles.y, 0);
    }

    [Fact]
    public void EnteringTheTriggerLoadsItsScene()
    {
        Start();
        GameObject zone = Box(at + new Vector3(0f, 0f, 4f), new Vector3(2f, 3f, 2f));
        zone.GetComponent<Collider>().isTrigger = true;
        zone.AddComponent<LoadSceneOnTriggerEnter>().scene = 2;
        Host.Press(Keys.wKey);
        // Walks toward the zone for at most 120 frames, stopping 1 m short of its centre.
        for (int i = 0; i < 120 && player.localPosition.z < zone.transform.localPosition.z - 1f; i++)
            Host.RunFrames(1);
        Host.Release(Keys.wKey);
        // Only the explicitly sent trigger-enter event below loads build index 2.
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
        Host.SendTriggerEnter(zone, player.GetComponent<Collider>());
        Assert.Equal(2, SceneManager.GetActiveScene().buildIndex);
    }

    class Approx : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        readonly float tolerance;
        public Approx(float tolerance) => this.tolerance = tolerance;
        public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= tolerance;
        /// <summary>
        /// Returns 0 for every vector, so the hash never separates two vectors that Equals treats
        /// as equal.
        /// </summary>
        public int GetHashCode(Vector3 v) => 0;
    }
}
