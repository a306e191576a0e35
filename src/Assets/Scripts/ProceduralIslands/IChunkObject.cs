/*
 * The shared face of a chunk's content, such as EmptyChunkObject while generating, or an Island.
 */
using UnityEngine;

public interface IChunkObject
{
    int Seed { get; set; }
    Vector2Int Coordinate { get; set; }

    void SetActive(bool active);
    void Load();
    void Unload();
    void OnDequeue();
    Biomes.Biome GetBiome();
    GameObject GetGameObject();
}
