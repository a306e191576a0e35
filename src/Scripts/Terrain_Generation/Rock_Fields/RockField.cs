/*
 * Chunk record for a rock field that holds its seed, size, height and rock objects. SetActive,
 * Load and Unload only toggle its GameObject, which must be set before they are called, and its
 * biome is always Barren.
 */
using System.Collections.Generic;
using UnityEngine;

public class RockField : IChunkObject
{
    public int seed;
    public GameObject gameObject;
    public Vector3 size;
    public float height;
    public List<GameObject> rocks = new List<GameObject>();

    public int Seed { get => seed; set => seed = value; }
    public Vector2Int Coordinate { get; set; }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }

    public void Load()
    {
        gameObject.SetActive(true);
    }

    public void Unload()
    {
        gameObject.SetActive(false);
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
        return gameObject;
    }
}
