/*
 * Tests that drive the player's tools the way a user would: each test builds a fresh scene with
 * Begin, then moves the mouse and taps keys through Host, running frames between steps before
 * asserting on parenting, rigidbody sharing, UI text and eased values. Look turns a world point
 * into mouse deltas. Click, Place, Inspect and Walk build on Look with taps and waits, so every
 * helper needs Begin to have set scene and player first. Objects are created under
 * FloatingWorldOrigin.origin, and several tests check that something dropped or freed ends up
 * parented there again.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering.Universal;
using Xunit;

public class ToolTests
{
    /// <summary>
    /// Read on each access, so they always return the devices Host is currently feeding.
    /// </summary>
    static Mouse M => Mouse.current;
    static Keyboard K => Keyboard.current;
    /// <summary>
    /// Set by Begin and used by nearly every helper, so each test calls Begin before anything else.
    /// </summary>
    GameScene scene;
    PlayerInteract player;

    // The game started from its menu; the player on a deck above the island's trees, with the sensitivities the options assign.
    void Begin(float height = 30f)
    {
        scene = GameScene.Build();
        Transform body = scene.StartGame();
        // Lifts the player by height. With the default of 30, the deck on the next line ends up 9
        // m above the starting point.
        body.localPosition += Vector3.up * height;
        // A 40 m box collider 21 m under the lifted player gives it something to stand on and
        // gives clicks a surface to hit.
        Obj("Deck", body.position + Vector3.down * 21f, 40f);
        OptionsMenu.AssignControlValues(0);
        // Lets the player land and the menu settle before the player component is read.
        Host.RunFrames(30);
        player = body.GetComponent<PlayerInteract>();
    }

    static GameObject Obj(string name, Vector3 position, float size)
    {
        GameObject go = new GameObject(name);
        // The object is parented first with worldPositionStays false and then given its world
        // position. Because of that order, the requested world position holds however far the
        // origin has moved.
        go.transform.SetParent(FloatingWorldOrigin.origin, false);
        go.transform.position = position;
        // A size of zero skips the collider, as Rope and the camera focus need.
        if (size > 0f)
            go.AddComponent<BoxCollider>().size = Vector3.one * size;
        return go;
    }

    // The part spawner on the deck, its part at x = partX four metres ahead of the player.
    T Part<T>(float partX) where T : Component
    {
        Transform spawner = UnityEngine.Object.Instantiate(scene.partSpawnerPrefab, FloatingWorldOrigin.origin).transform;
        // The spawner is shifted by -partX so that the part at partX comes out straight ahead: 4 m
        // forward and 1 m below the player.
        spawner.position = Ahead(-partX, -1f, 4f);
        // One frame runs before the child search, so whatever the spawner sets up on that frame is
        // in place.
        Host.RunFrames(1);
        return spawner.GetComponentInChildren<T>();
    }

    /// <summary>
    /// The offsets are on world axes, not the player's facing, so z means ahead only while the
    /// player faces +z.
    /// </summary>
    Vector3 Ahead(float x, float y, float z) => player.transform.position + new Vector3(x, y, z);

    // Moves the mouse so that the camera's ray (through its focus point) goes through the target.
    void Look(Vector3 target)
    {
        Transform look = player.playerLook.transform;
        // A second pass corrects what the first leaves. The look point sits distance along
        // forward, so it moves as the camera turns.
        for (int i = 0; i < 2; i++)
        {
            // The aim runs from the camera's focus point, not from the camera itself, to the
            // target.
            Vector3 from = look.forward, to = (target - look.position - from * player.playerLook.distance).normalized;
            // Yaw is the difference of the atan2 headings on the horizontal plane, and pitch is
            // the difference of the arcsines of y. For example, from (0,0,1) to (0.707,0,0.707)
            // gives a yaw of π/4 and a pitch of 0.
            double yaw = Math.Atan2(to.x, to.z) - Math.Atan2(from.x, from.z), pitch = Math.Asin(to.y) - Math.Asin(from.y);
            // Wraps yaw into [-π, π], so a turn of +350° becomes -10° and the camera takes the
            // short way round.
            yaw -= 2 * Math.PI * Math.Round(yaw / (2 * Math.PI));
            Move(new Vector2((float)yaw, (float)pitch) * Mathf.Rad2Deg, 1);
        }
    }

    void Move(Vector2 degrees, int frames)
    {
        // Dividing by lookSensitivity means the delta, once the look scales it, turns the view by
        // the requested degrees.
        Host.SetValue(M.delta, degrees / player.playerLook.lookSensitivity);
        Host.RunFrames(1);
        // The delta is cleared after a single frame so the turn is applied once, and the extra
        // frames only let it settle.
        Host.SetValue(M.delta, Vector2.zero);
        Host.RunFrames(frames);
    }

    void Click(Vector3 target)
    {
        Look(target);
        Tap(M.leftButton);
    }

    void Place(Vector3 target)
    {
        Click(target);
        // The extra 30 frames let the placed item settle before the caller asserts on it.
        Host.RunFrames(30);
    }

    void Inspect(Vector3 target)
    {
        Look(target);
        Tap(K.eKey);
    }

    static void Tap(ButtonControl button) => TestSupport.Tap(button);

    /// <summary>
    /// Unlike Tap, no frame runs after the release, so the key-up only takes effect on the caller's
    /// next frames.
    /// </summary>
    static void Hold(ButtonControl button, int frames)
    {
        Host.Press(button);
        Host.RunFrames(frames);
        Host.Release(button);
    }

    // Turns to the destination, then holds W until there (or as near as it gets).
    void Walk(Vector3 to, int frames = 300)
    {
        // Flattening the target to the player's height makes Look turn mostly in yaw.
        to.y = player.transform.position.y;
        Look(to);
        Host.RunFrames(30);
        Host.Press(K.wKey);
        // Five frames of walking come before the first distance check.
        Host.RunFrames(5);
        // Every 3 frames the distance must shrink by at least 1 mm, or the walk stops; it also
        // stops when the frame budget runs out. The first check always passes because last starts
        // at MaxValue. With frames = 300 the loop checks at most 99 times.
        for (float last = float.MaxValue; (frames -= 3) > 0 && Vector3.Distance(player.transform.position, to) < last - 0.001f; Host.RunFrames(3))
            last = Vector3.Distance(player.transform.position, to);
        Host.Release(K.wKey);
        // Lets the player coast to rest before the caller measures anything.
        Host.RunFrames(20);
    }

    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f) => Assert.True(Vector3.Distance(expected, actual) <= tolerance, expected + " != " + actual);

    /// <summary>
    /// Asserts that inspection or riding has fully ended: nothing inspected, no lock requests left,
    /// crosshair shown and cursor canvas hidden.
    /// </summary>
    void Released()
    {
        Assert.Null(player.currentInspectable);
        Assert.Equal(0, player.InteractionLockRequests);
        Assert.True(player.crosshair.gameObject.activeSelf);
        Assert.False(player.cursorCanvas.gameObject.activeSelf);
    }

    /// <summary>
    /// Requires the origin as the direct parent, meaning the object is no longer on a part.
    /// </summary>
    static void OnOrigin(Component c) => Assert.Same(FloatingWorldOrigin.origin, c.transform.parent);

    Extractable Tree(float x, float z)
    {
        // Uses the first variant of the world's first tree type, placed 1 m below the player like
        // the parts.
        GameObject tree = UnityEngine.Object.Instantiate(scene.world.trees[0].variants[0], FloatingWorldOrigin.origin);
        tree.transform.position = Ahead(x, -1f, z);
        return tree.GetComponent<Extractable>();
    }

    Rigidbody Target(float z)
    {
        // Without gravity, the 10 kg, 2 m box stays where it was put until the harpoon pulls on
        // it.
        Rigidbody body = Obj("Target", Ahead(0f, -0.5f, z), 2f).AddComponent<Rigidbody>();
        body.useGravity = false;
        body.mass = 10f;
        return body;
    }

    // Fires the inspected gun; as the host, sends the harpoon's collision at the target.
    static void Fire(Harpoon harpoon, Component target)
    {
        Tap(M.leftButton);
        // Waits up to 60 frames until the harpoon is within 1 m of the target in z. This only
        // works because targets are placed along +z.
        for (int i = 0; i < 60 && harpoon.transform.position.z < target.transform.position.z - 1f; i++)
            Host.RunFrames(1);
        // The collision is reported with a relative velocity of 30 along the harpoon's flight
        // direction.
        Host.SendCollisionEnter(harpoon.gameObject, target.gameObject, harpoon.rigidbody.velocity.normalized * 30f);
    }

    // A rideable rope across the view, started as its owner would: the rope set up, then Initialize.
    RideableRope Rope()
    {
        // No collider is added here; the test further down counts the colliders that the rope
        // creates itself.
        GameObject go = Obj("Rope", Vector3.zero, 0f);
        RideableRope ride = go.AddComponent<RideableRope>();
        // The component's transform field is set before Initialize runs, as are the ride settings
        // that follow.
        ride.transform = go.transform;
        ride.rideDistance = 1.2f;
        ride.moveSpeed = 4f;
        ride.moveSpeedAcceleration = 5f;
        ride.titleText = "Rope";
        // Ten segments over a 9 m maximum, with ends exactly 9 m apart, 4 m ahead and 0.5 m above
        // the player. That makes the points 1 m apart.
        VertletRope rope = new VertletRope { segments = 10, maxLength = 9f, startPosition = Ahead(-4.5f, 0.5f, 4f), endPosition = Ahead(4.5f, 0.5f, 4f) };
        rope.Setup();
        ride.Initialize(rope);
        Host.RunFrames(1);
        return ride;
    }

    [Fact]
    public void ResourcesSpawnByTypeAndArePlacedOnAPartOrDropped()
    {
        // Lifting the player 1200 m makes the origin shift by more than 1000 m, which the next
        // line checks. Spawning and placement are then tested away from the scene's zero.
        Begin(1200f);
        Assert.True(FloatingWorldOrigin.origin.position.magnitude > 1000f);
        ResearchStation station = Part<ResearchStation>(0f);
        var types = (Resource.Type[])Enum.GetValues(typeof(Resource.Type));
        // One resource is spawned for each enum value, and they come back in enum order.
        Resource[] spawned = types.Select(t => Resource.SpawnResource(t)).ToArray();
        Assert.Equal(types, spawned.Select(r => r.type));
        Assert.All(spawned, OnOrigin);
        Resource wood = spawned[0], fiber = spawned[1];
        wood.transform.position = Ahead(-1f, -0.5f, 2.5f);
        fiber.transform.position = Ahead(1f, -0.5f, 2.5f);

        Click(wood.transform.position);
        Assert.Same(wood, player.currentCollectable);
        // Once placed, the wood hangs under the station, shares the station's body and sits 0.705
        // m in front of it in z.
        Place(station.transform.position + new Vector3(0.2f, 0.2f, -0.5f));
        Assert.Null(player.currentCollectable);
        Assert.Same(station.transform, wood.transform.parent);
        Assert.Same(station.GetComponent<Rigidbody>(), wood.Rigidbody);
        Assert.Equal(station.transform.position.z - 0.705f, wood.transform.position.z, 0.005f);

        Click(fiber.transform.position);
        Vector3 at = fiber.transform.position;
        // Q drops the carried fibre. It must get its own body back and stay within 0.5 m of where
        // it was held.
        Tap(K.qKey);
        Host.RunFrames(30);
        Assert.Null(player.currentCollectable);
        Assert.Same(fiber.GetComponent<Rigidbody>(), fiber.Rigidbody);
        Near(at, fiber.transform.position, 0.5f);
    }

    [Fact]
    public void ResourceRefusesNothingOrObstructionAndFollowsItsPart()
    {
        Begin();
        Extractor extractor = Part<Extractor>(5f);
        ResearchStation station = extractor.transform.parent.GetComponentInChildren<ResearchStation>();
        Resource stone = Resource.SpawnResource(Resource.Type.Stone);
        stone.transform.position = Ahead(-1f, -0.5f, 2.5f);
        Click(stone.transform.position);
        // Clicking empty sky and then a deck point 3.4 m ahead are both expected to place nothing,
        // since the stone is still carried afterwards.
        Click(Ahead(0f, 1f, 15f));
        Click(Ahead(0f, -1f, 3.4f));
        Assert.Same(stone, player.currentCollectable);

        Place(station.transform.position + new Vector3(0.2f, 0.2f, -0.5f));
        // A tether on the stone takes the stone's body, as the stone takes its part's.
        Tether tether = extractor.connectionTether;
        Click(tether.transform.position);
        Place(stone.transform.position + new Vector3(0f, 0f, -0.2f));
        Assert.Same(stone.transform, tether.transform.parent);
        // Nesting resolves to one body: the tether on the stone uses the stone's body, which is
        // the station group's.
        Assert.Same(AirshipGroup.CreateGroup(station).rigidbody, stone.Rigidbody);
        Assert.Same(stone.Rigidbody, tether.Rigidbody);
        // Picking the stone up again sends it to the origin with its own body and mass, and the
        // tether on it follows.
        Click(station.transform.position + new Vector3(-0.2f, -0.2f, -0.5f));
        OnOrigin(stone);
        Assert.Same(stone.GetComponent<Rigidbody>(), stone.Rigidbody);
        Assert.Same(stone.Rigidbody, tether.Rigidbody);
        Assert.Equal(stone.mass, stone.Rigidbody.mass);
    }

    [Fact]
    public void ExtractorTetheredToATreeExtractsItIntoAResource()
    {
        Begin();
        Extractor extractor = Part<Extractor>(5f);
        Extractable tree = Tree(1.5f, 7f);
        Tether connection = extractor.connectionTether;
        Click(connection.transform.position);
        // The trunk is clicked 0.5 m above the tree's base.
        Place(tree.transform.position + Vector3.up * 0.5f);
        Assert.Same(tree, extractor.connectedExtractable);

        Click(extractor.transform.position);
        Click(Ahead(-1f, -1f, 3f));
        // Waits up to 60 frames for a Rigidbody to appear on the extractor once it is placed loose
        // on the deck.
        for (int i = 0; i < 60 && !extractor.GetComponent<Rigidbody>(); i++)
            Host.RunFrames(1);
        Rigidbody body = extractor.GetComponent<Rigidbody>();
        body.useGravity = false; // the deck holds it up: the stand-in solves no collisions
        Assert.Same(body, extractor.attachedTether.Rigidbody);

        Inspect(extractor.transform.position);
        Assert.Same(extractor.cameraFocus, player.playerLook.transform.parent);
        // The bar's starting width is the full value that later checks compare against.
        float width = extractor.progressBar.rectTransform.sizeDelta.x;
        // The player's cursor, moved at its sensitivity off Extract (on the world-space canvas, as the camera sees it) and back, clicks it.
        Host.RunFrames(60);
        Pigeon.Button extract = extractor.canvas.GetComponentInChildren<Pigeon.Button>();
        Transform cursor = player.cursor.transform;
        // Each cursor move asserts that the cursor lands within 0.5 px of the requested point.
        void Point(Vector2 to)
        {
            TestSupport.Point(cursor, to, player.cursorSensitivity);
            Near(to, cursor.position, 0.5f);
        }
        Point(new Vector2(1500f, 800f));
        Assert.False(extract.Hovered);
        Point(player.playerLook.camera.WorldToScreenPoint(extract.transform.position));
        Assert.True(extract.Hovered);
        Tap(M.leftButton);
        // After 88 frames the bar must be partway, between 20% and 80% of its width. After 100
        // more, the tree must be destroyed, which is what the Unity null check on tree confirms.
        Host.RunFrames(88);
        Assert.InRange(extractor.progressBar.rectTransform.sizeDelta.x, 0.2f * width, 0.8f * width);
        Host.RunFrames(100);
        Assert.False(tree);
        Resource wood = extractor.GetComponentInChildren<Resource>();
        Assert.Equal(Resource.Type.Wood, wood.type);
        // The new wood hangs under the extractor, is listed for cleanup and shares the extractor's
        // body, while the connection tether goes back to the origin.
        Assert.Contains(wood.gameObject, ProceduralIslands.cleanupList);
        Assert.Same(body, wood.Rigidbody);
        Assert.Same(connection.GetComponent<Rigidbody>(), connection.Rigidbody);
        OnOrigin(connection);

        Tap(K.eKey);
        Released();
    }

    [Fact]
    public void ExtractionNeedsATreeAndStopsOnClickDisconnectOrPickUp()
    {
        Begin();
        Extractor extractor = Part<Extractor>(5f);
        Extractable tree = Tree(1.5f, 7f);
        Vector3 tether = extractor.connectionTether.transform.position, trunk = tree.transform.position + Vector3.up * 0.5f;
        Func<float> bar = () => extractor.progressBar.rectTransform.sizeDelta.x;
        float width = bar();
        Action<int> extract = frames =>
        {
            // Sends a pointer-down straight to the Extract button, without moving the cursor.
            Host.SendPointerEvent(extractor.canvas.GetComponentInChildren<Pigeon.Button>().gameObject, PointerEventType.Down);
            Host.RunFrames(frames);
        };

        // With no tree connected, pressing Extract leaves the bar full.
        extract(30);
        Assert.Equal(width, bar());
        Click(tether);
        Place(trunk);
        extract(30);
        Assert.True(bar() < width);
        // A second press, with no frames run, stops extraction and refills the bar.
        extract(0);
        Assert.Equal(width, bar());

        extract(30);
        // Taking the tether off the tree resets the bar.
        Click(extractor.connectionTether.transform.position);
        Assert.Null(extractor.connectedExtractable);
        Assert.Equal(width, bar());
        Place(trunk);
        extract(30);
        // Picking up the extractor resets the bar too. The tree still existing 200 frames later
        // shows that nothing kept running.
        Click(extractor.transform.position);
        Assert.Equal(width, bar());
        Host.RunFrames(200);
        Assert.True(tree);
    }

    [Fact]
    public void TetherShowsItsLinePlacesInRangeAndItsRopeHoldsBothEnds()
    {
        Begin();
        Extractor extractor = Part<Extractor>(5f);
        ResearchStation station = extractor.transform.parent.GetComponentInChildren<ResearchStation>();
        Tether connection = extractor.connectionTether, host = extractor.attachedTether;
        Click(connection.transform.position);
        Assert.True(player.lineRect.gameObject.activeSelf);
        // While the tether is carried, the line UI shows the distance to its anchor, 0.9 m here.
        Assert.Equal("<b>0.9</b>m", player.lineRightText.text);
        // Aiming back and to the left turns the distance text red, and the tap there is made at
        // that point.
        Look(Ahead(-8f, -1f, -4f));
        Host.RunFrames(10);
        Assert.Equal(player.uiColorRed, player.lineRightText.color);
        Tap(M.leftButton);

        Place(station.transform.position + new Vector3(0.2f, 0f, -0.5f));
        Assert.Same(station.transform, connection.transform.parent);
        Assert.Same(station.GetComponent<Rigidbody>(), connection.Rigidbody);

        // The placed extractor falls through the deck (no collisions in the stand-in) until the rope holds it.
        Click(extractor.transform.position);
        Click(Ahead(-1f, -1f, 3f));
        Host.RunFrames(240);
        // After 240 frames the two tether ends are at least 5 m apart but no more than 1 m beyond
        // the rope's maximum length.
        Assert.InRange(Vector3.Distance(host.transform.position, connection.transform.position), 5f, host.rope.maxLength + 1f);
        Assert.True(station.GetRigidbody().velocity.y < -10f);
        Assert.True(extractor.GetRigidbody().velocity.y > -30f);
    }

    [Fact]
    public void TetherRefusedTooFarDropsAndFreesATreeOnlyWithEnoughMass()
    {
        Begin(1200f);
        Extractor extractor = Part<Extractor>(5f);
        Tether connection = extractor.connectionTether;
        Extractable tree = Tree(-6f, 0f);
        // The tree's mass is lowered to 3 for the mass checks at the end.
        tree.mass = 3f;
        Vector3 start = player.transform.position, side = tree.transform.position + new Vector3(0.5f, 0.5f, 0f);
        Click(connection.transform.position);
        Place(side);
        // Walking 8 m back and 2 m left puts the tether out of reach, so clicking it shows "Too
        // Far" and nothing is picked up.
        Walk(start + new Vector3(-2f, 0f, -8f));
        Click(connection.transform.position);
        Assert.Null(player.currentCollectable);
        Assert.Equal("Too Far", player.hintInfoText.text);

        Walk(start);
        // Taking the tether off the tree puts it back in hand. Q then drops it, and the line UI
        // hides at once.
        Click(connection.transform.position);
        Assert.Null(extractor.connectedExtractable);
        Vector3 at = connection.transform.position;
        Tap(K.qKey);
        Assert.False(player.lineRect.gameObject.activeSelf);
        Host.RunFrames(25);
        Assert.Same(connection.GetComponent<Rigidbody>(), connection.Rigidbody);
        Near(at, connection.transform.position, 0.5f);
        OnOrigin(connection);
        Click(connection.transform.position);
        Place(side);
        Assert.Same(tree, extractor.connectedExtractable);

        // Carried, the tether pulls with the player's mass; placed (and falling), with the extractor's.
        Click(extractor.transform.position);
        // Carrying the extractor 8 m to the right pulls the rope to at least 9 m, yet the tree
        // stays enabled.
        Walk(start + new Vector3(8f, 0f, 0f), 180);
        Assert.InRange(Vector3.Distance(player.transform.position, connection.transform.position), 9f, connection.rope.maxLength + 1f);
        Assert.True(tree.enabled);
        // Placing the extractor loose lets it fall. Within 210 frames the tree is disabled, given
        // a non-kinematic body and moved under the origin.
        Click(start + new Vector3(-2f, -1f, 1f));
        Host.RunFrames(210);
        Assert.False(tree.enabled);
        Assert.False(tree.rigidbody.isKinematic);
        OnOrigin(tree);
    }

    [Fact]
    public void HarpoonGunFiresAttachesReelsInLoosensAndReloads()
    {
        Begin();
        HarpoonGun gun = Part<HarpoonGun>(7.5f);
        Harpoon harpoon = gun.harpoon;
        // The target floats 16 m ahead, about 8.5 m beyond the gun.
        Rigidbody target = Target(16f);
        Inspect(gun.transform.position);

        Fire(harpoon, target);
        Assert.StartsWith("Distance: ", harpoon.distanceText.text);
        Assert.True(harpoon.attached);
        Assert.Same(target.transform, harpoon.transform.parent);
        Assert.Equal("Hook Attached", harpoon.attachedText.text);
        Assert.Equal("Detach\nRetract\nSwitch to Loosening", harpoon.keybindText.text);
        float length = harpoon.length;

        Hold(M.rightButton, 60);
        // Holding the right button for 60 frames shortens the rope by retractSpeed, compared to
        // whole units. It also pulls the gun forward and the target back.
        Assert.Equal(length - gun.retractSpeed, harpoon.length, 0);
        Assert.True(gun.GetRigidbody().velocity.z > 1f);
        Assert.True(target.velocity.z < 0f);
        // R switches the right button to loosening, and the hint text swaps to match.
        Tap(K.rKey);
        Assert.Equal("Detach\nLoosen\nSwitch to Retracting", harpoon.keybindText.text);
        length = harpoon.length;
        Hold(M.rightButton, 30);
        Assert.True(harpoon.length > length + 1f);

        Tap(K.rKey);
        Host.Press(M.rightButton);
        // Reels in for up to 300 frames until the harpoon's ends are within reloadRadius. A left
        // tap there reloads it onto the gun's vertical rotator.
        for (int i = 0; i < 300 && (harpoon.StartPosition - harpoon.EndPosition).magnitude > gun.reloadRadius; i++)
            Host.RunFrames(1);
        Tap(M.leftButton);
        Host.Release(M.rightButton);
        Assert.False(harpoon.attached);
        Assert.False(gun.harpoonFired);
        Assert.Same(gun.verticalRotator, harpoon.transform.parent);
        Assert.Equal(Harpoon.gunSpearPosition, harpoon.transform.localPosition);
        Assert.Equal("Ready", harpoon.attachedText.text);
        Tap(K.eKey);
        Assert.False(gun.canvas.activeSelf);
    }

    [Fact]
    public void HarpoonIgnoresSlowOwnAndLayer8HitsDetachesAndReturnsOnPickUp()
    {
        Begin();
        HarpoonGun gun = Part<HarpoonGun>(7.5f);
        Harpoon harpoon = gun.harpoon;
        Rigidbody target = Target(9f);
        Inspect(gun.transform.position);
        Tap(M.leftButton);
        // Three hits must be ignored: one below minAttachVelocity, one on layer 8 and one on the
        // gun itself.
        Host.SendCollisionEnter(harpoon.gameObject, target.gameObject, Vector3.forward * (harpoon.minAttachVelocity - 1f));
        target.gameObject.layer = 8;
        Host.SendCollisionEnter(harpoon.gameObject, target.gameObject, Vector3.forward * 30f);
        target.gameObject.layer = 0;
        Host.SendCollisionEnter(harpoon.gameObject, gun.gameObject, Vector3.forward * 30f);
        Assert.False(harpoon.attached);
        Fire(harpoon, target);
        Assert.True(harpoon.attached);

        Tap(K.eKey);
        Host.RunFrames(160);
        // Aims 0.8 m behind the harpoon along its own back axis, where E detaches it and leaves it
        // under the origin.
        Look(harpoon.transform.TransformPoint(new Vector3(0f, 0f, -0.8f)));
        Tap(K.eKey);
        Assert.False(harpoon.attached);
        Assert.Equal("Hook Detached", harpoon.attachedText.text);
        OnOrigin(harpoon);

        // Clicking the gun brings a detached harpoon back to it, ready to fire.
        Click(gun.transform.position);
        Assert.False(gun.harpoonFired);
        Assert.Same(gun.verticalRotator, harpoon.transform.parent);
        Assert.Equal("Ready", harpoon.attachedText.text);
    }

    [Fact]
    public void SpyglassZoomsWithVignetteAndDistortionAndRestores()
    {
        Begin();
        Spyglass spyglass = Part<Spyglass>(10f);
        Camera camera = player.playerLook.camera;
        // The Vignette and LensDistortion overrides are taken from the spyglass's profile, and the
        // camera eases towards their targets.
        spyglass.postProcessVolume.profile.TryGet(out Vignette vignette);
        spyglass.postProcessVolume.profile.TryGet(out LensDistortion lens);
        float fov = camera.fieldOfView;
        Inspect(spyglass.transform.position);
        Assert.True(lens.active);
        // After 28 frames the field of view must still be at least 1° from both its start and
        // spyglassFOV. By 68 frames it must have reached spyglassFOV.
        Host.RunFrames(28);
        Assert.InRange(camera.fieldOfView, spyglass.spyglassFOV + 1f, fov - 1f);
        Host.RunFrames(40);
        Assert.Equal(spyglass.spyglassFOV, camera.fieldOfView);
        Assert.Equal(spyglass.spyglassVignetteIntensity, vignette.intensity.value);
        Assert.Equal(spyglass.spyglassLensDistortionIntensity, lens.intensity.value);

        Tap(K.eKey);
        Released();
        // After leaving, 68 frames bring back the starting field of view and a vignette intensity
        // of 0.2.
        Host.RunFrames(68);
        Assert.Equal(fov, camera.fieldOfView);
        Assert.Equal(0.2f, vignette.intensity.value);
        Assert.False(lens.active);
    }

    [Fact]
    public void RotatingInspectableTurnsWithinItsLimitsAndResets()
    {
        Begin();
        Spyglass spyglass = Part<Spyglass>(10f);
        Inspect(spyglass.transform.position);
        // Maps Euler angles from 0..360 to -180..180, so 340 becomes -20.
        Func<float, float> signed = a => a > 180f ? a - 360f : a;
        Func<Vector3> aim = () => new Vector3(signed(spyglass.cameraFocus.localEulerAngles.x), signed(spyglass.cameraFocus.localEulerAngles.y), 0f);
        Func<float> yaw = () => signed(spyglass.horizontalRotator.localEulerAngles.y);
        // A mouse move of (30, -20) degrees gives a focus aim of (20, 30) and turns the horizontal
        // rotator by 30.
        Move(new Vector2(30f, -20f), 60);
        Near(new Vector3(20f, 30f, 0f), aim());
        Assert.Equal(30f, yaw(), 0);
        // Moves past the limits are clamped to the spyglass's angle fields.
        Move(new Vector2(200f, -200f), 1);
        Near(new Vector3(spyglass.maxYAngle, spyglass.maxXAngle, 0f), aim());
        Move(new Vector2(-300f, 300f), 60);
        Near(new Vector3(spyglass.minYAngle, spyglass.minXAngle, 0f), aim());

        Tap(K.eKey);
        Host.RunFrames(160);
        // Inspecting again starts the aim at zero. The horizontal rotator is still negative after
        // 10 frames and eases back to 0 within 30 more.
        Click(spyglass.transform.position);
        Near(Vector3.zero, aim());
        Host.RunFrames(10);
        Assert.InRange(yaw(), -90f, -1f);
        Host.RunFrames(30);
        Assert.Equal(0f, yaw(), 1);
    }

    [Fact]
    public void RideableRopeGrabbedAtClosestSegmentRiddenAndJumpedOff()
    {
        Begin();
        RideableRope ride = Rope();
        // Ten segments give 9 colliders. The first one's centre is at x = -4, midway between
        // points 0 and 1.
        Assert.Equal(ride.rope.segments - 1, ride.colliders.Length);
        Near(Ahead(-4f, 0.5f, 4f), ride.transform.TransformPoint(ride.colliders[0].center));
        // Points sit at x = -4.5 + i, so aiming at -1.4 picks the nearest point, index 3 at -1.5,
        // which the player is moved onto.
        Look(Ahead(-1.4f, 0.5f, 4f));
        Host.RunFrames(3);
        Assert.Equal("Rope", player.interactionTitleText.text);
        Tap(K.eKey);
        Assert.True(ride.attached);
        Near(ride.rope.ropeSegments[3].posNow, player.transform.localPosition);

        // Holding D carries the player 3 to 6 m along the rope, staying within rideDistance of its
        // line.
        Hold(K.dKey, 60);
        Host.RunFrames(30);
        Vector3 moved = player.transform.localPosition - ride.rope.ropeSegments[3].posNow;
        Assert.InRange(moved.x, 3f, 6f);
        Near(Vector3.right * moved.x, moved, ride.rideDistance);
        // Space ends the ride and leaves the player with an upward speed equal to jumpSpeed.
        Tap(K.spaceKey);
        Assert.False(ride.attached);
        Released();
        Assert.Equal(player.playerMovement.jumpSpeed, player.playerMovement.Rigidbody.velocity.y, 3);
    }

    [Fact]
    public void RideStopsAtTheEndEndsOnCollisionOrEAndTakesNoResource()
    {
        Begin();
        RideableRope ride = Rope();
        Vector3 grip = Ahead(-1.4f, 0.5f, 4f);
        Resource wood = Resource.SpawnResource(Resource.Type.Wood);
        wood.transform.position = Ahead(-1.5f, -0.5f, 2f);
        Click(wood.transform.position);
        // Clicking the rope while holding wood keeps the wood in hand, which Q then drops.
        Click(grip);
        Assert.Same(wood, player.currentCollectable);
        Tap(K.qKey);

        Inspect(grip);
        // After 180 frames of D the player has stopped within rideDistance + 0.05 of the rope's
        // end.
        Hold(K.dKey, 180);
        Near(ride.rope.endPosition, player.transform.localPosition, ride.rideDistance + 0.05f);
        // A collision with the dropped wood ends the ride.
        Host.SendCollisionEnter(player.gameObject, wood.gameObject, Vector3.down);
        Assert.False(ride.attached);
        Released();

        Inspect(grip);
        Assert.True(ride.attached);
        Tap(K.eKey);
        Assert.False(ride.attached);
        Released();
    }

    [Fact]
    public void FabricatorIsInspectedLikeTheOtherInspectables()
    {
        Begin();
        // The fabricator is built by hand: a 1 m collider to aim at, a camera focus 2 m ahead, and
        // a canvas on the same object.
        GameObject machine = Obj("Fabricator", Ahead(0f, -0.5f, 4f), 1f);
        Fabricator fabricator = machine.AddComponent<Fabricator>();
        fabricator.cameraFocus = Obj("Camera Focus", Ahead(0f, 0.5f, 2f), 0f).transform;
        fabricator.cameraFocus.SetParent(machine.transform);
        fabricator.canvas = machine.AddComponent<Canvas>();
        Transform camera = player.playerLook.transform;

        Inspect(machine.transform.position);
        Assert.Same(fabricator.cameraFocus, camera.parent);
        Assert.True(player.cursorCanvas.gameObject.activeSelf);
        // While inspected, the canvas uses the player's camera, and 30 frames bring the camera to
        // the focus.
        Assert.Same(player.playerLook.camera, fabricator.canvas.worldCamera);
        Host.RunFrames(30);
        Near(fabricator.cameraFocus.position, camera.position);

        // Leaving puts the camera back under the origin and clears the canvas camera.
        Tap(K.eKey);
        OnOrigin(camera);
        Released();
        Assert.Null(fabricator.canvas.worldCamera);
    }
}
