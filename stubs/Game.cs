// Stand-in for the host game's API (global namespace): only the types and members that the mod in
// src/ uses, doing the plain work its jobs rest on. It is not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public struct Vector3i
{
    public int x;
    public int y;
    public int z;

    public Vector3i(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

    /// <summary>Reads the form that ToString writes, "x, y, z", with or without brackets.</summary>
    public static Vector3i Parse(string text)
    {
        int[] parts = text.Trim().Trim('(', ')').Split(',').Select(p => int.Parse(p.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Vector3i(parts[0], parts[1], parts[2]);
    }

    public static Vector3i FromVector3Rounded(Vector3 v)
    {
        return new Vector3i((int)Math.Round(v.x), (int)Math.Round(v.y), (int)Math.Round(v.z));
    }

    public Vector3 ToVector3() { return new Vector3(x, y, z); }

    public static Vector3i operator +(Vector3i a, Vector3i b) { return new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static bool operator ==(Vector3i a, Vector3i b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
    public static bool operator !=(Vector3i a, Vector3i b) { return !(a == b); }
    public override bool Equals(object other) { return other is Vector3i v && this == v; }

    /// <summary>The same for the same position in every run, since record file names use it.</summary>
    public override int GetHashCode() { return unchecked(x * 73856093 ^ y * 19349663 ^ z * 83492791); }
    public override string ToString() { return x + ", " + y + ", " + z; }
}

public struct BlockValue
{
    public int type;
    public byte meta;
    public byte rotation;
    public int damage;
    public bool ischild;

    public override string ToString() { return "type=" + type + " meta=" + meta + (ischild ? " child" : ""); }
}

public class BlockEntityData
{
    public Transform transform;
    public bool bHasTransform;
}

public struct BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;
    public BlockActivationCommand(string text, string icon, bool enabled) { this.text = text; this.icon = icon; this.enabled = enabled; }
}

public enum BlockTags { None, MultiBlock }
public enum EnumGameMessages { Chat, PlainTextLocal }
public enum EnumGamePrefs { DebugStops }

public class DynamicProperties
{
    public Dictionary<string, string> Values = new Dictionary<string, string>();
}

public class MaterialBlock
{
    public bool IsGroundCover { get; set; }
    public bool IsLiquid { get; set; }
}

/// <summary>The world builds and drops a block's model around these calls, so the shape has no work of its own here.</summary>
public class BlockShape
{
    public virtual void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue) { }
    public virtual void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue) { }
    public virtual void OnBlockUnloaded(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue) { }
    public virtual void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd) { }
}

public class Block
{
    public static Block[] list;

    public DynamicProperties Properties = new DynamicProperties();
    public BlockShape shape = new BlockShape();
    public bool isMultiBlock;
    public MultiBlockArray multiBlockPos;
    public MaterialBlock blockMaterial = new MaterialBlock();
    public int blockID;
    public string blockName;
    readonly HashSet<BlockTags> tags = new HashSet<BlockTags>();

    public int MaxDamage { get; private set; }

    /// <summary>Reads MaxDamage, MultiBlockDim ("x,y,z") and Tags from the properties.</summary>
    public virtual void Init()
    {
        string value;
        MaxDamage = Properties.Values.TryGetValue("MaxDamage", out value) ? int.Parse(value) : 100;
        if (Properties.Values.TryGetValue("MultiBlockDim", out value))
        {
            isMultiBlock = true;
            multiBlockPos = new MultiBlockArray(Vector3i.Parse(value));
        }
        if (Properties.Values.TryGetValue("Tags", out value))
            foreach (string tag in value.Split(','))
                tags.Add((BlockTags)Enum.Parse(typeof(BlockTags), tag.Trim()));
    }

    public bool HasTag(BlockTags tag) { return tags.Contains(tag); }
    /// <summary>
    /// Returns the raw block name with no localization lookup, unlike the game.
    /// </summary>
    public string GetLocalizedBlockName() { return blockName; }

    /// <summary>Below the height limit, and every cell free unless the collide check is omitted.</summary>
    public virtual bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck)
    {
        int height = isMultiBlock ? multiBlockPos.dim.y : 1;
        if (_blockPos.y < 0 || _blockPos.y + height > 254) return false;
        if (_bOmitCollideCheck) return true;
        if (!isMultiBlock) return _world.GetBlock(_blockPos).type == 0;
        for (int i = 0; i < multiBlockPos.Length; i++)
            if (_world.GetBlock(_blockPos + multiBlockPos.Get(i, _blockValue.type, _blockValue.rotation)).type != 0) return false;
        return true;
    }

    public virtual void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        shape.OnBlockAdded(_world, _chunk, _blockPos, _blockValue);
        if (isMultiBlock && !_blockValue.ischild) multiBlockPos.AddChilds(_world, _chunk.ClrIdx, _blockPos, _blockValue);
    }

    public virtual void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        shape.OnBlockRemoved(_world, _chunk, _blockPos, _blockValue);
        if (!isMultiBlock) return;
        if (_blockValue.ischild) multiBlockPos.RemoveParentBlock(_world, _chunk.ClrIdx, _blockPos, _blockValue);
        else multiBlockPos.RemoveChilds(_world, _chunk.ClrIdx, _blockPos, _blockValue);
    }

    public virtual void OnBlockUnloaded(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
        shape.OnBlockUnloaded(_world, _clrIdx, _blockPos, _blockValue);
    }

    public virtual void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd)
    {
        shape.OnBlockEntityTransformBeforeActivated(_world, _blockPos, _cIdx, _blockValue, _ebcd);
    }

    public virtual void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd) { }

    public virtual void ForceAnimationState(BlockValue _blockValue, BlockEntityData _ebcd) { }

    public virtual string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing) { return ""; }

    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return new BlockActivationCommand[0];
    }

    public virtual bool OnBlockActivated(int _indexInBlockActivationCommands, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _player)
    {
        return OnBlockActivated(_world, _clrIdx, _blockPos, _blockValue, _player);
    }

    /// <summary>Stores the activated value, such as a door bit in meta.</summary>
    public virtual bool OnBlockActivated(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _player)
    {
        _world.SetBlockRPC(_blockPos, _blockValue);
        return true;
    }

    /// <summary>Adds the damage to the block; once it reaches the block's MaxDamage the block is removed. Returns the damage it now has.</summary>
    public int DamageBlock(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, int _damagePoints, int _entityIdThatDamaged, bool _bUseHarvestTool)
    {
        if (_blockValue.type == 0) return 0;
        _blockValue.damage += _damagePoints;
        if (_blockValue.damage >= list[_blockValue.type].MaxDamage)
        {
            ((World)_world).RemoveBlock(_blockPos);
            return list[_blockValue.type].MaxDamage;
        }
        _world.SetBlockRPC(_blockPos, _blockValue);
        return _blockValue.damage;
    }

    /// <summary>The cells of a multi-block: x and z centred on the parent, y upward from it.</summary>
    public class MultiBlockArray
    {
        public Vector3i dim;
        public int Length;
        readonly Vector3i[] cells;

        public MultiBlockArray(Vector3i dim)
        {
            this.dim = dim;
            var list = new List<Vector3i>();
            for (int y = 0; y < dim.y; y++)
                for (int x = 0; x < dim.x; x++)
                    for (int z = 0; z < dim.z; z++)
                        list.Add(new Vector3i(x - (dim.x - 1) / 2, y, z - (dim.z - 1) / 2));
            cells = list.ToArray();
            Length = cells.Length;
        }

        /// <summary>The cell turned by rotation quarter turns about the y axis.</summary>
        public Vector3i Get(int idx, int blockType, int rotation)
        {
            Vector3i c = cells[idx];
            // Only quarter turns about y are made: rotation is cut to its low two bits and the
            // block type is ignored, unlike the game, whose rotations can also tilt a block.
            // Rotation 1 turns the cell (1, 0, 0) into (0, 0, -1).
            for (int i = 0; i < (rotation & 3); i++) c = new Vector3i(c.z, c.y, -c.x);
            return c;
        }

        public void AddChilds(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
        {
            for (int i = 0; i < Length; i++)
            {
                Vector3i offset = Get(i, _blockValue.type, _blockValue.rotation);
                if (offset == new Vector3i()) continue;
                BlockValue child = _blockValue;
                child.ischild = true;
                child.meta = 0;
                ((World)_world).SetChild(_blockPos + offset, child, _blockPos);
            }
        }

        public void RemoveChilds(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
        {
            for (int i = 0; i < Length; i++)
            {
                Vector3i offset = Get(i, _blockValue.type, _blockValue.rotation);
                if (offset != new Vector3i()) ((World)_world).ClearChild(_blockPos + offset, _blockPos);
            }
        }

        public void RemoveParentBlock(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
        {
            Vector3i parent;
            if (((World)_world).TryGetParent(_blockPos, out parent)) ((World)_world).RemoveBlock(parent);
        }
    }
}

public class BlockDoor : Block { }
public class BlockPowered : Block { }

public class Chunk
{
    /// <summary>
    /// Always 0 here, unlike the game, where it gives the index of the cluster that holds the
    /// chunk.
    /// </summary>
    public int ClrIdx { get { return 0; } }
}

public class ChunkCluster
{
    readonly World world;
    internal ChunkCluster(World world) { this.world = world; }
    public BlockEntityData GetBlockEntity(Vector3i _blockPos)
    {
        BlockEntityData ebcd;
        return world.entities.TryGetValue(_blockPos, out ebcd) ? ebcd : null;
    }
}

public class ChunkClusterList
{
    readonly ChunkCluster[] clusters;
    internal ChunkClusterList(params ChunkCluster[] clusters) { this.clusters = clusters; }
    public ChunkCluster this[int index] { get { return clusters[index]; } }
}

public abstract class WorldBase
{
    public abstract ChunkClusterList ChunkClusters { get; }
    public abstract BlockValue GetBlock(Vector3i _blockPos);
    /// <summary>
    /// The cluster index is ignored here; the game reads from the cluster with that index.
    /// </summary>
    public BlockValue GetBlock(int _clrIdx, Vector3i _blockPos) { return GetBlock(_blockPos); }
    public BlockValue GetBlock(int x, int y, int z) { return GetBlock(new Vector3i(x, y, z)); }
    public abstract void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue);
    public abstract EntityPlayerLocal GetPrimaryPlayer();
    public abstract bool IsMyLandProtectedBlock(Vector3i _blockPos, PersistentPlayerData _player, bool _bOnlyOwnClaims);
    public IGameManager GetGameManager() { return GameManager.Instance; }
}

public interface IGameManager
{
    PersistentPlayerData GetPersistentLocalPlayer();
}

public class PersistentPlayerData
{
    public readonly List<Vector3i> landClaims = new List<Vector3i>();
}

public class TileEntity { }

public class TileEntityPowered : TileEntity
{
    public bool IsPowered { get; set; }
}

/// <summary>
/// The world: blocks by position, multi-block children, block entities whose model is built from
/// Config/models.xml at the block's position, powered tile entities, land claims, trader areas, the
/// local player and the world time.
/// </summary>
public class World : WorldBase
{
    public const int LandClaimSize = 41;

    readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    readonly Dictionary<Vector3i, Vector3i> parents = new Dictionary<Vector3i, Vector3i>();
    readonly List<Vector3i> placed = new List<Vector3i>();
    readonly HashSet<Vector3i> removing = new HashSet<Vector3i>();
    readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    readonly List<KeyValuePair<Vector3i, Vector3i>> traderAreas = new List<KeyValuePair<Vector3i, Vector3i>>();
    readonly ChunkClusterList clusters;
    readonly Chunk chunk = new Chunk();
    readonly EntityPlayerLocal player;
    readonly ModelLibrary models;
    internal readonly Dictionary<Vector3i, BlockEntityData> entities = new Dictionary<Vector3i, BlockEntityData>();
    public readonly PersistentPlayerData localPlayerData = new PersistentPlayerData();
    public ulong worldTime;

    public World(ModelLibrary models)
    {
        this.models = models;
        clusters = new ChunkClusterList(new ChunkCluster(this));
        GameObject playerObject = new GameObject("Player") { tag = "Player", layer = 24 };
        player = playerObject.AddComponent<EntityPlayerLocal>();
        EngineLoop.playerCollider = playerObject.AddComponent<Collider>();
        new GameObject("Camera").AddComponent<Camera>().transform.SetParent(playerObject.transform);
        player.Init(0);
    }

    public override ChunkClusterList ChunkClusters { get { return clusters; } }

    public override BlockValue GetBlock(Vector3i _blockPos)
    {
        BlockValue bv;
        return blocks.TryGetValue(_blockPos, out bv) ? bv : new BlockValue();
    }

    public override void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue)
    {
        // Applies the value at once, with no network change, and drops an air value for a position
        // with nothing stored, unlike the game, which sends the change through its network layer.
        if (blocks.ContainsKey(_blockPos) || _blockValue.type != 0) blocks[_blockPos] = _blockValue;
    }

    public override EntityPlayerLocal GetPrimaryPlayer() { return player; }
    public EntityPlayerLocal GetLocalPlayer() { return player; }
    public ulong GetWorldTime() { return worldTime; }

    public TileEntity GetTileEntity(int _clrIdx, Vector3i _blockPos)
    {
        TileEntity te;
        return tileEntities.TryGetValue(_blockPos, out te) ? te : null;
    }

    public override bool IsMyLandProtectedBlock(Vector3i _blockPos, PersistentPlayerData _player, bool _bOnlyOwnClaims)
    {
        int half = LandClaimSize / 2;
        // Claims cover a fixed 41-wide square in x and z at any height, and the own-claims flag is
        // ignored; the game reads the claim size from its settings.
        return _player != null && _player.landClaims.Any(c => Math.Abs(c.x - _blockPos.x) <= half && Math.Abs(c.z - _blockPos.z) <= half);
    }

    public void AddTraderArea(Vector3i min, Vector3i max) { traderAreas.Add(new KeyValuePair<Vector3i, Vector3i>(min, max)); }

    public bool IsWithinTraderArea(Vector3i _blockPos)
    {
        return traderAreas.Any(a => _blockPos.x >= a.Key.x && _blockPos.x <= a.Value.x && _blockPos.y >= a.Key.y && _blockPos.y <= a.Value.y
            && _blockPos.z >= a.Key.z && _blockPos.z <= a.Value.z);
    }

    public BlockEntityData GetBlockEntity(Vector3i pos) { return clusters[0].GetBlockEntity(pos); }

    public bool TryGetParent(Vector3i pos, out Vector3i parent) { return parents.TryGetValue(pos, out parent); }

    internal void SetChild(Vector3i pos, BlockValue child, Vector3i parent)
    {
        blocks[pos] = child;
        parents[pos] = parent;
    }

    internal void ClearChild(Vector3i pos, Vector3i parent)
    {
        Vector3i owner;
        if (parents.TryGetValue(pos, out owner) && owner == parent)
        {
            parents.Remove(pos);
            blocks.Remove(pos);
        }
    }

    /// <summary>Sets a block, calls OnBlockAdded, then builds its model.</summary>
    public void AddBlock(Vector3i pos, BlockValue bv)
    {
        blocks[pos] = bv;
        placed.Add(pos);
        Block block = Block.list[bv.type];
        block.OnBlockAdded(this, chunk, pos, bv);
        if (block is BlockPowered) tileEntities[pos] = new TileEntityPowered();
        LoadBlockEntity(pos);
    }

    /// <summary>Calls OnBlockRemoved with the block as it stands, then clears it and drops its model.</summary>
    public void RemoveBlock(Vector3i pos)
    {
        if (!blocks.ContainsKey(pos) || !removing.Add(pos)) return;
        BlockValue bv = blocks[pos];
        Block.list[bv.type].OnBlockRemoved(this, chunk, pos, bv);
        blocks.Remove(pos);
        parents.Remove(pos);
        placed.Remove(pos);
        tileEntities.Remove(pos);
        BlockEntityData ebcd;
        if (entities.TryGetValue(pos, out ebcd))
        {
            entities.Remove(pos);
            UnityEngine.Object.Destroy(ebcd.transform.gameObject);
        }
        removing.Remove(pos);
    }

    /// <summary>Unloads every block (OnBlockUnloaded) and drops the models.</summary>
    public void UnloadAll()
    {
        foreach (KeyValuePair<Vector3i, BlockValue> b in blocks.ToList())
            Block.list[b.Value.type].OnBlockUnloaded(this, 0, b.Key, b.Value);
        foreach (BlockEntityData ebcd in entities.Values) UnityEngine.Object.Destroy(ebcd.transform.gameObject);
        entities.Clear();
    }

    /// <summary>Builds new models for every placed block, in the order they were placed.</summary>
    public void LoadAll()
    {
        foreach (Vector3i pos in placed.ToList()) LoadBlockEntity(pos);
    }

    /// <summary>
    /// Builds the block's model at its position and calls the transform callbacks, then
    /// ForceAnimationState for doors, as the host does when a block comes into view.
    /// </summary>
    void LoadBlockEntity(Vector3i pos)
    {
        if (!blocks.ContainsKey(pos)) return;
        Block block = Block.list[blocks[pos].type];
        string modelName;
        if (!block.Properties.Values.TryGetValue("Model", out modelName)) return;
        GameObject root = models.Build(modelName);
        root.transform.position = pos.ToVector3();
        var ebcd = new BlockEntityData { transform = root.transform, bHasTransform = true };
        entities[pos] = ebcd;
        block.OnBlockEntityTransformBeforeActivated(this, pos, 0, GetBlock(pos), ebcd);
        block.OnBlockEntityTransformAfterActivated(this, pos, 0, GetBlock(pos), ebcd);
        if (block is BlockDoor) block.ForceAnimationState(GetBlock(pos), ebcd);
    }
}

public class GameManager : IGameManager
{
    public static GameManager Instance { get; set; }

    public World World { get; set; }
    public bool editMode;

    /// <summary>
    /// Prints to standard output here instead of showing the text on screen.
    /// </summary>
    public static void ShowTooltip(EntityPlayerLocal _player, string _text) { Console.WriteLine("Tooltip: " + _text); }
    /// <summary>
    /// Prints to standard output; the type and sender are ignored and nothing reaches other
    /// players.
    /// </summary>
    public void GameMessage(EnumGameMessages _type, string _msg, EntityAlive _sender) { Console.WriteLine("Chat: " + _msg); }
    public bool IsEditMode() { return editMode; }
    public PersistentPlayerData GetPersistentLocalPlayer() { return World.localPlayerData; }
}

public static class GameUtils
{
    public const string SaveDirSetting = "SAVE_GAME_DIR";
    public const int TicksPerDay = 24000;

    /// <summary>The folder that the SAVE_GAME_DIR setting names, else SaveGame under the working folder.</summary>
    public static string GetSaveGameDir()
    {
        string dir = Environment.GetEnvironmentVariable(SaveDirSetting);
        return string.IsNullOrEmpty(dir) ? Path.Combine(Environment.CurrentDirectory, "SaveGame") : dir;
    }

    public static int WorldTimeToDays(ulong _worldTime) { return (int)(_worldTime / TicksPerDay) + 1; }
    public static int WorldTimeToHours(ulong _worldTime) { return (int)(_worldTime / 1000 % 24); }
    public static int WorldTimeToMinutes(ulong _worldTime) { return (int)(_worldTime % 1000 * 60 / 1000); }
}

public static class GamePrefs
{
    public static readonly Dictionary<EnumGamePrefs, bool> bools = new Dictionary<EnumGamePrefs, bool>();
    public static bool GetBool(EnumGamePrefs _pref) { bool value; return bools.TryGetValue(_pref, out value) && value; }
}

public static class StringParsers
{
    public static Vector3 ParseVector3(string _input)
    {
        float[] p = _input.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(p[0], p[1], p[2]);
    }
}

public class Entity : MonoBehaviour
{
    public Entity AttachedToEntity { get; set; }
}

public class EntityAlive : Entity
{
    public const int DefaultSlotCount = 10;

    public Inventory inventory { get; private set; }

    public int GetModelLayer() { return gameObject.layer; }

    /// <summary>Gives the entity an inventory of empty slots.</summary>
    public virtual void Init(int _entityClass)
    {
        inventory = new Inventory();
        inventory.SetSlots(Enumerable.Range(0, DefaultSlotCount).Select(i => new ItemStack(new ItemValue(), 0)).ToArray());
    }

    public virtual void InitFromPrefab(int _entityClass) { Init(_entityClass); }
}

public class EntityPlayerLocal : EntityAlive { }
public class EntityDriveable : Entity { }

public class Inventory
{
    public const string BareHandItemName = "BareHand";

    public ItemStack[] slots = new ItemStack[0];

    public void SetSlots(ItemStack[] _slots) { slots = _slots; }

    public ItemValue GetBareHandItemValue()
    {
        return new ItemValue { type = Array.FindIndex(ItemClass.list, c => c != null && c.Name == BareHandItemName) };
    }
}

public class ItemValue
{
    public int type;
}

public class ItemStack
{
    public ItemValue itemValue;
    public int count;
    public ItemStack(ItemValue _itemValue, int _count) { itemValue = _itemValue; count = _count; }
}

public class ItemInventoryData
{
    public EntityAlive holdingEntity;
}

public class ItemClass
{
    public static ItemClass[] list;

    public string Name;

    public virtual void OnHoldingUpdate(ItemInventoryData _data) { }
}
