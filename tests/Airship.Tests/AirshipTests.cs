/*
 * Drives the airship building through device input alone and checks the airship groups that
 * result. Begin builds the scene, starts the game, clears the random scenery near the player and
 * spawns two part spawners, and it fills the fields that every helper reads, so each test calls it
 * first. Aim turns the camera with one frame of mouse delta. Pick, Preview and Put chain clicks
 * and waits to pick up a part, read the placement preview's colour and place the part. The tests
 * then check group membership, parenting, summed masses and which rigidbody each part reports.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

// The airships through the example's scene: two part spawners beside the spawned player, device input only.
public class AirshipTests
{
    /// <summary>
    /// Set by Begin and read by every helper below.
    /// </summary>
    GameScene scene;
    Transform player;
    PlayerInteract pi;
    GameObject[] spawners;

    void Begin()
    {
        scene = GameScene.Build();
        player = scene.StartGame();
        pi = player.GetComponent<PlayerInteract>();
        OptionsMenu.AssignControlValues(0);
        // A cleared building site: the island's trees, bushes and rocks are random.
        foreach (Collider c in Object.FindObjectsOfType<Collider>())
            if ((c.GetComponent<Extractable>() || c.name == "Rock") && (c.transform.position - player.position).magnitude < 20f)
                Object.Destroy(c.gameObject);
        // Spawned as PlayerDeath.RespawnAtStart does; their parts at x = 5 and -5, z = -2 - (row position).
        spawners = new[] { 5f, -5f }.Select(x =>
        {
            // Parented to the floating origin, so the local position set next is measured the same
            // way as the player's.
            GameObject s = Object.Instantiate(scene.partSpawnerPrefab, FloatingWorldOrigin.origin);
            // For x = 5 the spawner sits 5 units to the player's side, 1.5 below and 2 behind.
            s.transform.localPosition = player.localPosition + new Vector3(x, -1.5f, -2f);
            s.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            return s;
        }).ToArray();
        // Object.Destroy only takes effect at the end of a frame, so two frames pass before the
        // tests look for the scenery or the parts.
        Host.RunFrames(2);
    }

    /// <summary>
    /// The first T under spawner 0 or 1, inactive children included.
    /// </summary>
    T Part<T>(int spawner = 0) where T : Component => spawners[spawner].GetComponentInChildren<T>(true);

    // Turns the camera with the mouse so that the crosshair ray (through the player) meets the point.
    void Aim(Vector3 point)
    {
        // focusPosition is relative to the floating origin; subtracting both it and the origin's
        // position gives the world direction from the look focus to the point.
        Vector3 d = point - pi.playerLook.focusPosition - FloatingWorldOrigin.origin.position;
        Vector3 e = pi.cameraTransform.eulerAngles;
        // For d = (1, 0, 1) the yaw is 45; for d = (0, 1, 1) the pitch is -45, because a negative
        // x angle looks up.
        float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
        float s = pi.playerLook.lookSensitivity;
        // Each angle still to turn is divided by the look sensitivity, so this single frame of
        // delta covers the whole turn; the y delta is negated to match the pitch sign.
        Host.SetValue(Mouse.current.delta, new Vector2(Turn(e.y, yaw) / s, -Turn(e.x, pitch) / s));
        Host.RunFrames(1);
        // Zeroed again so the following frames do not keep turning the camera.
        Host.SetValue(Mouse.current.delta, Vector2.zero);
    }

    /// <summary>
    /// The signed shortest turn in [-180, 180): from 350 to 10 gives Repeat(200, 360) - 180 = 20.
    /// </summary>
    static float Turn(float from, float to) => Mathf.Repeat(to - from + 180f, 360f) - 180f;

    /// <summary>
    /// Half a unit out from the centre along the normal: the middle of that face on a one-unit
    /// part.
    /// </summary>
    static Vector3 Face(Component c, Vector3 normal) => c.transform.position + normal * 0.5f;

    static void Click() => TestSupport.Tap(Mouse.current.leftButton);

    static void E() => TestSupport.Tap(Keyboard.current.eKey);

    static void Drop() => TestSupport.Tap(Keyboard.current.qKey);

    /// <summary>
    /// The cast throws unless the part is a Collectable.
    /// </summary>
    void Pick(Component part)
    {
        Aim(part.transform.position);
        Click();
        Assert.True(((Collectable)part).heldByPlayer, part.name + " was not picked up");
    }

    // Aims at the target's face and waits for the preview; true when the preview shows the clear colour.
    bool Preview(Component target, Vector3 normal)
    {
        Aim(Face(target, normal));
        // Thirty frames let the preview follow the new aim before its colour is read.
        Host.RunFrames(30);
        // A red channel below 0.5 is read as the clear colour.
        return pi.previewMaterialColor.r < 0.5f;
    }

    void Put(Component part, Component target, Vector3 normal)
    {
        Pick(part);
        // Asserted here so a blocked spot fails at the preview and not at some later check.
        Assert.True(Preview(target, normal));
        Click();
        // Twenty-five frames let the placement finish before callers inspect the group.
        Host.RunFrames(25);
    }

    // Holds R and moves the mouse: the held part turns by 90 degrees.
    static void Rotate(Vector2 mouse)
    {
        // R is held for ten frames before the mouse moves; the one-frame delta of 1600 is what
        // turns the part.
        Host.Press(Keyboard.current.rKey);
        Host.RunFrames(10);
        Host.SetValue(Mouse.current.delta, mouse);
        Host.RunFrames(1);
        // Zeroed before R is let go, so the camera does not turn afterwards.
        Host.SetValue(Mouse.current.delta, Vector2.zero);
        Host.Release(Keyboard.current.rKey);
    }

    // A floating airship: the spawner's gravity core put on the research station (x = 4 and 5, z = -2).
    AirshipGroup Base()
    {
        ResearchStation research = Part<ResearchStation>();
        // The core goes on the research station's left face, which makes the station the group's
        // first part.
        Put(Part<GravityCore>(), research, Vector3.left);
        return research.AirshipGroup;
    }

    // Turns the held part with R and the mouse until its preview on the target's face is clear.
    int TurnUntilClear(Component target, Vector3 normal, Vector2 mouse)
    {
        // Returns 0 when the first preview is already clear; at 4 the loop ends without a fifth
        // preview, so 4 means none of the four tried rotations was clear.
        int turns = 0;
        for (; turns < 4 && !Preview(target, normal); turns++)
            Rotate(mouse);
        return turns;
    }

    // Until the part has eased into place (then it gets a body of its own, and falls: no ground holds it here).
    static void Settle(Collectable part)
    {
        // Stops at the first frame without a place coroutine, or after 60 frames whatever the
        // state.
        for (int i = 0; i < 60 && part.placeCoroutine != null; i++)
            Host.RunFrames(1);
    }

    /// <summary>
    /// The message shows both vectors when they are too far apart.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.05f) => Assert.True((expected - actual).magnitude < tolerance, expected + " vs " + actual);

    /// <summary>
    /// A held part moves under the floating origin without a body; placing it joins both parts into
    /// one group with one rigidbody.
    /// </summary>
    [Fact]
    public void PartIsPickedUpPreviewedAndPlacedOnAnotherPart()
    {
        Begin();
        ResearchStation research = Part<ResearchStation>();
        GravityCore core = Part<GravityCore>();
        Pick(research);
        Assert.Same(research, pi.currentCollectable);
        // While held, the part hangs from the floating origin and has no Rigidbody of its own.
        Assert.Same(FloatingWorldOrigin.origin, research.transform.parent);
        Assert.Null(research.GetComponent<Rigidbody>());
        // Aimed at empty sky ten units up, the click places nothing and the part stays held.
        Aim(player.position + Vector3.up * 10f);
        Click();
        Assert.True(research.heldByPlayer);
        Assert.True(Preview(core, Vector3.left));
        // The preview already puts the part one unit to the core's left, where it will be placed.
        Near(core.transform.position + Vector3.left, research.transform.position);
        Click();
        Host.RunFrames(25);

        AirshipGroup group = core.AirshipGroup;
        Assert.Same(group, research.AirshipGroup);
        Assert.Same(group.transform, research.transform.parent);
        Near(core.transform.position + Vector3.left, research.transform.position);
        // 8 = research station 3 + gravity core 5 (the station alone weighs 3, as the third test
        // shows).
        Assert.Equal(8f, group.rigidbody.mass);
        Assert.Null(core.GetComponent<Rigidbody>());
        Assert.Same(group.rigidbody, research.GetRigidbody());
        // After 25 frames the group's single body is falling.
        Assert.True(group.rigidbody.velocity.y < -1f);
    }

    /// <summary>
    /// Covers a blocked cell, dropping, an engine that joins by its back only, a diagonal face, and
    /// the station under the engine.
    /// </summary>
    [Fact]
    public void ValidSidesRotationObstructionAndDrop()
    {
        Begin();
        ResearchStation research = Part<ResearchStation>(), research2 = Part<ResearchStation>(1);
        AirshipGroup group = Base();
        Put(research2, research, Vector3.forward);
        Assert.Same(group, research2.AirshipGroup);

        // The cell beyond the second research station is taken by the spawner's respawn station.
        HorizontalRotator rotator = Part<HorizontalRotator>();
        Pick(rotator);
        // Blocked: the preview is not clear, and the click that follows leaves the rotator held.
        Assert.False(Preview(research2, Vector3.forward));
        Click();
        Assert.True(rotator.heldByPlayer);
        Vector3 held = rotator.transform.position;
        Drop();
        Host.RunFrames(25);
        Assert.Null(pi.currentCollectable);
        Assert.False(rotator.heldByPlayer);
        // Dropped, the rotator stays within 0.3 of where it was held and gets a Rigidbody of its
        // own.
        Near(held, rotator.transform.position, 0.3f);
        Assert.NotNull(rotator.GetComponent<Rigidbody>());

        // The engine joins only by its back: turned in 90 degree steps with R and the mouse until it fits.
        Engine engine = Part<Engine>();
        Pick(engine);
        Assert.False(Preview(research2, Vector3.left));
        Click();
        Assert.True(engine.heldByPlayer);
        // The first preview must fail, and one of the next three yaw turns must clear it.
        Assert.InRange(TurnUntilClear(research2, Vector3.left, new Vector2(1600f, 0f)), 1, 3);
        // A round part's face, whose normal is none of the sides, takes it on none.
        GravityCore round = Part<GravityCore>(1);
        // The box collider is replaced by a sphere so the hit normal on the diagonal is none of
        // the six sides.
        Object.Destroy(round.GetComponent<Collider>());
        round.gameObject.AddComponent<SphereCollider>().radius = 0.5f;
        Assert.False(Preview(round, new Vector3(1f, 1f, 0f).normalized));
        Assert.True(Preview(research2, Vector3.left));
        Click();
        Host.RunFrames(25);
        Assert.Same(group, engine.AirshipGroup);
        // The engine's forward points away from the station it backs onto.
        Near(Vector3.left, engine.transform.forward);

        // The engine takes nothing on its other sides, though the station's bottom faces it.
        RespawnStation station = Part<RespawnStation>();
        Pick(station);
        Assert.False(Preview(engine, Vector3.left));
        Assert.True(Preview(research2, Vector3.up));
        Click();
        Host.RunFrames(25);
        Assert.Same(group, station.AirshipGroup);
        Near(Vector3.up, station.transform.up);
        // 18 = station 3 + core 5 + station 3 + engine 4 + respawn station 3; the engine's 4
        // follows from the other four.
        Assert.Equal(18f, group.rigidbody.mass);
    }

    /// <summary>
    /// Tracks the parts list, the summed mass and the body each part is told about, through adds,
    /// removals and the group's break-up.
    /// </summary>
    [Fact]
    public void GroupTakesPartsAndTheirMassAndTellsThemItsBody()
    {
        Begin();
        ResearchStation research = Part<ResearchStation>();
        GravityCore core = Part<GravityCore>();
        RespawnStation station = Part<RespawnStation>();
        Rigidbody told = null;
        // Keeps the last body the research station was told about.
        research.OnRigidbodyChanged += body => told = body;
        Put(core, research, Vector3.left);
        AirshipGroup group = research.AirshipGroup;
        Assert.Same(group.rigidbody, told);
        Assert.Same(group.rigidbody, research.GetRigidbody());
        Assert.Null(research.GetComponent<Rigidbody>());
        // The target comes first, then the part placed on it.
        Assert.Equal(new IAirshipPart[] { research, core }, group.parts);
        Assert.Equal(8f, group.rigidbody.mass);

        Put(station, research, Vector3.up);
        Assert.Equal(3, group.parts.Count);
        // 11 = 8 + the respawn station's 3.
        Assert.Equal(11f, group.rigidbody.mass);
        Assert.Same(group.rigidbody, station.GetRigidbody());

        Pick(station);
        // Picking up removes the part from the group at once, with its mass.
        Assert.Equal(2, group.parts.Count);
        Assert.Equal(8f, group.rigidbody.mass);
        Assert.Null(station.AirshipGroup);
        Drop();

        // Taking the core leaves one part: the airship breaks up and the research station gets a body of its own.
        Host.RunFrames(25);
        Pick(core);
        // Unity's bool conversion is false for a destroyed object: the group itself is gone.
        Assert.False(group);
        Assert.Same(FloatingWorldOrigin.origin, research.transform.parent);
        Assert.Same(research.GetComponent<Rigidbody>(), told);
        Assert.Same(told, research.GetRigidbody());
        // The research station's own body carries only its own mass, 3.
        Assert.Equal(3f, told.mass);
    }

    /// <summary>
    /// A ShipPrefab whose children are parts and a plain collider turns into one group in the first
    /// frame.
    /// </summary>
    [Fact]
    public void ShipPrefabBuildsAnAirshipFromItsChildParts()
    {
        Begin();
        GameObject ship = new GameObject("Ship");
        ship.transform.SetParent(FloatingWorldOrigin.origin, false);
        ship.transform.localPosition = player.localPosition + new Vector3(2f, -1f, 3f);
        ship.AddComponent<ShipPrefab>();
        // Copies of the core, respawn station and research station from the spawner prefab, in the
        // prefab's child order.
        AirshipPart[] parts = scene.partSpawnerPrefab.transform.GetComponentsInChildren<AirshipPart>(true).Where(p => p is GravityCore || p is RespawnStation || p is ResearchStation)
            .Select(p => Object.Instantiate(p, ship.transform)).ToArray();
        // One unit apart along forward, so each part touches the next.
        for (int i = 0; i < 3; i++)
            parts[i].transform.localPosition = Vector3.forward * i;
        // A deck collider that is not a part, one unit below the first part.
        Transform deck = new GameObject("Deck").AddComponent<BoxCollider>().transform;
        deck.SetParent(ship.transform, false);
        deck.localPosition = Vector3.down;
        Host.RunFrames(1);

        AirshipGroup group = ship.GetComponent<AirshipGroup>();
        Assert.Equal(parts, group.parts.Cast<AirshipPart>());
        // 11 = 5 + 3 + 3.
        Assert.Equal(11f, group.rigidbody.mass);
        Assert.All(parts, p => Assert.True(p.AirshipGroup == group && p.GetRigidbody() == group.rigidbody && !p.GetComponent<Rigidbody>()));

        Pick(parts[0]);
        Assert.Equal(parts.Skip(1), group.parts.Cast<AirshipPart>());
        // From 11 to 6 is a loss of 5, the core's mass, so the first copied part was the core.
        Assert.Equal(6f, group.rigidbody.mass);
    }

    /// <summary>
    /// One engine lifts a floating group once toggled with E; the other pushes its own body until a
    /// second E spins it down.
    /// </summary>
    [Fact]
    public void EngineTogglesSpinsAndPushesItsAirshipOrItsOwnBody()
    {
        Begin();
        Engine engine = Part<Engine>(), lone = Part<Engine>(1);
        ResearchStation research = Part<ResearchStation>();
        // On top of a floating airship, its back down: it lifts the airship.
        AirshipGroup group = Base();
        Pick(engine);
        // Pitch turns (mouse y 1600) until the engine's back faces down onto the station.
        Assert.InRange(TurnUntilClear(research, Vector3.up, new Vector2(0f, 1600f)), 1, 3);
        Click();
        Host.RunFrames(25);
        Assert.Same(group, engine.AirshipGroup);
        Near(Vector3.up, engine.transform.forward);
        // E goes to the part under the crosshair, here the engine's left face.
        Aim(Face(engine, Vector3.left));
        E();
        Host.RunFrames(60);
        Assert.True(group.rigidbody.velocity.y > 0.5f);

        // Alone, it pushes its own body; E again spins it down within a second and it stops pushing.
        Aim(lone.transform.position);
        E();
        Host.RunFrames(40);
        Rigidbody own = lone.GetComponent<Rigidbody>();
        // The lone engine's forward is +x, so it pushes along x with next to no z.
        Near(Vector3.right, lone.transform.forward);
        Assert.True(own.velocity.x > 0.5f && Mathf.Abs(own.velocity.z) < 0.01f);
        Aim(lone.transform.position);
        E();
        Host.RunFrames(70);
        float spunDown = own.velocity.x;
        Host.RunFrames(30);
        // After 70 frames spun down, 30 more leave the x velocity unchanged to four decimals: no
        // push remains.
        Assert.Equal(spunDown, own.velocity.x, 4);
    }

    /// <summary>
    /// A toggled rotator spins its rotator body, and parts on it, or on parts riding it, are
    /// parented to the rotator and stay in the group.
    /// </summary>
    [Fact]
    public void HorizontalRotatorTurnsWhatIsPlacedOnIt()
    {
        Begin();
        HorizontalRotator rotator = Part<HorizontalRotator>();
        GravityCore core = Part<GravityCore>();
        ResearchStation research2 = Part<ResearchStation>(1);
        RespawnStation station = Part<RespawnStation>();
        AirshipGroup group = Base();
        // Set upright on the core's side with one turn.
        Pick(rotator);
        Aim(Face(core, Vector3.left));
        // One pitch turn, then five frames for previewRotation to follow.
        Rotate(new Vector2(0f, 1600f));
        Host.RunFrames(5);
        Near(Vector3.up, rotator.previewRotation * Vector3.up);
        Click();
        Host.RunFrames(25);
        Assert.Same(group, rotator.AirshipGroup);

        Aim(Face(rotator, Vector3.up));
        E();
        Host.RunFrames(10);
        // One radian a second about y.
        Near(Vector3.up, rotator.rotatorRigidbody.angularVelocity);
        Put(research2, rotator, Vector3.up);
        Assert.Same(rotator.rotator, research2.transform.parent);
        Assert.Same(group, research2.AirshipGroup);
        Near(rotator.transform.position + Vector3.up, research2.transform.position);
        float angle = research2.transform.eulerAngles.y;
        Host.RunFrames(30);
        // At 60 frames a second, 30 frames at 1 rad/s is about 28.6 degrees, inside 20 to 40.
        Assert.InRange(Turn(angle, research2.transform.eulerAngles.y), 20f, 40f);

        // A part put on a part that rides the rotator rides it too.
        Vector3 side = player.position - research2.transform.position;
        side.y = 0f;
        Put(station, research2, side.normalized);
        Assert.Same(rotator.rotator, station.transform.parent);
        Assert.Same(group, station.AirshipGroup);
        // One unit apart, to two decimals, although the station was placed on a turning part.
        Assert.Equal(1f, (station.transform.position - research2.transform.position).magnitude, 2);

        // Taking one off leaves the rotator and what else rides it.
        Pick(station);
        // Two frames for the removal to settle before the rotator is checked.
        Host.RunFrames(2);
        Assert.True(rotator.rotator);
        Assert.Same(rotator.rotator, research2.transform.parent);
        Assert.Null(research2.GetComponent<Rigidbody>());
        Assert.DoesNotContain(station, group.parts);
        Assert.Contains(research2, group.parts);
    }

    // A floating airship of research station, gravity core and respawn station; the other spawner's core goes on top.
    AirshipGroup Overload(GravityCore core2)
    {
        ResearchStation research = Part<ResearchStation>();
        AirshipGroup group = Base();
        Put(Part<RespawnStation>(), research, Vector3.forward);
        // With one core the group's body does not use gravity.
        Assert.False(group.rigidbody.useGravity);
        Pick(core2);
        Assert.True(Preview(research, Vector3.up));
        Click();
        Assert.Same(group, core2.AirshipGroup);
        Assert.False(group.allowPlacing);
        return group;
    }

    /// <summary>
    /// The second core overloads the group: it shakes, refuses new parts and, about two seconds
    /// later, breaks into single bodies.
    /// </summary>
    [Fact]
    public void SecondGravityCoreOverloadsTheAirshipWhichBreaksApart()
    {
        Begin();
        GravityCore core = Part<GravityCore>(), core2 = Part<GravityCore>(1);
        RespawnStation station = Part<RespawnStation>();
        AirshipGroup group = Overload(core2);
        Assert.NotEqual(Vector3.zero, group.rigidbody.velocity);

        // Nothing more goes on while it shakes.
        Engine engine = Part<Engine>();
        Pick(engine);
        Aim(Face(core, Vector3.left));
        // The crosshair is on the core, yet the click places nothing: the engine stays held and
        // the group keeps 4 parts.
        Assert.True(pi.RaycastFromCamera(out Transform hit) && hit == core.transform);
        Click();
        Assert.True(engine.heldByPlayer);
        Assert.Equal(4, group.parts.Count);

        // 130 frames, a little over two seconds at 60 a second.
        Host.RunFrames(130);
        Assert.False(group);
        Assert.Null(core2.AirshipGroup);
        // Every part has a body of its own again, flung away from the second core.
        foreach (AirshipPart part in new AirshipPart[] { core, station })
        {
            Assert.Null(part.AirshipGroup);
            Assert.Same(FloatingWorldOrigin.origin, part.transform.parent);
            Assert.Same(part.GetComponent<Rigidbody>(), part.Rigidbody);
            // The part's velocity relative to the second core must have a component above 0.5
            // pointing away from it.
            Vector3 away = part.transform.position - core2.transform.position, flung = part.Rigidbody.velocity - core2.Rigidbody.velocity;
            Assert.True(Vector3.Dot(away.normalized, flung) > 0.5f);
        }
    }

    /// <summary>
    /// Removing one core ends the overload; removing the last core turns gravity back on, and the
    /// group then lasts.
    /// </summary>
    [Fact]
    public void CollectingACoreStopsTheOverloadAndTheLastOneGivesGravityBack()
    {
        Begin();
        GravityCore core = Part<GravityCore>(), core2 = Part<GravityCore>(1);
        AirshipGroup group = Overload(core2);
        Pick(core);
        Assert.True(group.allowPlacing);
        // The other core is still in the group, so gravity stays off.
        Assert.False(group.rigidbody.useGravity);
        Drop();
        Pick(core2);
        Assert.True(group.rigidbody.useGravity);
        Assert.Equal(2, group.parts.Count);
        Host.RunFrames(130);
        Assert.True(group);
        // Still present after 130 frames with its two parts: no break-up.
        Assert.Equal(2, group.parts.Count);
    }

    /// <summary>
    /// E on a respawn station makes it the player's and spins it; a second station takes over and
    /// the first stops.
    /// </summary>
    [Fact]
    public void RespawnStationBecomesThePlayersActiveStationAndSpins()
    {
        Begin();
        RespawnStation first = Part<RespawnStation>(), second = Part<RespawnStation>(1);
        Aim(first.transform.position);
        E();
        Assert.Same(first, pi.respawnStation);
        Assert.True(first.isActive && first.activeRenderer.activeSelf);
        float angle = first.spinObject.localEulerAngles.y;
        Host.RunFrames(30);
        // 45 degrees in 30 frames, that is 90 degrees a second.
        Assert.Equal(45f, Turn(angle, first.spinObject.localEulerAngles.y), 0);

        Aim(second.transform.position);
        E();
        Assert.Same(second, pi.respawnStation);
        Assert.True(second.isActive && second.activeRenderer.activeSelf);
        Assert.False(first.isActive || first.activeRenderer.activeSelf);
        angle = first.spinObject.localEulerAngles.y;
        Host.RunFrames(30);
        Assert.Equal(angle, first.spinObject.localEulerAngles.y);
    }

    /// <summary>
    /// Placed on the island, the station eases into place and gets its own 3-unit body; picking it
    /// up removes the body again.
    /// </summary>
    [Fact]
    public void ResearchStationIsPlacedOnTheGroundAndPickedUpAgain()
    {
        Begin();
        ResearchStation research = Part<ResearchStation>();
        Pick(research);
        // Down and behind the player, onto the island.
        Aim(player.position + new Vector3(0f, -3f, -3f));
        Host.RunFrames(30);
        Assert.True(pi.RaycastFromCamera(out RaycastHit ground));
        Assert.StartsWith("Island", ground.collider.name);
        Assert.True(pi.previewMaterialColor.r < 0.5f);
        Click();
        Settle(research);
        // Its centre ends half a unit out along the ground's normal, with its up matching that
        // normal.
        Near(ground.point + ground.normal * 0.5f, research.transform.position);
        Near(ground.normal, research.transform.up);
        Rigidbody own = research.GetComponent<Rigidbody>();
        Assert.Equal(3f, own.mass);
        Assert.Same(own, research.GetRigidbody());
        Assert.Null(research.AirshipGroup);

        Pick(research);
        Assert.Null(research.GetComponent<Rigidbody>());
    }

    /// <summary>
    /// Placed on the ground the balloon shows its platform; tied to a floating airship it floats on
    /// its rope above the hook without sinking the airship.
    /// </summary>
    [Fact]
    public void PlatformBalloonFloatsOnItsRopeOverABodyAndEasesOntoTheGround()
    {
        Begin();
        ResearchStation research = Part<ResearchStation>();
        PlatformBalloon balloon = Part<PlatformBalloon>();
        GameObject platform = balloon.basePlatform.gameObject;
        // Builds a floating airship for the balloon to be tied to; the group itself is not kept.
        Base();
        Pick(balloon);
        Aim(player.position + new Vector3(0f, -3f, -3f));
        Assert.True(pi.RaycastFromCamera(out RaycastHit ground));
        Click();
        Settle(balloon);
        Near(ground.point + ground.normal * 0.5f, balloon.transform.position);
        Assert.NotNull(balloon.GetComponent<Rigidbody>());
        Assert.True(platform.activeSelf);

        Pick(balloon);
        // While held, the platform and the top line are hidden.
        Assert.False(platform.activeSelf || balloon.topLineRenderer.enabled);
        Assert.True(Preview(research, Vector3.up));
        float y = research.transform.position.y;
        Click();
        Assert.False(balloon.heldByPlayer);
        Assert.True(platform.activeSelf && balloon.topLineRenderer.enabled);
        // The balloon keeps a body of its own rather than joining the group.
        Assert.Same(balloon.GetComponent<Rigidbody>(), balloon.Rigidbody);
        // It lifts its body and its platform: the floating airship it is tied to does not sink.
        Host.RunFrames(180);
        Vector3 hook = balloon.hook.position;
        // After three seconds it floats 2.5 to 3.5 units above its hook.
        Assert.InRange(balloon.transform.position.y - hook.y, 2.5f, 3.5f);
        Assert.True(platform.transform.position.y < hook.y && research.transform.position.y >= y);
        // The rope's end is held relative to the floating origin, hence the subtraction.
        Near(Face(research, Vector3.up) - FloatingWorldOrigin.origin.position, balloon.bottomRope.endPosition, 0.1f);
    }

    /// <summary>
    /// A floating rock lends its body, mass and drag to the group built on it, and gets them back
    /// when the group breaks up.
    /// </summary>
    [Fact]
    public void FloatingRockHandsItsBodyMassAndDragToTheAirshipBuiltOnIt()
    {
        Begin();
        // A fixed seed so the rock field is the same on every run.
        Random.InitState(7);
        scene.rockFields.GenerateRockField(new Vector2Int(1, 1));
        FloatingRigidbody rock = null;
        // Runs up to 600 frames until a floating rigidbody that is also extractable exists.
        for (int i = 0; i < 600 && !rock; i++)
        {
            Host.RunFrames(1);
            rock = Object.FindObjectsOfType<FloatingRigidbody>().FirstOrDefault(f => f.GetComponent<Extractable>());
        }
        // Met by the player: the rock field's rock floats beside the island.
        rock.transform.position = player.position + new Vector3(0f, -1.5f, -6f);
        // Stopped spinning so the faces the crosshair meets stay put.
        rock.Rigidbody.angularVelocity = Vector3.zero;
        Extractable extractable = rock.GetComponent<Extractable>();
        float mass = rock.mass, drag = rock.Rigidbody.drag;

        ResearchStation research = Part<ResearchStation>();
        Pick(research);
        // The user moves the crosshair over the rock's random faces until the preview clears.
        foreach (Vector3 offset in new[] { Vector3.zero, Vector3.up * 0.4f, Vector3.left * 0.4f, Vector3.right * 0.4f })
        {
            // Tried in turn: the rock's centre, then 0.4 up, left and right.
            Aim(rock.transform.position + offset);
            Host.RunFrames(30);
            if (pi.previewMaterialColor.r < 0.5f) break;
        }
        Assert.True(pi.previewMaterialColor.r < 0.5f);
        Click();
        AirshipGroup group = rock.AirshipGroup;
        Assert.Same(group, research.AirshipGroup);
        Assert.False(group.rigidbody.useGravity);
        // The group weighs the rock plus the research station's 3.
        Assert.Equal(mass + 3f, group.rigidbody.mass);
        Assert.Equal(drag, group.rigidbody.drag);
        Assert.Same(group.rigidbody, rock.Rigidbody);
        // The extractable is handed the group's body too.
        Assert.Same(group.rigidbody, extractable.rigidbody);
        Host.RunFrames(25);
        // The rock's own Rigidbody is removed only after the 25 frames.
        Assert.Null(rock.GetComponent<Rigidbody>());

        // Taking the station back leaves the rock alone: it floats on a body of its own again.
        Pick(research);
        Assert.False(group);
        Rigidbody own = rock.GetComponent<Rigidbody>();
        Assert.Same(own, rock.Rigidbody);
        Assert.Same(own, extractable.rigidbody);
        Assert.False(own.useGravity);
        Assert.Equal(mass, own.mass);
        Assert.Equal(drag, own.drag);
        // Back to layer 0 once alone.
        Assert.Equal(0, rock.gameObject.layer);
    }
}
