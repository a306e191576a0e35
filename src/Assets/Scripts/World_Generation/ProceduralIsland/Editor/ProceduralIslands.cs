/*
 * Streams a grid of 500-unit chunks around the first player. Each frame it hands at most one
 * queued generation result to OnDequeue. If the player moved, it then loads square rings of chunks
 * out to chunkViewDistance and unloads active chunks outside them. An unseen coordinate gets an
 * EmptyChunkObject placeholder, and then either an inspector spawn method picked by a random roll
 * or an IslandGenerator request whose callback enqueues the result. InstantiateIsland turns an
 * Island into top and mirrored bottom mesh objects, replaces the placeholder and scatters rocks,
 * trees and bushes, while game time stays frozen from Awake until the origin island is built.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ProceduralIslands : MonoBehaviour {
    public static ProceduralIslands instance;
    
    public Material vertexColorsMaterial;
    
    /// <summary>
    /// Shadow tuning for SetColorSV: the fixed saturation, the value given to bright colours, and
    /// the brightness threshold that separates bright from dark.
    /// </summary>
    public const float shadowColorSaturation = 0.41f;
    public const float shadowColorValue = 0.14f;
    public const float shadowColorValueThreshold = 0.26f;
    
    public static float minHeight = -230;
    public static float maxHeight = 260;
    
    public int startingIslandSeed;
    public Vector3 startingIslandPosition;

    /// <summary>
    /// Each min/max pair below bounds one WeightedRandom draw in RandomSettings; noise scale and
    /// both heights are then multiplied by the drawn island size.
    /// </summary>
    [Space(10)] public int minIslandSize = 10;
    public int maxIslandSize = 150;
    public float minNoiseScale = 0.03f;
    public float maxNoiseScale = 0.7f;
    public float minTopHeight = 0.08f;
    public float maxTopHeight = 0.24f;
    public float minBottomHeight = 0.2f;
    public float maxBottomHeight = 0.6f;
    public int minOctaves = 4;
    public int maxOctaves = 6;
    public float minPersistence = 0.8f;
    public float maxPersistence = 8;
    public float minLacunarity = 0.5f;
    public float maxLacunarity = 3.25f;

    /// <summary>
    /// Filled through QueueIsland, the callback passed to IslandGenerator.GenerateIsland; Update
    /// takes at most one entry per frame.
    /// </summary>
    private readonly Queue<IChunkObject> islandGenerationQueue = new Queue<IChunkObject>();

    // ---------------------------------

    [Space(10)] public const int chunkSize = 500;
    /// <summary>
    /// Number of square rings loaded around the player's chunk: the loaded area is (2n + 1) squared
    /// chunks, so 2 gives 25.
    /// </summary>
    public int chunkViewDistance;
    private Vector3 prevPlayerPosition;

    public List<Vector2Int> activeChunks = new List<Vector2Int>();
    /// <summary>
    /// Holds every chunk ever created, loaded or not, so a revisited coordinate is reloaded through
    /// Load instead of being generated again.
    /// </summary>
    public static Dictionary<Vector2Int, IChunkObject> chunks = new Dictionary<Vector2Int, IChunkObject>();
    
    [System.Serializable]
    public class ChunkObject {
        public string name;
        [Range(0, 100)]
        public float spawnChance;
        public UnityEngine.Events.UnityEvent<Vector2Int> spawnMethod;
    
        public ChunkObject(string name, float spawnChance) {
            this.name = name;
            this.spawnChance = spawnChance;
            spawnMethod = new UnityEngine.Events.UnityEvent<Vector2Int>();
        }
    }
    public List<ChunkObject> chunkObjects = new List<ChunkObject>();

    // ---------------------------------

    public static List<GameObject> cleanupList = new List<GameObject>();
    private bool cleaningUp;

    private void Awake() {
        instance = this;

        Resource.woodObject = Resources.Load<GameObject>("GameObjects/ResourceWood");
        Resource.fiberObject = Resources.Load<GameObject>("GameObjects/ResourceFiber");
        Resource.stoneObject = Resources.Load<GameObject>("GameObjects/ResourceStone");
        Resource.metalObject = Resources.Load<GameObject>("GameObjects/ResourceMetal");

        // Freezes game time; InstantiateIsland sets it back to 1 once the island at coordinate
        // zero exists.
        Time.timeScale = 0;
    }
    
    private void Start() {
        SortChunkObjects();

        proceduralRocks = GetComponent<ProceduralRocks>();

        prevPlayerPosition = Vector3.forward;
        
        // The origin placeholder is registered first, so the UpdateChunks call below finds the key
        // and calls Load rather than rolling a second spawn there.
        chunks.Add(Vector2Int.zero, new EmptyChunkObject());
        IslandGenerator.GenerateIsland(RandomSettings(startingIslandSeed), Vector2Int.zero, QueueIsland);
        
        UpdateChunks(false);
    }
    
    /// <summary>
    /// Sorts ascending by spawnChance with adjacent swaps and restarts from index 0 after each
    /// swap: 30, 10, 20 becomes 10, 30, 20, then 10, 20, 30.
    /// </summary>
    private void SortChunkObjects() {
        for (int i = 0; i < chunkObjects.Count; i++) {
            if (i < chunkObjects.Count - 1 && chunkObjects[i].spawnChance > chunkObjects[i + 1].spawnChance) {
                ChunkObject temp = chunkObjects[i];
                chunkObjects[i] = chunkObjects[i + 1];
                chunkObjects[i + 1] = temp;
                i = -1; // Start over until no pair is out of order
            }
        }
    }
    
    private void Update() {
        if (islandGenerationQueue.Count > 0) {
            IChunkObject island = islandGenerationQueue.Dequeue();

            if (island == null) {
                Debug.Log("Island generation returned Null");
                // A null result is logged and dropped, but chunks are still updated this frame.
                UpdateChunks(true);
                return;
            }
            
            island.OnDequeue();
        }
        
        UpdateChunks(true);
    }
    
    /// <summary>
    /// Passing false forces a scan; otherwise any nonzero movement triggers one. Each scan records
    /// the coordinates it visits in activatedChunks, then unloads active chunks that are not among
    /// them.
    /// </summary>
    void UpdateChunks(bool checkPlayerPos) {
        HashSet<Vector2Int> activatedChunks = new HashSet<Vector2Int>();
        bool playerMoved = false;
        
        // Check if player has moved
        if (!checkPlayerPos || Vector3.Distance(FloatingWorldOrigin.players[0].localPosition, prevPlayerPosition) != 0) {
            playerMoved = true;

            // If player has moved, load surrounding chunks
            Vector2Int playerChunkCoord = new Vector2Int(
                Mathf.FloorToInt(FloatingWorldOrigin.players[0].localPosition.x / chunkSize),
                Mathf.FloorToInt(FloatingWorldOrigin.players[0].localPosition.z / chunkSize)
            );

            // FloorToInt keeps negative positions in negative chunks: x = -1 maps to chunk -1 and
            // x = 499 to chunk 0.
            Vector2Int currentCoord = playerChunkCoord;
            
            LoadChunk(currentCoord);

            // Ring j starts at corner (x + j, y + j) and walks four sides of 2j steps (down y,
            // left x, up y, right x), covering its 8j cells once; for j = 1 around (0,0) it visits
            // (1,1), (1,0), (1,-1), (0,-1), (-1,-1), (-1,0), (-1,1), (0,1).
            for (int j = 1; j <= chunkViewDistance; j++) {
                currentCoord.x = playerChunkCoord.x + j;
                currentCoord.y = playerChunkCoord.y + j;

                int iteration = j * 2;

                for (int i = 0; i < iteration; i++) {
                    LoadChunk(currentCoord);
                    currentCoord.y--;
                }
                for (int i = 0; i < iteration; i++) {
                    LoadChunk(currentCoord);
                    currentCoord.x--;
                }
                for (int i = 0; i < iteration; i++) {
                    LoadChunk(currentCoord);
                    currentCoord.y++;
                }
                for (int i = 0; i < iteration; i++) {
                    LoadChunk(currentCoord);
                    currentCoord.x++;
                }
            }
        }
        
        prevPlayerPosition = FloatingWorldOrigin.players[0].localPosition;
        
        // Check if any island is far enough away to unload
        if (playerMoved) {
            // Removing at i and stepping i back keeps the following entry from being skipped.
            for (int i = 0; i < activeChunks.Count; i++) {
                if (!activatedChunks.Contains(activeChunks[i])) {
                    // Placeholders have nothing to unload; the key exists because LoadChunk adds
                    // to chunks before activeChunks.
                    if (chunks[activeChunks[i]] is not EmptyChunkObject) {
                        chunks[activeChunks[i]].Unload();
                    }
                    
                    activeChunks.RemoveAt(i);
                    i--;
                    if (!cleaningUp)
                        StartCoroutine(CleanupObjects());
                }
            }
        }
        
        // Load the chunk at the given coordinate (if not already loaded)
        void LoadChunk(Vector2Int coordinate) {
            if (!activeChunks.Contains(coordinate)) {
                // Chunk not active, but retrieved from storage
                if (chunks.ContainsKey(coordinate)) {
                    chunks[coordinate].Load();
                } 
                // Chunk does not exist
                else {
                    // The entry is registered before spawning so the coordinate counts as existing
                    // while its contents are produced; InstantiateIsland later overwrites it.
                    chunks.Add(coordinate, new EmptyChunkObject());

                    // If no chunk is generated from spawn chances, generate normal island
                    bool spawnedWorldObject = false;
                    // The float range includes both ends, and with ascending thresholds the first
                    // entry with spawnChance >= rand wins, so an entry at 100 leaves no roll for
                    // islands.
                    float rand = Random.Range(0f, 100f);

                    for (int i = 0; i < chunkObjects.Count; i++) {
                        if (rand <= chunkObjects[i].spawnChance) {
                            chunkObjects[i].spawnMethod.Invoke(coordinate);
                            spawnedWorldObject = true;
                            break;
                        }
                    }

                    if (!spawnedWorldObject) {
                        BeginIslandGeneration(coordinate);
                    }
                }
            
                activeChunks.Add(coordinate);
            }

            activatedChunks.Add(coordinate);
        }
    }
    
    /// <summary>
    /// The x and z bounds are ints, so the int overload applies: whole-number coordinates with an
    /// exclusive maximum, e.g. chunk x 2 gives 1000 to 1499.
    /// </summary>
    public static Vector3 RandomPositionInChunk(Vector2Int coordinate) {
        return new Vector3(Random.Range(coordinate.x * chunkSize, coordinate.x * chunkSize + chunkSize), ProceduralIslands.RandomHeight, Random.Range(coordinate.y * chunkSize, coordinate.y * chunkSize + chunkSize));
    }

    public static float RandomHeight => Random.Range(ProceduralIslands.minHeight, ProceduralIslands.maxHeight);

    /// <summary>
    /// Builds the top and bottom objects under the floating origin, replaces the placeholder, hides
    /// the island if its chunk was unloaded meanwhile, then adds rocks, trees and bushes.
    /// </summary>
    public void InstantiateIsland(Island island) {
        void AddMeshComponents(GameObject gameObject, Mesh mesh) {
            gameObject.AddComponent<MeshFilter>().mesh = mesh;
            gameObject.AddComponent<MeshRenderer>().material = vertexColorsMaterial;
            gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
        
        if (island.Coordinate == Vector2Int.zero) {
            Time.timeScale = 1;
            FindObjectOfType<StartMenu>().StartDestroyLoadingObjectCoroutine();
        }

        island.topGameObject = new GameObject("Island " + island.Coordinate + " (Top)");
        island.topGameObject.transform.parent = FloatingWorldOrigin.origin;
        island.topGameObject.transform.localPosition = (Vector2)island.Coordinate == Vector2.zero ? startingIslandPosition : RandomPositionInChunk(island.Coordinate);
        
        Mesh topMesh = island.topMeshData.CreateMesh();
        AddMeshComponents(island.topGameObject, topMesh);
        
        island.bottomGameObject = new GameObject("Island " + island.Coordinate + " (Bottom)");
        island.bottomGameObject.transform.parent = FloatingWorldOrigin.origin;
        
        Mesh bottomMesh = island.bottomMeshData.CreateMesh();
        AddMeshComponents(island.bottomGameObject, bottomMesh);

        // Applied together, the scale and rotation map (x, y, z) to (x, -y, z), mirroring the
        // bottom mesh vertically.
        island.bottomGameObject.transform.eulerAngles = new Vector3(180, 0, 0);
        island.bottomGameObject.transform.localScale = new Vector3(1, 1, -1);
        // With an unrotated, unscaled top, y equals top y + top MinVertexHeight + bottom
        // MinVertexHeight, so the mirrored bottom's min-height vertex sits level with the top's
        // lowest vertex: top y 100 with mins -2 and 1 gives 99, which puts that vertex at 98.
        island.bottomGameObject.transform.position = new Vector3(
            island.topGameObject.transform.position.x, 
            (-island.topGameObject.transform.position.y) + 
            (island.topGameObject.transform.TransformPoint(Vector3.up * island.topMeshData.MinVertexHeight).y) + 
            (island.topGameObject.transform.TransformPoint(Vector3.up * island.bottomMeshData.MinVertexHeight).y),
            island.topGameObject.transform.position.z)
        ;
        
        chunks[island.Coordinate] = island;
        
        // If the player left while the island was being generated, the island is stored but
        // hidden.
        if (!activeChunks.Contains(island.Coordinate)) {
            chunks[island.Coordinate].SetActive(false);
        }
        
        proceduralRocks.GenerateRocksOnIsland(island, topMesh);

        // Trees and bushes reseed with the island seed plus 1 and plus 2, so each category's
        // placement repeats for a given seed and settings.
        GenerateObjects(island, topMesh, trees, 1);
        GenerateObjects(island, topMesh, bushes, 2);
    }
    
    public void QueueIsland(IChunkObject island) => islandGenerationQueue.Enqueue(island);
    
    /// <summary>
    /// Draws a fresh seed from the current Random state, reseeds with it, then draws every setting
    /// in a fixed order; reordering the draws changes every island for a given seed. Random stays
    /// in this seeded state on return.
    /// </summary>
    public Island.Settings RandomSettings() {
        int seed = Random.Range(-100000, 100000);
        Random.InitState(seed);
        
        Island.Settings.ColorMap colorMap = new Island.Settings.ColorMap(Random.ColorHSV(), Random.ColorHSV(), Random.ColorHSV());
        
        int islandSize = (int)WeightedRandom(sizeCurve, minIslandSize, maxIslandSize);
        return new Island.Settings(
            seed, 
            islandSize,
            WeightedRandom(normalCurve, minNoiseScale, maxNoiseScale) * islandSize,
            WeightedRandom(heightCurve, minTopHeight, maxTopHeight) * islandSize,
            WeightedRandom(heightCurve, minBottomHeight, maxBottomHeight) * islandSize,
            Mathf.RoundToInt(WeightedRandom(normalCurve, minOctaves, maxOctaves)),
            WeightedRandom(normalCurve, minPersistence, maxPersistence),
            WeightedRandom(normalCurve, minLacunarity, maxLacunarity),
            WeightedRandom(normalCurve, 0f, 1f),
            colorMap
        );
    }

    /// <summary>
    /// Same draw order as above except noise scale, which is uniform here; the clock reseed at the
    /// end keeps later Random use from following this seed.
    /// </summary>
    public Island.Settings RandomSettings(int seed) {
        Random.InitState(seed);
        
        Island.Settings.ColorMap colorMap = new Island.Settings.ColorMap(Random.ColorHSV(), Random.ColorHSV(), Random.ColorHSV());
        
        int islandSize = (int)WeightedRandom(sizeCurve, minIslandSize, maxIslandSize);

        Island.Settings set = new Island.Settings(
            seed, 
            islandSize,
            Random.Range(minNoiseScale, maxNoiseScale) * islandSize,
            WeightedRandom(heightCurve, minTopHeight, maxTopHeight) * islandSize,
            WeightedRandom(heightCurve, minBottomHeight, maxBottomHeight) * islandSize,
            Mathf.RoundToInt(WeightedRandom(normalCurve, minOctaves, maxOctaves)),
            WeightedRandom(normalCurve, minPersistence, maxPersistence),
            WeightedRandom(normalCurve, minLacunarity, maxLacunarity),
            WeightedRandom(normalCurve, 0f, 1f),
            colorMap
        );

        Random.InitState((int)System.DateTime.Now.Ticks);

        return set;
    }

    /// <summary>
    /// Maps a uniform value through the curve and scales it into min..max: with a linear 0-to-1
    /// curve, min 10, max 150 and value 0.5 give 80. Curve outputs outside 0-1 land outside the
    /// range.
    /// </summary>
    private static float WeightedRandom(AnimationCurve curve, float min, float max) => curve.Evaluate(Random.value) * (max - min) + min;

    public AnimationCurve normalCurve;
    public AnimationCurve sizeCurve;
    public AnimationCurve heightCurve;

    [HideInInspector] public ProceduralRocks proceduralRocks;

    /// <summary>
    /// Objects in cleanupList that are farther than this from every player are destroyed, unless an
    /// airship group with an active RespawnStation holds them.
    /// </summary>
    public int maxObjectDistanceFromPlayer;
    public int minObjectHeight;

    [Space(20)] public ProceduralObject[] trees;
    public ProceduralObject[] bushes;

    public int minObjectSubtypes;
    public int maxObjectSubtypes;
    public AnimationCurve objectWeightingCurve;
    
    [Range(0f, 1f)]
    public float foliageVertexColorWeighting = 0.6f;
    [Range(0f, 1f)]
    public float woodVertexColorWeighting = 0.2f;

    [Range(0f, 1f)]
    public float foliageColorJitter = 0.2f;
    [Range(0f, 1f)]
    public float woodColorJitter;
    public Color woodBaseColor;
    [Range(0f, 1f)]
    public float woodBaseColorWeight;

    public AnimationCurve objectScaleCurve;
    public float objectScaleJitter;
    public float objectAbundanceMultiplier = 0.01f;
    
    /// <summary>
    /// Reseeds, picks one object type allowed in the chunk's biome, then runs subTypeCount rounds;
    /// SpawnObject reads each round's weight, and all rounds draw from one shared list of unused
    /// triangles.
    /// </summary>
    public void GenerateObjects(IChunkObject chunkObject, Mesh mesh, ProceduralObject[] proceduralObjects, int seedIncrease) {
        float weight;
        Random.InitState(chunkObject.Seed + seedIncrease);

        // Draws indices without replacement until one lists the chunk's biome; it returns null
        // when none does, and then nothing is spawned.
        ProceduralObject GetProceduralObject() {
            ProceduralObject proceduralObject = null;
            
            List<int> indices = Enumerable.Range(0, proceduralObjects.Length).ToList();

            bool found = false;

            while (!found && indices.Count > 0) {
                int index = indices[Random.Range(0, indices.Count)];
            
                for (int i = 0; i < proceduralObjects[index].biomes.Length; i++) {
                    if (proceduralObjects[index].biomes[i].biome == chunkObject.GetBiome()) {
                        proceduralObject = proceduralObjects[index];
                        found = true;
                        break;
                    }
                }

                indices.Remove(index);
            }

            return proceduralObject;
        }

        ProceduralObject proceduralObject = GetProceduralObject();
        if (proceduralObject == null) return;
        int subTypeCount = Random.Range(minObjectSubtypes, maxObjectSubtypes);
        float abundance = proceduralObject.abundanceCurve.Evaluate(Random.value) * objectAbundanceMultiplier;
        
        Color randColor = Random.ColorHSV();

        // Take every third value (as every three indices specifies one triangle) only when not already taken
        List<int> triangles = Enumerable.Range(0, mesh.triangles.Length / 3).ToList();
        
        void SpawnObject() {
            // Exotic chunks use maxSizeExtreme as the upper bound; the curve value then scales
            // size between minSize and that bound.
            float maxSize = chunkObject.GetBiome() == Biomes.Biome.Exotic ? proceduralObject.maxSizeExtreme : proceduralObject.maxSize;
            
            float size = objectScaleCurve.Evaluate(Random.value) * (maxSize - proceduralObject.minSize) + proceduralObject.minSize;
            float massDelta = proceduralObject.maxMass - proceduralObject.minMass;

            // Weight 0.5, abundance 0.02 and 3000 vertices give 30 objects, each on a different
            // unused triangle.
            int takeCount = (int)(weight * abundance * mesh.vertices.Length);
            
            if (takeCount > mesh.vertices.Length) {
                takeCount = mesh.vertices.Length;
            }
            
            for (int i = 0; i < takeCount; i++) {
                // Take a random triangle
                int randomIndex = triangles[Random.Range(0, triangles.Count)];
                triangles.Remove(randomIndex);
                
                // Reads vertices 3t, 3t+1 and 3t+2 as the corners of triangle t, which requires
                // vertices laid out per triangle in order.
                randomIndex *= 3;
                Vector3 pos = (mesh.vertices[randomIndex] + mesh.vertices[randomIndex + 1] + mesh.vertices[randomIndex + 2]) / 3;
                pos.y += proceduralObject.yDisplacement;
                
                Vector3 normal = Vector3.Cross(mesh.vertices[randomIndex + 1] - mesh.vertices[randomIndex], mesh.vertices[randomIndex + 2] - mesh.vertices[randomIndex]);
                
                // Spawn procedural object
                Transform spawnedObject = 
                    Instantiate(proceduralObject.variants[Random.Range(0, proceduralObject.variants.Length)], Vector3.zero, Quaternion.Lerp(Quaternion.FromToRotation(Vector3.up, normal), Quaternion.identity, .5f) * Quaternion.Euler(0, Random.Range(-360, 360), 0), chunkObject.GetGameObject().transform).transform
                ;

                // The object was created at the chunk's origin, tilted halfway between the face
                // normal and upright, with a random yaw; this places it on the triangle centre,
                // shifted by yDisplacement.
                spawnedObject.localPosition = pos;

                float sizeJit = size + (Random.value * 2 - 1) * objectScaleJitter;

                spawnedObject.localScale *= sizeJit;

                if (massDelta > 0) {
                    // Mass is linear in size: sizes 1..3 with masses 10..30 give 20 for size 2. It
                    // normalises by maxSize even on Exotic islands, so sizes above maxSize give
                    // masses above maxMass.
                    spawnedObject.GetComponent<Extractable>().mass = ((sizeJit - proceduralObject.minSize) / (proceduralObject.maxSize - proceduralObject.minSize)) * massDelta + proceduralObject.minMass;
                }
                
                // Takes the round's random colour, jitters each channel, then moves it
                // foliageVertexColorWeighting of the way toward the first corner's vertex colour
                // (0.6 means 60%).
                Color foliageCol = Color.Lerp(new Color(randColor.r + ((Random.value * 2 - 1) * foliageColorJitter), randColor.g + ((Random.value * 2 - 1) * foliageColorJitter), randColor.b + ((Random.value * 2 - 1) * foliageColorJitter)), mesh.colors[randomIndex], foliageVertexColorWeighting);
                // Mixed the same way with the wood jitter and weighting; woodBaseColorWeight then
                // runs from pure woodBaseColor at 0 to the mixed colour at 1.
                Color woodCol = Color.Lerp(woodBaseColor, Color.Lerp(new Color(randColor.r + ((Random.value * 2 - 1) * woodColorJitter), randColor.g + ((Random.value * 2 - 1) * woodColorJitter), randColor.b + ((Random.value * 2 - 1) * woodColorJitter)), mesh.colors[randomIndex], woodVertexColorWeighting), woodBaseColorWeight);

                Material materialToSet = spawnedObject.GetComponent<Renderer>().material;
                Color colorTo1 = proceduralObject.color1IsLeaf ? foliageCol : woodCol;
                materialToSet.SetColor("MainColor", colorTo1);
                materialToSet.SetColor("ShadowColor", SetColorSV(colorTo1));
                

                if (spawnedObject.childCount > 0 && spawnedObject.GetChild(0).TryGetComponent(out Renderer childRenderer)) {
                    childRenderer.material.SetColor("MainColor", foliageCol);
                    childRenderer.material.SetColor("ShadowColor", SetColorSV(foliageCol));
                }
            }
        }

        // Weights are clipped so their sum never passes 1: draws of 0.6 and 0.7 become 0.6 and
        // 0.4, and any later round gets weight 0 and spawns nothing.
        float usedUp = 0;
        for (int i = 0; i < subTypeCount; i++) {
            weight = objectWeightingCurve.Evaluate(Random.value);
            
            if (usedUp + weight > 1) {
                weight = 1 - usedUp;
            }
            
            usedUp += weight;
            
            SpawnObject();
        }
    }

    /// <summary>
    /// Keeps the hue and sets saturation to 0.41. Values at or above 0.26 become 0.14; darker ones
    /// drop by their distance below the threshold, floored at 0, so v 0.2 gives 0.08 and v 0.1
    /// gives 0.
    /// </summary>
    public static Color SetColorSV(Color color) {
        Color.RGBToHSV(color, out float h, out float s, out float v);

        if (v >= shadowColorValueThreshold) {
            return Color.HSVToRGB(h, shadowColorSaturation, shadowColorValue);
        }

        float val = shadowColorValue - (shadowColorValueThreshold - v);

        if (val < 0) {
            val = 0;
        }

        return Color.HSVToRGB(h, shadowColorSaturation, val);
    }

    public void BeginIslandGeneration(Vector2Int coordinate) {
        IslandGenerator.GenerateIsland(RandomSettings(), coordinate, QueueIsland);
    }

    public void GenerateRockIsland(Vector2Int coordinate) {
        RockIsland.Generate(coordinate);
    }
    
    /// <summary>
    /// Walks cleanupList from its last index down, one object per frame, and destroys entries that
    /// are already destroyed or fail IsObjectClean; going backwards keeps removals from shifting
    /// entries still to be visited.
    /// </summary>
    public IEnumerator CleanupObjects() {
        cleaningUp = true;
        int i = cleanupList.Count - 1;
        
        while (i >= 0) {
            GameObject obj = cleanupList[i];

            if (!obj || !IsObjectClean(obj)) {
                cleanupList.Remove(obj);
                Destroy(obj);
            }

            
            yield return null;
            i--;
        }
        cleaningUp = false;
    }
    
    /// <summary>
    /// The height test runs first, so an object that is too low is removed even beside a player;
    /// distances use positions relative to the floating origin, matching the players' local
    /// positions.
    /// </summary>
    bool IsObjectClean(GameObject gameObject) {
        if (gameObject.transform.position.y - FloatingWorldOrigin.origin.position.y < minObjectHeight) {
            return false;
        }
        
        for (int i = 0; i < FloatingWorldOrigin.players.Count; i++) {
            if (Vector3.Distance(gameObject.transform.position - FloatingWorldOrigin.origin.position, FloatingWorldOrigin.players[i].localPosition) < maxObjectDistanceFromPlayer) {
                return true;
            }
        }

        if (gameObject.TryGetComponent(out IAirshipPart component) && component.AirshipGroup) {
            for (int i = 0; i < component.AirshipGroup.parts.Count; i++) {
                if (component.AirshipGroup.parts[i] is RespawnStation { isActive: true}) {
                    return true;
                }
            }
        }
        
        return false;
    }
}
