/*
 * Runs one of two headless checks, picked by the first argument. "islands" builds the island tool,
 * presses Generate and prints the finished island's settings and meshes. Anything else builds the
 * game scene, starts play, and prints every loaded chunk and the player's state after 180 frames.
 * Describe and MeshSize turn a chunk into one summary line for both paths.
 */
using System;
using System.Linq;
using UnityEngine;

// Plays the host: builds a scene, runs its frames, clicks as the user would, and prints what the frames produced.
public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "islands")
            Islands();
        else
            Game();
    }

    static void Game()
    {
        GameScene scene = GameScene.Build();
        Transform player = scene.StartGame();
        Console.WriteLine("Clicked Play at frame " + Time.frameCount + "; running 3 seconds");
        // 180 frames with a 5 ms sleep each; the printed 3 seconds holds at 60 frames per second.
        for (int i = 0; i < 180; i++)
        {
            Host.RunFrames(1);
            System.Threading.Thread.Sleep(5);
        }
        // Sorted by row, then column, so the listing comes out in a stable grid order.
        var chunks = ProceduralIslands.chunks.OrderBy(c => c.Key.y).ThenBy(c => c.Key.x).ToList();
        Console.WriteLine("Chunks loaded: " + chunks.Count + " (" + string.Join(", ", chunks.GroupBy(c => c.Value.GetType().Name).Select(g => g.Key + " " + g.Count())) + ")");
        foreach (var chunk in chunks)
            Console.WriteLine("  " + chunk.Key + " " + Describe(chunk.Value));
        PlayerMovement movement = player.GetComponent<PlayerMovement>();
        Console.WriteLine("Player at " + player.localPosition + ", grounded " + movement.Grounded);
    }

    static void Islands()
    {
        IslandToolScene scene = IslandToolScene.Build();
        // One frame before the click so the new scene's components have started.
        Host.RunFrames(1);
        // Stands in for the user pressing Generate; Button.OnPointerDown invokes OnClickDown.
        Host.SendPointerEvent(scene.generateButton.gameObject, PointerEventType.Down);
        Island island = scene.RunUntilIsland();
        Island.Settings s = island.settings;
        Console.WriteLine("Generated island: seed " + s.seed + ", size " + s.size.x + ", vertices " + s.vertices + ", scale " + s.scale + ", top height " + s.topHeight
            + ", bottom height " + s.bottomHeight + ", octaves " + s.octaves + ", persistence " + s.persistence + ", lacunarity " + s.lacunarity + ", ridge weight " + s.ridgeWeight);
        Console.WriteLine("  " + Describe(island));
        Console.WriteLine("Camera at " + scene.generator.transform.position + " looking at " + scene.generator.focusPosition);
    }

    static string Describe(IChunkObject chunk)
    {
        GameObject go = chunk.GetGameObject();
        // Chunks without a GameObject yet, such as EmptyChunkObject, are listed as generating.
        if (!go)
            return chunk.GetType().Name + " (generating)";
        string text = chunk.GetType().Name + " " + chunk.GetBiome() + ": mesh " + MeshSize(go);
        if (chunk is Island island)
            text += ", bottom mesh " + MeshSize(island.bottomGameObject);
        // Counts include inactive children and are grouped by each Extractable's type.
        var extractables = go.transform.GetComponentsInChildren<Extractable>(true).GroupBy(e => e.type).Select(g => g.Key + " " + g.Count());
        return text + "; extractables: " + string.Join(", ", extractables);
    }

    static string MeshSize(GameObject go)
    {
        MeshFilter filter = go.GetComponent<MeshFilter>();
        // Indices come in threes, so 36 indices count as 12 triangles; an object without a
        // MeshFilter gives "none".
        return filter ? filter.mesh.vertexCount + " vertices / " + filter.mesh.triangles.Length / 3 + " triangles" : "none";
    }
}
