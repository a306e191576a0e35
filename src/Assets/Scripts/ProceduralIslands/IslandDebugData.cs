/*
 * Copies an island's generation values into public fields, filled by Initialize, so one island's
 * parameters can be viewed and its seed noted. The three color map colors become gradient keys at
 * 0, .5 and 1, which mirrors how ColorMap.Evaluate blends a into b and then b into c. SaveSeed
 * appends a labelled line with the seed and the length of the size vector to a text file, keeping
 * earlier lines.
 */
using System.IO;
using UnityEngine;

public class IslandDebugData : MonoBehaviour
{
    #region Fields
    public int seed;
    public Biomes.Biome biome;

    public Gradient colorMap;
    public float topHeight;
    public float bottomHeight;
    public int vertices;
    public Vector2Int size;

    public float scale;
    public int octaves;
    public float persistence;
    public float lacunarity;
    public float ridgeWeight;
    #endregion

    public void Initialize(Island island)
    {
        seed = island.settings.seed;
        biome = island.biome;
        colorMap = new Gradient() 
        { 
            colorKeys = new GradientColorKey[]
            {
                new GradientColorKey(island.settings.colorMap.a, 0f),
                new GradientColorKey(island.settings.colorMap.b, 0.5f),
                new GradientColorKey(island.settings.colorMap.c, 1f) 
            }
        };
        topHeight = island.settings.topHeight;
        bottomHeight = island.settings.bottomHeight;
        vertices = island.settings.vertices;
        size = island.settings.size;

        scale = island.settings.scale;
        octaves = island.settings.octaves;
        persistence = island.settings.persistence;
        lacunarity = island.settings.lacunarity;
        ridgeWeight = island.settings.ridgeWeight;
    }

    public void SaveSeed(string label)
    {
        // The true argument opens the file for appending. For seed 42 and size (10, 10) the line
        // reads as the label, then Seed: [42], then a size of about 14.14.
        using (StreamWriter streamWriter = new StreamWriter(@"C:\Users\Developer\Downloads\My Files\Unity Projects\Airship\Assets\SavedSeeds.txt", true))
        {
            print(label);
            streamWriter.WriteLine(label + " - Seed: [" + seed + "], Size: " + size.magnitude);
        }
    }
}
