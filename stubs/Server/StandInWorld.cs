// Stand-in for the game (Vintage Story is not available here): one side's world of 32^3 chunks of block ids, block types from JSON, block entities.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.Server;

/// <summary>
/// The world one side holds. Every chunk inside the map is loaded (and all air) until a column is
/// unloaded. A block changes through SetBlock, which replaces its block entity and raises ChunkDirty.
/// Climate is one temperature, wind is <see cref="Wind"/>, light is full daylight.
/// </summary>
public class StandInWorld : IServerWorldAccessor, IClientWorldAccessor, IBlockAccessor
{
    public const int ChunkSize = 32;
    public readonly int MapSizeX, MapSizeY, MapSizeZ;
    public readonly List<Block> Blocks = new();
    public readonly List<Item> Items = new();
    public float Temperature = 15;
    public Vec3d Wind = new();
    public IAsyncParticleManager? AsyncParticleManager;

    readonly StandInApi api;
    readonly Dictionary<long, Chunk> chunks = new();
    readonly HashSet<long> unloadedColumns = new();
    readonly Dictionary<long, BlockEntity> blockEntities = new();
    readonly Dictionary<long, BlockPos> particleTickers = new();
    readonly Dictionary<long, int> rainHeights = new();
    readonly Dictionary<AssetLocation, CollectibleObject> byCode = new();
    readonly List<IPlayer> players = new();
    IPlayer[] onlinePlayers = Array.Empty<IPlayer>();

    public StandInWorld(StandInApi api, int seed, int mapSizeX, int mapSizeY, int mapSizeZ)
    {
        this.api = api;
        Rand = new Random(seed);
        (MapSizeX, MapSizeY, MapSizeZ) = (mapSizeX, mapSizeY, mapSizeZ);
        Add(new Block { Code = new AssetLocation("game:air") });
    }

    public EnumAppSide Side => api.Side;
    public IBlockAccessor BlockAccessor => this;
    public Random Rand { get; }
    public List<CollectibleObject> Collectibles { get; } = new();
    public IPlayer[] AllOnlinePlayers => onlinePlayers;
    public IClientPlayer? Player { get; set; }
    /// <summary>The entities this side holds and ticks.</summary>
    public readonly List<Entity> LoadedEntities = new();

    public IPlayer? PlayerByUid(string playerUid) => players.Find(p => p.PlayerUID == playerUid);

    public void AddPlayer(IPlayer player) { players.Add(player); onlinePlayers = players.ToArray(); }

    public bool IsFullyLoadedChunk(BlockPos pos) => GetChunkAtBlockPos(pos) != null;

    public Block? GetBlock(AssetLocation code) => byCode.GetValueOrDefault(code) as Block;
    public Item? GetItem(AssetLocation code) => byCode.GetValueOrDefault(code) as Item;

    /// <summary>
    /// The dualCallByPlayer argument is ignored here, and particles go only to this side's own
    /// async manager, whereas in the game it names a player who is not sent the spawn.
    /// </summary>
    public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer? dualCallByPlayer = null)
        => AsyncParticleManager?.Spawn(particlePropertiesProvider);

    // ---- block access

    public IWorldChunk? GetChunk(int chunkX, int chunkY, int chunkZ)
    {
        if (chunkX < 0 || chunkY < 0 || chunkZ < 0 || chunkX * ChunkSize >= MapSizeX || chunkY * ChunkSize >= MapSizeY
            || chunkZ * ChunkSize >= MapSizeZ || unloadedColumns.Contains(Key(chunkX, 0, chunkZ))) return null;
        long key = Key(chunkX, chunkY, chunkZ);
        if (!chunks.TryGetValue(key, out var chunk)) chunks[key] = chunk = new Chunk();
        return chunk;
    }

    public IWorldChunk? GetChunkAtBlockPos(BlockPos pos) => GetChunk(pos.X >> 5, pos.Y >> 5, pos.Z >> 5);

    public Block GetBlock(int blockId) => blockId >= 0 && blockId < Blocks.Count ? Blocks[blockId] : Blocks[0];

    public Block GetBlock(BlockPos pos) => GetBlock(((Chunk?)GetChunkAtBlockPos(pos))?.GetBlockId(Index(pos), 0) ?? 0);

    /// <summary>
    /// Fluids share the one block layer in this stub: asking for the fluid layer gives the block
    /// itself when it is a liquid and air otherwise, whereas the game keeps fluids in a layer of
    /// their own.
    /// </summary>
    public Block GetBlock(BlockPos pos, int layer)
    {
        var block = GetBlock(pos);
        return layer != BlockLayersAccess.Fluid || block.IsLiquid() ? block : Blocks[0];
    }

    public BlockEntity? GetBlockEntity(BlockPos position) => blockEntities.GetValueOrDefault(Key(position.X, position.Y, position.Z));

    /// <summary>
    /// The height is found by scanning down from the top of the map to the first block that is not
    /// air, and is cached per column until SetBlock changes that column; a column of all air gives
    /// 0.
    /// </summary>
    public int GetRainMapHeightAt(int posX, int posZ)
    {
        long column = Key(posX, 0, posZ);
        if (rainHeights.TryGetValue(column, out int height)) return height;
        var probe = new BlockPos(posX, MapSizeY - 1, posZ);
        while (probe.Y > 0 && GetBlock(probe).BlockId == 0) probe.Y--;
        return rainHeights[column] = probe.Y;
    }

    /// <summary>
    /// Position, mode and day are ignored, so every block gets the same climate, holding only
    /// Temperature, whereas the game varies climate across the world and over time.
    /// </summary>
    public ClimateCondition? GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0)
        => new() { Temperature = Temperature };

    /// <summary>
    /// The position is ignored and the current Wind vector itself is returned, the same for every
    /// place.
    /// </summary>
    public Vec3d GetWindSpeedAt(Vec3d pos) => Wind;

    /// <summary>
    /// A fixed value for every block, whereas the game reads the light stored at the position.
    /// </summary>
    public int GetLightRGBsAsInt(int posX, int posY, int posZ) => -1;

    public Vec4f GetLightRGBs(BlockPos pos) => new(1, 1, 1, 1);

    public void SetBlock(int blockId, BlockPos pos)
    {
        var chunk = (Chunk?)GetChunkAtBlockPos(pos) ?? throw new ArgumentOutOfRangeException(nameof(pos), pos, "Not in a loaded chunk.");
        long key = Key(pos.X, pos.Y, pos.Z);
        if (blockEntities.Remove(key, out var old)) old.OnBlockRemoved();
        chunk.Ids ??= new int[ChunkSize * ChunkSize * ChunkSize];
        chunk.Ids[Index(pos)] = blockId;
        rainHeights.Remove(Key(pos.X, 0, pos.Z));
        var block = GetBlock(blockId);
        if (block.EntityClass != null) CreateBlockEntity(block, pos.Copy(), key);
        particleTickers.Remove(key);
        if (Side == EnumAppSide.Client && block.ShouldReceiveClientParticleTicks(this, Player!, pos, out _)) particleTickers[key] = pos.Copy();
        api.Event.FireChunkDirty(new Vec3i(pos.X >> 5, pos.Y >> 5, pos.Z >> 5), chunk, EnumChunkDirtyReason.MarkedDirty);
    }

    void CreateBlockEntity(Block block, BlockPos pos, long key)
    {
        var registry = api.Classes;
        var type = registry.Resolve(registry.BlockEntityClasses, block.EntityClass!, "BlockEntity")
            ?? throw new InvalidOperationException($"{block.Code}: no block entity class '{block.EntityClass}'.");
        var entity = (BlockEntity)Activator.CreateInstance(type)!;
        entity.Pos = pos;
        entity.Block = block;
        foreach (var behaviorType in block.BlockEntityBehaviors ?? Array.Empty<BlockEntityBehaviorType>())
        {
            var behaviorClass = registry.Resolve(registry.BlockEntityBehaviorClasses, behaviorType.Name, "BEBehavior")
                ?? throw new InvalidOperationException($"{block.Code}: no block entity behavior class '{behaviorType.Name}'.");
            var behavior = (BlockEntityBehavior)Activator.CreateInstance(behaviorClass, entity)!;
            behavior.properties = behaviorType.properties;
            entity.Behaviors.Add(behavior);
        }
        blockEntities[key] = entity;
        entity.Initialize(api);
    }

    /// <summary>Unloads a chunk column: its block entities get OnBlockUnloaded, then ChunkColumnUnloaded is raised.</summary>
    public void UnloadColumn(int chunkX, int chunkZ)
    {
        foreach (var (key, entity) in blockEntities.ToArray())
        {
            if (entity.Pos.X >> 5 != chunkX || entity.Pos.Z >> 5 != chunkZ) continue;
            blockEntities.Remove(key);
            particleTickers.Remove(key);
            entity.OnBlockUnloaded();
        }
        unloadedColumns.Add(Key(chunkX, 0, chunkZ));
        api.Event.FireChunkColumnUnloaded(new Vec3i(chunkX, 0, chunkZ));
    }

    /// <summary>Runs the client particle tick of every block that asked for one.</summary>
    public void TickBlockParticles(float seconds)
    {
        foreach (var pos in particleTickers.Values.ToArray())
            GetBlock(pos).OnAsyncClientParticleTick(AsyncParticleManager!, pos, 1f, seconds);
    }

    /// <summary>Ticks every entity; one whose ShouldDespawn is true then gets OnEntityDespawn and leaves.</summary>
    public void TickEntities(float seconds)
    {
        foreach (var entity in LoadedEntities.ToArray())
        {
            entity.OnGameTick(seconds);
            if (!entity.ShouldDespawn) continue;
            LoadedEntities.Remove(entity);
            entity.OnEntityDespawn(entity.DespawnReason ?? new EntityDespawnData { Reason = EnumDespawnReason.Removed });
        }
    }

    static long Key(int x, int y, int z) => ((long)x << 40) ^ ((long)y << 20) ^ z;

    static int Index(BlockPos pos) => ((pos.Y & 31) * ChunkSize + (pos.Z & 31)) * ChunkSize + (pos.X & 31);

    sealed class Chunk : IWorldChunk, IChunkBlocks
    {
        public int[]? Ids;
        public IChunkBlocks Data => this;
        public void Unpack_ReadOnly() { }
        public int GetBlockId(int index3d, int layer) => Ids?[index3d] ?? 0;
    }

    // ---- block and item types

    /// <summary>
    /// Adds the block types of one JSON type: code, class, entityClass, variantgroups (codes
    /// "code-state-..."; top-level "xByType" keys resolved by wildcard on the code path), attributes,
    /// collisionbox(es), selectionbox(es), particlecollisionbox(es), sideSolid {all, north, ...},
    /// tags, matterState "liquid", liquidBarrierOnSides, shape, behaviors and entityBehaviors
    /// [{name, properties}], and the held and ground transforms. Call OnLoaded afterwards.
    /// </summary>
    public void LoadBlockType(JObject type)
    {
        foreach (var (json, variant) in Variants(type))
        {
            var registry = api.Classes;
            string? className = (string?)json["class"];
            var block = (Block)Activator.CreateInstance(className == null ? typeof(Block)
                : registry.Resolve(registry.BlockClasses, className, "Block") ?? throw new InvalidOperationException($"No block class '{className}'."))!;
            block.Variant = variant;
            ReadCollectible(block, json);
            block.EntityClass = (string?)json["entityClass"];
            block.CollisionBoxes = Boxes(json, "collisionbox", true);
            block.SelectionBoxes = Boxes(json, "selectionbox", true);
            block.ParticleCollisionBoxes = Boxes(json, "particlecollisionbox", false);
            var solid = new bool[6];
            bool all = (bool?)json["sideSolid"]?["all"] ?? true;
            for (int face = 0; face < 6; face++)
                solid[face] = (bool?)json["sideSolid"]?[BlockFacing.ALLFACES[face].Code] ?? all;
            block.SideSolid = new SmallBoolArray(solid);
            block.LiquidBarrierOnSides = json["liquidBarrierOnSides"]?.ToObject<float[]>();
            block.Liquid = (string?)json["matterState"] == "liquid";
            var tags = json["tags"]?.ToObject<string[]>() ?? Array.Empty<string>();
            api.Tags.RegisterTags(tags);
            block.Tags = api.Tags.CreateTagSet(tags);
            block.Shape = json["shape"]?.ToObject<CompositeShape>();
            block.BlockBehaviors = (json["behaviors"] as JArray ?? new JArray()).Select(entry =>
            {
                string name = (string)entry["name"]!;
                var behaviorClass = registry.Resolve(registry.BlockBehaviorClasses, name, "BlockBehavior")
                    ?? throw new InvalidOperationException($"{block.Code}: no block behavior class '{name}'.");
                var behavior = (BlockBehavior)Activator.CreateInstance(behaviorClass, block)!;
                behavior.Initialize(new JsonObject(entry["properties"] ?? new JObject()));
                return behavior;
            }).ToArray();
            block.CollectibleBehaviors = block.BlockBehaviors;
            block.BlockEntityBehaviors = (json["entityBehaviors"] as JArray)?.Select(entry => new BlockEntityBehaviorType
            {
                Name = (string)entry["name"]!,
                properties = new JsonObject(entry["properties"] ?? new JObject())
            }).ToArray();
            Add(block);
        }
    }

    /// <summary>Adds the item types of one JSON type: code, class, variantgroups, attributes, shape, transforms.</summary>
    public void LoadItemType(JObject type)
    {
        foreach (var (json, _) in Variants(type))
        {
            string? className = (string?)json["class"];
            var item = (Item)Activator.CreateInstance(className == null ? typeof(Item)
                : api.Classes.Resolve(api.Classes.ItemClasses, className, "Item") ?? throw new InvalidOperationException($"No item class '{className}'."))!;
            ReadCollectible(item, json);
            item.Shape = json["shape"]?.ToObject<CompositeShape>();
            item.ItemId = Items.Count + 1;
            Items.Add(item);
            byCode[item.Code] = item;
            Collectibles.Add(item);
        }
    }

    /// <summary>Calls OnLoaded on every block and item type.</summary>
    public void OnTypesLoaded()
    {
        foreach (var collectible in Collectibles) collectible.OnLoaded(api);
    }

    void Add(Block block)
    {
        block.BlockId = Blocks.Count;
        Blocks.Add(block);
        byCode[block.Code] = block;
        Collectibles.Add(block);
    }

    static void ReadCollectible(CollectibleObject collectible, JObject json)
    {
        collectible.Code = new AssetLocation((string)json["code"]!);
        collectible.Attributes = json["attributes"] is { } attributes ? new JsonObject(attributes) : null;
        collectible.TpHandTransform = json["tpHandTransform"]?.ToObject<ModelTransform>();
        collectible.TpOffHandTransform = json["tpOffHandTransform"]?.ToObject<ModelTransform>();
        collectible.GroundTransform = json["groundTransform"]?.ToObject<ModelTransform>();
    }

    /// <summary>The boxes under key (one box) or key + "es" (an array); a missing key gives the unit cube or null.</summary>
    static Cuboidf[]? Boxes(JObject json, string key, bool unitCubeByDefault)
    {
        if (json.TryGetValue(key + "es", StringComparison.OrdinalIgnoreCase, out var many)) return many.Type == JTokenType.Null ? null : many.ToObject<Cuboidf[]>();
        if (json.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var one)) return one.Type == JTokenType.Null ? null : new[] { one.ToObject<Cuboidf>()! };
        return unitCubeByDefault ? new[] { new Cuboidf(0, 0, 0, 1, 1, 1) } : null;
    }

    /// <summary>Each variant's JSON, with its full code and its top-level ByType keys resolved.</summary>
    static IEnumerable<(JObject Json, RelaxedReadOnlyDictionary<string, string> Variant)> Variants(JObject type)
    {
        var codes = new List<(string Code, RelaxedReadOnlyDictionary<string, string> Variant)> { ((string)type["code"]!, new()) };
        foreach (var group in type["variantgroups"] as JArray ?? new JArray())
        {
            string groupCode = (string)group["code"]!;
            codes = codes.SelectMany(c => group["states"]!.Select(state =>
            {
                var variant = new RelaxedReadOnlyDictionary<string, string>();
                foreach (var pair in c.Variant) variant[pair.Key] = pair.Value;
                variant[groupCode] = (string)state!;
                return (c.Code + "-" + state, variant);
            })).ToList();
        }
        foreach (var (code, variant) in codes)
        {
            var json = new JObject();
            var location = new AssetLocation(code);
            foreach (var property in type.Properties())
            {
                if (property.Name == "variantgroups") continue;
                if (!property.Name.EndsWith("ByType", StringComparison.Ordinal)) { json[property.Name] ??= property.Value.DeepClone(); continue; }
                var match = ((JObject)property.Value).Properties().FirstOrDefault(entry => WildcardUtil.Match(entry.Name,
                    entry.Name.Contains(':') ? location.ToString() : location.Path));
                if (match != null) json[property.Name[..^6]] = match.Value.DeepClone();
            }
            json["code"] = code;
            yield return (json, variant);
        }
    }
}
