/*
 * Inspector-made asset that describes one kind of scattered object: prefab variants chosen at
 * random, the biomes it may appear in, its abundance curve, size and mass ranges, a leaf-or-wood
 * colour flag and a vertical offset applied at spawn.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "ProceduralObject", menuName = "Procedural Object")]
public class ProceduralObject : ScriptableObject {
    [Space(20)] public bool color1IsLeaf;
    public int[] color1RendererIndices;
    public int[] color2RendererIndices;

    public float maxSizeExtreme;
    
    [Space(10)] public AnimationCurve abundanceCurve;
    
    [Space(20)] public GameObject[] variants;

    [System.Serializable]
    public struct Biome {
        public Biomes.Biome biome;
    }

    [Space(20)] public Biome[] biomes;
    [Space(20)] public float minSize = 1;
    public float maxSize = 1;
    public float minMass = 1;
    public float maxMass = 1;
    public float yDisplacement = -.5f;
}
