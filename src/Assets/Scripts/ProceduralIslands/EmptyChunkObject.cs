using UnityEngine;

// Holds a chunk's place while its object is being generated: nothing to show, load or unload yet.
public class EmptyChunkObject : IChunkObject
{
    public int Seed { get; set; }
    public Vector2Int Coordinate { get; set; }

    public void SetActive(bool active)
    {
    }

    public void Load()
    {
    }

    public void Unload()
    {
    }

    public void OnDequeue()
    {
    }

    public Biomes.Biome GetBiome()
    {
        return Biomes.Biome.Barren;
    }

    public GameObject GetGameObject()
    {
        return null;
    }
}
