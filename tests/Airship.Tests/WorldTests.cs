/*
 * Tests that drive the game world through a Host that steps frames and feeds input, checking what
 * each test itself produced. Each test builds a GameScene or IslandToolScene and moves the player
 * chunk by chunk with Walk. RunUntil then polls until background generation fills the static
 * ProceduralIslands.chunks dictionary. The checks cover visibility, placement, mesh shape,
 * decoration, cleanup, and the island tool's camera, UI and debug data. The chunks dictionary and
 * cleanupList are static and shared between scenes, so assertions look only at entries the test
 * put there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Tests check only what they made: rock island threads of an old scene may finish into a new one.
public class WorldTests
{
    /// <summary>
    /// Static and shared by every scene built in the process, so entries from earlier tests may
    /// still be present.
    /// </summary>
    static Dictionary<Vector2Int, IChunkObject> Chunks => ProceduralIslands.chunks;

    /// <summary>
    /// Polls the condition once per frame, sleeping a millisecond so generation threads get time to
    /// finish. The test fails after 60 seconds instead of hanging.
    /// </summary>
    static void RunUntil(Func<bool> done)
    {
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 60);
            Host.RunFrames(1);
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Returns the 3×3 block of chunk coordinates centred on c, nine entries with x as the outer
    /// loop. For (3,0) that is x 2..4 and y -1..1.
    /// </summary>
    static Vector2Int[] Around(Vector2Int c) => (from x in new[] { -1, 0, 1 } from y in new[] { -1, 0, 1 } select new Vector2Int(c.x + x, c.y + y)).ToArray();

    /// <summary>
    /// A chunk still generating holds an EmptyChunkObject placeholder, so it does not count as
    /// loaded.
    /// </summary>
    static bool Loaded(Vector2Int c) => Chunks.TryGetValue(c, out IChunkObject chunk) && !(chunk is EmptyChunkObject);

    static void Walk(Transform player, Vector2Int chunk)
    {
        // Chunks are 500 units square, so this puts the player at the chunk centre and keeps the
        // height. Chunk (3,0) gives x 1750 and z 250. The single frame lets the world react to the
        // move.
        player.localPosition = new Vector3(chunk.x * 500 + 250, player.localPosition.y, chunk.y * 500 + 250);
        Host.RunFrames(1);
    }

    // Only the player's own chunk in view; the given chances of a rock island and a rock field.
    static Transform StartNarrow(GameScene scene, float rockIsland, float rockField)
    {
        Transform player = scene.StartGame();
        // A view distance of 0 means only the player's own chunk is active, so each Walk generates
        // exactly one new chunk.
        scene.world.chunkViewDistance = 0;
        // Every chunk object not named "Rock Island" gets the rock-field chance.
        scene.world.chunkObjects.ForEach(c => c.spawnChance = c.name == "Rock Island" ? rockIsland : rockField);
        return player;
    }

    /// <summary>
    /// Checks x and z only, and both borders are inclusive, so a point on a shared edge counts as
    /// inside both chunks.
    /// </summary>
    static bool InChunk(Vector3 p, Vector2Int c) => p.x >= c.x * 500 && p.x <= c.x * 500 + 500 && p.z >= c.y * 500 && p.z <= c.y * 500 + 500;

    // Closed, wound one way (each directed edge once, its reverse once), convex and facing out.
    static void AssertClosedConvex(Mesh mesh)
    {
        Vector3[] v = mesh.vertices;
        int[] t = mesh.triangles;
        // The tolerance grows with the mesh's reach. A mesh reaching 5 units gets 1e-4 × 6 = 6e-4.
        float tolerance = 1e-4f * (1f + v.Max(p => p.magnitude));
        HashSet<(Vector3, Vector3)> edges = new HashSet<(Vector3, Vector3)>();
        for (int i = 0; i < t.Length; i += 3)
        {
            // n follows the triangle's winding. With outward winding, every other vertex must lie
            // behind it.
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]], n = Vector3.Cross(b - a, c - a).normalized;
            // Edges are keyed by vertex positions, not indices. A directed edge seen twice means
            // two faces wound the same way on one edge, and HashSet.Add returning false fails the
            // check.
            Assert.True(v.All(p => Vector3.Dot(p - a, n) < tolerance) && edges.Add((a, b)) && edges.Add((b, c)) && edges.Add((c, a)));
        }
        // Every directed edge needing its reverse proves the surface is closed. The count check
        // rejects an empty mesh.
        Assert.True(edges.Count > 0 && edges.All(e => edges.Contains((e.Item2, e.Item1))));
    }

    /// <summary>
    /// The cross-product magnitude is twice the triangle area; the factor cancels in OnSurface's
    /// comparisons.
    /// </summary>
    static float Area(Vector3 a, Vector3 b, Vector3 c) => Vector3.Cross(b - a, c - a).magnitude;

    static bool OnSurface(Mesh mesh, Vector3 p)
    {
        Vector3[] v = mesh.vertices;
        // Reads the vertex array as consecutive triangle triples and ignores the index buffer. A
        // point lies on a triangle when its three sub-triangle areas sum to the whole; a point off
        // the plane or outside makes the sum larger. The tolerance is 1e-3 of the area plus 1e-4.
        return Enumerable.Range(0, v.Length / 3).Any(i => Mathf.Abs(Area(p, v[i * 3], v[i * 3 + 1]) + Area(p, v[i * 3 + 1], v[i * 3 + 2])
            + Area(p, v[i * 3 + 2], v[i * 3]) - Area(v[i * 3], v[i * 3 + 1], v[i * 3 + 2])) <= 1e-3f * Area(v[i * 3], v[i * 3 + 1], v[i * 3 + 2]) + 1e-4f);
    }

    static Island Generate(IslandToolScene scene)
    {
        // The old reference is kept so the wait ends only when a different island object is set. A
        // click that produces nothing fails after RunUntil's 60 seconds.
        Island previous = scene.generator.island;
        Host.SendPointerEvent(scene.generateButton.gameObject, PointerEventType.Down);
        RunUntil(() => scene.generator.island != previous);
        return scene.generator.island;
    }

    [Fact]
    public void StartIslandEndsLoading_ChunksFollowPlayer()
    {
        GameScene scene = GameScene.Build();
        RectTransform loading = scene.startMenu.loadingObject;
        // The spawn roll takes the first chunk object within its chance: they are sorted by it, whatever their order.
        scene.world.chunkObjects.Add(new ProceduralIslands.ChunkObject("Nothing", 0f));
        // Time stays frozen at 0 while the start chunk is loading and must be 1 as soon as its
        // island exists.
        RunUntil(() =>
        {
            bool arrived = Chunks.TryGetValue(Vector2Int.zero, out IChunkObject start) && start is Island;
            Assert.Equal(arrived ? 1f : 0f, Time.timeScale);
            return arrived;
        });
        // The added zero-chance object sorts first, ahead of the scene's own entries.
        Assert.Equal(new[] { 0f, 15f, 30f }, scene.world.chunkObjects.Select(c => c.spawnChance));
        // The loading panel first slides below -100, then by frame 70 it is destroyed, which
        // Unity's null comparison reports.
        Host.RunFrames(30);
        Assert.True(loading && loading.anchoredPosition.y < -100f);
        Host.RunFrames(40);
        Assert.True(loading == null);

        Transform player = scene.StartGame();
        Vector2Int away = new Vector2Int(3, 0);
        // Exactly the nine surrounding chunks must be active, no more.
        bool ActiveAround(Vector2Int c) => new HashSet<Vector2Int>(scene.world.activeChunks).SetEquals(Around(c));
        Assert.True(ActiveAround(Vector2Int.zero));
        RunUntil(() => Around(Vector2Int.zero).All(Loaded));
        // Kept so the later return can check that the same objects are reused rather than
        // regenerated.
        IChunkObject[] near = Around(Vector2Int.zero).Select(c => Chunks[c]).ToArray();
        void Shown(IChunkObject[] chunks, bool shown) => Assert.All(chunks, c => Assert.Equal(shown, c.GetGameObject().activeSelf));
        Shown(near, true);

        // Three chunks away the new 3×3 block (x 2..4) no longer overlaps the old one (x -1..1),
        // so every near chunk must be hidden.
        Walk(player, away);
        Assert.True(ActiveAround(away));
        Shown(near, false);
        RunUntil(() => Around(away).All(Loaded));
        IChunkObject[] far = Around(away).Select(c => Chunks[c]).ToArray();

        Walk(player, Vector2Int.zero);
        Shown(far, false);
        // Going back finds the original objects in the dictionary.
        Assert.Equal(near, Around(Vector2Int.zero).Select(c => Chunks[c]));
        Shown(near, true);

        // A rock field and a rock island that finish out of the player's view stay hidden until the player comes.
        Vector2Int field = new Vector2Int(-3, 0), rock = new Vector2Int(-3, 1);
        // Both targets lie at x -3, outside the block around the origin.
        scene.rockFields.GenerateRockField(field);
        scene.world.GenerateRockIsland(rock);
        RunUntil(() => Loaded(field) && Loaded(rock));
        IChunkObject[] late = { Chunks[field], Chunks[rock] };
        Shown(late, false);
        // (-3,1) falls inside the 3×3 block around (-3,0), so one walk brings both into view.
        Walk(player, field);
        Shown(late, true);
    }

    [Fact]
    public void ChunkGetsIsland_RimDown_MirroredBottom()
    {
        GameScene scene = GameScene.Build();
        // Both chances are 0, so new chunks are expected to become plain islands.
        Transform player = StartNarrow(scene, 0f, 0f);
        // Far rows are used so these chunks are generated by this test, not left over from another
        // scene.
        Vector2Int left = new Vector2Int(0, 20), here = new Vector2Int(0, 21);
        Walk(player, left);
        Walk(player, here);
        RunUntil(() => Chunks[left] is Island && Chunks[here] is Island);
        // With view distance 0, (0,20) leaves view once the player steps to (0,21), so its top is
        // inactive.
        Assert.False(((Island)Chunks[left]).topGameObject.activeSelf);

        Island island = (Island)Chunks[here];
        Transform top = island.topGameObject.transform, bottom = island.bottomGameObject.transform;
        Assert.True(InChunk(top.localPosition, here));
        // The rendered mesh must be the collider's mesh, so what is seen is what collides.
        Assert.All(new[] { top, bottom }, t => Assert.True(t.gameObject.activeSelf && t.parent == FloatingWorldOrigin.origin && t.GetComponent<MeshRenderer>()
            && t.GetComponent<MeshFilter>().mesh == t.GetComponent<MeshCollider>().sharedMesh));

        // The bottom hangs under the top, at the same x and z, its rim on the top's rim.
        float rim = top.TransformPoint(Vector3.up * island.topMeshData.MinVertexHeight).y;
        Assert.All(island.bottomMeshData.vertices, v =>
        {
            // Offsets are taken from the top's position. The horizontal match shows the bottom
            // shares the top's x and z with no horizontal rotation or scaling.
            Vector3 p = bottom.TransformPoint(v) - top.position;
            Assert.True(p.y <= rim - top.position.y + 1e-2f && Mathf.Abs(p.x - v.x) + Mathf.Abs(p.z - v.z) < 1e-2f);
        });
        // At least one bottom vertex sits on the rim, so the two halves meet without a gap.
        Assert.Contains(island.bottomMeshData.vertices, v => Mathf.Abs(bottom.TransformPoint(v).y - rim) < 1e-2f);

        // Samples the colour map at 1001 evenly spaced points from 0 to 1.
        Color32[] onMap = Enumerable.Range(0, 1001).Select(i => (Color32)island.settings.colorMap.Evaluate(i / 1000f)).ToArray();
        foreach ((IslandGenerator.MeshData data, float height) in new[] { (island.topMeshData, island.settings.topHeight), (island.bottomMeshData, island.settings.bottomHeight) })
        {
            Vector3[] v = data.vertices;
            float max = data.MaxVertexHeight;
            // Each half spans symmetric heights: its minimum equals minus its maximum, and the
            // maximum stays within the configured height.
            Assert.True(max > 0f && max <= height && data.MinVertexHeight == -max && v.All(p => p.y >= -max && p.y <= max));
            // The edge vertices lie on the rim, where top and bottom meet.
            Assert.Contains(v, p => p.y == -max);
            // Each vertex colour must be within 3 summed channel units of some sampled map colour,
            // allowing for byte rounding.
            Assert.All(data.colors, c => Assert.Contains(onMap, m => Math.Abs(m.r - c.r) + Math.Abs(m.g - c.g) + Math.Abs(m.b - c.b) <= 3));
        }
    }

    [Fact]
    public void IslandDecoratedOnItsSurface_DistinctTriangles_Density()
    {
        GameScene scene = GameScene.Build();
        scene.StartGame();
        // A few frames let the start island finish decorating.
        Host.RunFrames(10);
        Island island = (Island)Chunks[Vector2Int.zero];
        Mesh mesh = island.topGameObject.GetComponent<MeshFilter>().mesh;
        Extractable[] found = island.topGameObject.transform.GetComponentsInChildren<Extractable>(true);
        Extractable[] rocks = found.Where(e => e.type == Resource.Type.Stone).ToArray(), plants = found.Except(rocks).ToArray();
        // For example, a 20×20 island has a diagonal of 28.28; at 0.1 rocks per metre that rounds
        // to 3 rocks.
        Assert.Equal(Mathf.RoundToInt(island.settings.size.magnitude * scene.rocks.rocksPerMeter), rocks.Length);
        foreach (Extractable rock in rocks)
        {
            Assert.True(OnSurface(mesh, rock.transform.localPosition) && rock.GetComponent<MeshCollider>().convex && rock.mass >= 1f);
            Assert.Equal(rock.mass * scene.rocks.rockExtractTimeMultiplier, rock.extractionTime);
        }
        Assert.True(plants.Any(p => p.type == Resource.Type.Wood) && plants.Any(p => p.type == Resource.Type.Fiber));
        foreach (Extractable plant in plants)
        {
            // The scene's foliage: sizes 1 to 2, masses 2 to 6.
            Assert.True(OnSurface(mesh, plant.transform.localPosition - Vector3.up * scene.world.trees[0].yDisplacement));
            // Mass grows linearly with scale: a plant at scale 1.5 gets (0.5 × 4) + 2 = 4.
            Assert.Equal((plant.transform.localScale.x - 1f) * 4f + 2f, plant.mass, 3);
        }

        Transform top = island.topGameObject.transform;
        // Returns only the children appended by the call, read by index from the old child count
        // onward.
        Transform[] Added(Action generate)
        {
            int before = top.childCount;
            generate();
            return Enumerable.Range(before, top.childCount - before).Select(top.GetChild).ToArray();
        }

        // Restricting trees[1] to snow on a desert island leaves only trees[0] (oak) eligible.
        scene.world.trees[1].biomes = new[] { new ProceduralObject.Biome { biome = Biomes.Biome.Snow } };
        scene.world.objectAbundanceMultiplier = 0.2f;
        island.biome = Biomes.Biome.Desert;
        Transform[] trees = Added(() => scene.world.GenerateObjects(island, mesh, scene.world.trees, 1));
        Assert.True(trees.Length > 20 && trees.All(t => t.name.StartsWith("Oak")));
        // No two trees share a position.
        Assert.Equal(trees.Length, trees.Select(t => t.localPosition).Distinct().Count());
        scene.world.trees[0].biomes = scene.world.trees[1].biomes;
        // Once trees[0] is also snow-only, nothing on the desert island qualifies.
        Assert.Empty(Added(() => scene.world.GenerateObjects(island, mesh, scene.world.trees, 1)));

        int triangles = island.topMeshData.triangles.Length / 3;
        GameObject oak = scene.world.trees[0].variants[0], stone = Resources.Load<GameObject>("GameObjects/ResourceStone");
        // Chance 0 places nothing. Chance 1 places exactly one object per triangle of the top
        // mesh.
        Assert.Empty(Added(() => ObjectGenerator.GenerateObjects(island, 3, oak, 0f)));
        Assert.Equal(triangles, Added(() => ObjectGenerator.GenerateObjects(island, 3, oak, 1f)).Length);
        Transform[] stones = Added(() => ObjectGenerator.GenerateRigidbodies(island, 4, stone, 1f));
        Assert.Equal(triangles, stones.Length);
        // The first stone rests on the highest vertex of the first triangle, raised by half its
        // own height.
        Assert.Equal(island.topMeshData.vertices.Take(3).Max(c => c.y) + stone.transform.localScale.y / 2f, stones[0].localPosition.y, 4);
    }

    [Fact]
    public void RockIslandsFlatConvexPlacedDecorated()
    {
        GameScene scene = GameScene.Build();
        // A rock-island chance of 100 makes each newly entered chunk a rock island.
        Transform player = StartNarrow(scene, 100f, 0f);
        Vector2Int[] coords = { new Vector2Int(20, 0), new Vector2Int(21, -3) };
        foreach (Vector2Int c in coords)
            Walk(player, c);
        RunUntil(() => coords.All(c => Chunks[c] is RockIsland));
        // Extra frames let decoration finish after the meshes exist.
        Host.RunFrames(20);
        foreach (Vector2Int c in coords)
        {
            RockIsland rockIsland = (RockIsland)Chunks[c];
            Transform t = rockIsland.gameObject.transform;
            Mesh mesh = t.GetComponent<MeshFilter>().mesh;
            Assert.True(t.parent == FloatingWorldOrigin.origin && InChunk(t.localPosition, c) && t.GetComponent<MeshCollider>().convex && mesh.vertices.Max(v => v.magnitude) < 500f);
            // Each vertex is used by exactly one triangle slot in order, which is the layout
            // OnSurface's triple reading needs.
            Assert.Equal(Enumerable.Range(0, mesh.vertexCount), mesh.triangles);
            AssertClosedConvex(mesh);
            // The rock island's biome must match the one derived from its material colour.
            Assert.Equal(Biomes.GetBiome(t.GetComponent<MeshRenderer>().material.GetColor("MainColor")), rockIsland.GetBiome());
            Extractable[] found = t.GetComponentsInChildren<Extractable>(true);
            Assert.True(found.Count(e => e.type == Resource.Type.Stone) >= 2);
            // Stones sit directly on the surface. Foliage is lifted by the tree offset, which is
            // removed before the check.
            Assert.All(found, e => Assert.True(OnSurface(mesh, e.transform.localPosition - Vector3.up * (e.type == Resource.Type.Stone ? 0f : scene.world.trees[0].yDisplacement))));
        }
    }

    [Fact]
    public void RockFieldsOneAtATime_FloatingStoneRocks()
    {
        GameScene scene = GameScene.Build();
        // A rock-field chance of 100 makes every newly entered chunk a rock field.
        Transform player = StartNarrow(scene, 0f, 100f);
        Vector2Int first = new Vector2Int(30, 0), second = new Vector2Int(31, 2);
        Walk(player, first);
        Walk(player, second);
        RunUntil(() => Chunks[first] is RockField);
        // When the first field is done the second is still a placeholder, so fields are generated
        // one at a time.
        Assert.IsType<EmptyChunkObject>(Chunks[second]);
        RunUntil(() => Chunks[second] is RockField);
        Host.RunFrames(2); // a fixed step for the last rock's spin
        Walk(player, first); // finished out of view, the first field shows once the player is back
        Host.RunFrames(2);

        foreach (Vector2Int c in new[] { first, second })
        {
            RockField field = (RockField)Chunks[c];
            Transform t = field.gameObject.transform;
            Assert.True(t.parent == FloatingWorldOrigin.origin && field.rocks.Count > 0 && InChunk(t.localPosition, c));
            foreach (GameObject rock in field.rocks)
            {
                Rigidbody body = rock.GetComponent<Rigidbody>();
                Extractable stone = rock.GetComponent<Extractable>();
                // The floating, wind and extraction components must all drive the same rigidbody.
                Assert.Equal(new[] { body, body, body }, new[] { rock.GetComponent<FloatingRigidbody>().Rigidbody, rock.GetComponent<WindObject>().rigidbody, stone.rigidbody });
                // Rocks float free: dynamic, without gravity, and not extractable until enabled.
                Assert.True(rock.transform.parent == t && !body.isKinematic && !body.useGravity && !stone.enabled && stone.type == Resource.Type.Stone);
                Assert.True(body.mass >= 1f && body.angularVelocity.magnitude > 0f && body.drag == scene.rockFields.rockLinearDrag);
                // Extraction time is truncated to a whole number. A mass of 2.5 with a multiplier
                // of 3 gives 7.5, stored as 7.
                Assert.Equal((body.mass, body.mass, (float)(int)(body.mass * scene.rocks.rockExtractTimeMultiplier)), (rock.GetComponent<FloatingRigidbody>().mass, stone.mass, stone.extractionTime));
            }
        }

        GameObject pushed = ((RockField)Chunks[first]).rocks[0];
        Vector3 start = pushed.transform.localPosition;
        Host.RunFrames(60);
        // After a second of frames the rock must have moved along the wind direction.
        Assert.True(Vector3.Dot(pushed.transform.localPosition - start, WindObject.windForce) > 0f);
    }

    [Fact]
    public void RocksAndHullsClosedConvexOfTheirSize()
    {
        GameScene.Build();
        // Seed, size and jitter vary together; the jitter bounds how far vertices may stray.
        foreach ((int seed, Vector3 size, float jitter) in new[] { (1, Vector3.one, 0.4f), (2, new Vector3(3f, 1f, 2f), 0.1f), (3, Vector3.one * 5f, 0.3f) })
        {
            Mesh rock = RockGenerator.GenerateRock(seed, RockGenerator.defaultVerticesPerMeter, size, jitter);
            AssertClosedConvex(rock);
            Vector3[] v = rock.vertices;
            // For size 1 and jitter 0.4 the bound is 0.6 on each axis.
            Vector3 reach = size * (0.5f + jitter / 4f) + Vector3.one * 1e-4f;
            Assert.True(v.All(p => Mathf.Abs(p.x) <= reach.x && Mathf.Abs(p.y) <= reach.y && Mathf.Abs(p.z) <= reach.z));
            // The rock must span more than half its size in x, so it has not collapsed.
            Assert.True(v.Max(p => p.x) - v.Min(p => p.x) > size.x / 2f);
        }

        RockGenerator.ThreadMesh Points(float size, int max) => RockGenerator.GenerateRockThreadSafe(RockGenerator.MeshToThreadMesh(RockGenerator.primitiveSphere), 9, 4, Vector3.one * size, 0.5f, true, max);
        // The small rock gives 10 vertices. The large one is cut to the 200 cap, and with a cap of
        // 5000 it reaches 692.
        Assert.Equal(new[] { 10, 200, 692 }, new[] { Points(0.5f, 200), Points(100f, 200), Points(100f, 5000) }.Select(m => m.vertices.Length));
    }

    [Fact]
    public void CleanupDropsFallenAndFar_KeepsNearAndStationShips()
    {
        GameScene scene = GameScene.Build();
        Transform player = scene.StartGame(), view = player.GetComponent<PlayerInteract>().cameraTransform;
        Host.RunFrames(30);
        // The player picks the object up from the crosshair ray and drops it with Q; once eased down, it is moved off by the offset.
        GameObject Left(Vector3 offset, GameObject go)
        {
            // Two units in front of the camera, where the crosshair ray hits it.
            go.transform.position = view.position + view.forward * 2f;
            TestSupport.Tap(Mouse.current.leftButton);
            TestSupport.Tap(Keyboard.current.qKey);
            // Frames for the dropped object to ease down before it is moved.
            Host.RunFrames(25);
            go.transform.localPosition = player.localPosition + offset;
            return go;
        }
        GameObject[] Airship(Vector3 offset, bool active)
        {
            // Each airship comes from its own spawner under the floating origin.
            Transform spawner = UnityEngine.Object.Instantiate(scene.partSpawnerPrefab, FloatingWorldOrigin.origin).transform;
            RespawnStation station = spawner.GetComponentInChildren<RespawnStation>();
            Engine engine = spawner.GetComponentInChildren<Engine>();
            Left(offset, station.gameObject);
            Left(offset, engine.gameObject);
            // The station founds the group and the engine joins it.
            AirshipGroup.CreateGroup(station).AddPart(engine);
            station.isActive = active;
            return new[] { station.gameObject, engine.gameObject };
        }

        GameObject Wood() => Resource.SpawnResource(Resource.Type.Wood).gameObject;
        // Kept: an active-station airship 3000 away and wood 100 to the side. The wood is carried
        // twice, first dropped at the player, then moved 100 right.
        GameObject[] keep = Airship(new Vector3(3000f, 0f, 0f), true).Append(Left(Vector3.right * 100f, Left(Vector3.zero, Wood()))).ToArray();
        // Dropped: an inactive-station airship 3000 behind, wood 600 below and wood 2000 to the
        // side.
        GameObject[] drop = Airship(new Vector3(0f, 0f, -3000f), false).Concat(new[] { Left(Vector3.down * 600f, Wood()), Left(Vector3.right * 2000f, Wood()) }).ToArray();
        // Every dropped object is registered for cleanup, in the order it was dropped.
        Assert.Equal(keep.Concat(drop), ProceduralIslands.cleanupList);
        // One frame per object plus one; no unload has happened yet, so nothing is removed.
        Host.RunFrames(keep.Length + drop.Length + 1);
        Assert.All(keep.Concat(drop), go => Assert.True(go));

        // Walking on unloads the chunks behind: a cleanup pass runs over what was left.
        Walk(player, new Vector2Int(-1, 0));
        Host.RunFrames(keep.Length + drop.Length + 1);
        Assert.All(keep, go => Assert.True(go));
        // Only the dropped objects are destroyed, and the cleanup list keeps the rest.
        Assert.All(drop, go => Assert.True(go == null));
        Assert.Equal(keep, ProceduralIslands.cleanupList);
    }

    [Fact]
    public void ToolGeneratesOnClick_ReplacesIsland()
    {
        IslandToolScene scene = IslandToolScene.Build();
        SingleIslandGenerator g = scene.generator;
        Host.RunFrames(1);
        // Two presses in a row: the second must not start a second island.
        Host.SendPointerEvent(scene.generateButton.gameObject, PointerEventType.Down);
        Host.SendPointerEvent(scene.generateButton.gameObject, PointerEventType.Down);
        Host.RunFrames(3);
        // While generating, the button is shown and stretched wider than 500.
        Assert.True(g.generatingButton.gameObject.activeSelf && g.generatingButton.sizeDelta.x > 500f);
        Island first = scene.RunUntilIsland();
        Assert.False(g.generatingButton.gameObject.activeSelf);
        // After generation the button is back to 500 and the default seed 1234 was used.
        Assert.Equal((500f, 1234), (g.generatingButton.sizeDelta.x, first.settings.seed));
        Transform top = first.topGameObject.transform;
        // The tool places 0.1 rocks per metre of diagonal.
        Assert.Equal(Mathf.RoundToInt(first.settings.size.magnitude * 0.1f), top.GetComponentsInChildren<Extractable>(true).Count(e => e.type == Resource.Type.Stone));
        Assert.Equal(top.position, g.focusPosition);
        // After waiting, the island is still the first one, so the double press made only one.
        Thread.Sleep(300);
        Host.RunFrames(3);
        Assert.Same(first, g.island);

        // The sliders set a 12×12 island with seed -42.
        TestSupport.Slide(g.sliderSize, 12f);
        TestSupport.Slide(g.sliderSeed, -42f);
        Island second = Generate(scene);
        Host.RunFrames(1);
        // The old island's objects are destroyed once the new one replaces it.
        Assert.True(first.topGameObject == null && first.bottomGameObject == null);
        // For example, a density of 2 gives round(16.97 × 2) = 34 vertices.
        Assert.Equal((new Vector2Int(12, 12), -42, Mathf.RoundToInt(12f * Mathf.Sqrt(2f) * g.vertexDensity)), (second.settings.size, second.settings.seed, second.settings.vertices));
    }

    [Fact]
    public void ToolOrbitsZoomsTogglesUi_RandomsInRange()
    {
        IslandToolScene scene = IslandToolScene.Build();
        SingleIslandGenerator g = scene.generator;
        Host.RunFrames(1);
        float edge = Generate(scene).settings.size.magnitude;
        // Compares the camera's forward and up with the rotation Euler(x, y), within 1e-3.
        bool Facing(float x, float y) => (Quaternion.Euler(x, y, 0f) * Vector3.forward - g.transform.forward).magnitude + (Quaternion.Euler(x, y, 0f) * Vector3.up - g.transform.up).magnitude < 1e-3f;

        Host.SetValue(Mouse.current.delta, new Vector2(50f, 20f));
        Host.Press(Mouse.current.rightButton);
        Host.RunFrames(1);
        Host.Release(Mouse.current.rightButton);
        // The asserted angles are a fifth of the delta, with the vertical sign flipped: 50 becomes
        // 10 yaw and 20 becomes -4 pitch.
        Assert.True(Facing(-4f, 10f));
        Host.Press(Keyboard.current.altKey);
        Host.SetValue(Mouse.current.delta, new Vector2(0f, -1000f));
        Host.RunFrames(1);
        Host.Release(Keyboard.current.altKey);
        Host.SetValue(Mouse.current.delta, Vector2.zero);
        // A huge drag held with alt clamps the pitch to maxYAngle and leaves the yaw at 10.
        Assert.True(Facing(g.maxYAngle, 10f));

        Host.SetValue(Mouse.current.scroll, new Vector2(0f, 5f));
        Host.RunFrames(100);
        // A steady scroll over many frames stops at the maximum distance.
        Assert.Equal(g.maxDistance, g.distanceFromEdge);
        Host.SetValue(Mouse.current.scroll, new Vector2(0f, -1000f));
        Host.RunFrames(1);
        Host.SetValue(Mouse.current.scroll, Vector2.zero);
        // A huge reverse scroll clamps at minus the island's diagonal, which puts the camera at
        // the focus point.
        Assert.Equal(-edge, g.distanceFromEdge);
        Assert.Equal(g.focusPosition, g.transform.position);

        // Left shift toggles the UI each time it is tapped.
        TestSupport.Tap(Keyboard.current.leftShiftKey);
        Assert.False(scene.ui.activeSelf);
        TestSupport.Tap(Keyboard.current.leftShiftKey);
        Assert.True(scene.ui.activeSelf);

        Host.SendPointerEvent(scene.randomSettingsButton.gameObject, PointerEventType.Down);
        Island.Settings s = g.islandSettings;
        // Random settings must also be written back into the sliders.
        Assert.Equal(new[] { g.sliderSize.Value, g.sliderOctaves.Value, g.sliderScale.Value }, new[] { s.size.x, s.octaves, s.scale });
        Assert.True(s.size.x >= 10 && s.size.x <= 40 && s.octaves >= 1 && s.octaves <= 8 && s.vertices == Mathf.RoundToInt(s.size.magnitude * g.vertexDensity));
        g.SetRandomSeed();
        Assert.Equal(g.sliderSeed.Value, s.seed);
        Island.Settings.ColorMap map = Generate(scene).settings.colorMap;
        // The generated island's colour map takes its three colours from the colour sliders.
        Assert.Equal(new[] { map.a, map.b, map.c }, g.colorSliders.Select(p => p.GetColor()));

        g.random = true;
        // With random on, the island size comes from the world's size range.
        Assert.InRange(Generate(scene).settings.size.x, scene.world.minIslandSize, scene.world.maxIslandSize);
    }

    [Fact]
    public void DebugDataCopiesSettings_SaveSeedAppends()
    {
        IslandToolScene scene = IslandToolScene.Build();
        Host.RunFrames(1);
        // A fresh temporary folder; the current directory is saved so it can be restored
        // afterwards.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, previous = Directory.GetCurrentDirectory();
        List<string> expected = new List<string>();
        try
        {
            // The test works in the temporary folder and reads the single file found there after
            // each save.
            Directory.SetCurrentDirectory(folder);
            foreach (string label in new[] { "Hills", "Cliffs" })
            {
                scene.generator.SetRandomSettings();
                Island island = Generate(scene);
                Island.Settings s = island.settings;
                IslandDebugData debug = island.topGameObject.AddComponent<IslandDebugData>();
                debug.Initialize(island);
                Assert.Equal((s.seed, s.size, s.vertices, s.octaves, island.biome), (debug.seed, debug.size, debug.vertices, debug.octaves, debug.biome));
                Assert.Equal((s.topHeight, s.bottomHeight, s.scale, s.persistence, s.lacunarity, s.ridgeWeight), (debug.topHeight, debug.bottomHeight, debug.scale, debug.persistence, debug.lacunarity, debug.ridgeWeight));
                Assert.Equal(new Color32[] { s.colorMap.a, s.colorMap.b, s.colorMap.c }, new[] { 0f, 0.5f, 1f }.Select(t => (Color32)debug.colorMap.Evaluate(t)));
                debug.SaveSeed(label);
                // The line format the file must hold for each saved label.
                expected.Add(label + " - Seed: [" + s.seed + "], Size: " + s.size.magnitude);
                // The second save appends to the same file, so the file holds both lines in order.
                Assert.Equal(expected, File.ReadAllLines(Directory.GetFiles(folder).Single()));
            }
        }
        finally
        {
            // The current directory is restored before the folder is deleted, so the process does
            // not sit in a removed directory.
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }
    }
}
