/*
 * Turns each text command into calls on the world, the input and physics state and the frame loop,
 * and most commands then step the loop so the mod's Update methods, trigger messages and
 * coroutines see the change. An exception anywhere in a command is logged, and the next line still
 * runs. The looked-at block and aimed part, and the stood-in block and part, persist between
 * commands. OnFrame is hooked into every Step: it prints the looked-at block's prompt when that
 * changes and updates the held item. Reload uses the remembered part names to point the aimed
 * collider and player trigger at the rebuilt models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Does the host game's part for the mod, one command a line: loads the mod's blocks, lets the player
/// place, look at, activate and remove them, press keys, stand in colliders, and runs the frame loop.
/// </summary>
public class Host
{
    public readonly World world;
    readonly Assembly mod;
    readonly EntityPlayerLocal player;
    /// <summary>
    /// The block looked at, mapped to its multi-block parent when it is a child; null after a bare
    /// look, which stops OnFrame printing prompts.
    /// </summary>
    Vector3i? lookPos;
    string aimPart;
    /// <summary>
    /// Starts null, so the first prompt prints even when it is empty; after that only changes
    /// print.
    /// </summary>
    string lastPrompt;
    Vector3i standPos;
    string standPart;
    ItemClass heldItem;
    ItemInventoryData heldData;

    public Host(string configDir)
    {
        mod = Assembly.Load("Elevators");
        world = GameLoader.Load(configDir, mod);
        player = world.GetLocalPlayer();
        EngineLoop.OnFrame += OnFrame;
    }

    /// <summary>The host's own per-frame work: the prompt of the block looked at, and the held item.</summary>
    void OnFrame()
    {
        if (lookPos.HasValue)
        {
            BlockValue bv = world.GetBlock(lookPos.Value);
            string prompt = bv.type == 0 ? "" : Block.list[bv.type].GetActivationText(world, bv, 0, lookPos.Value, player);
            if (prompt != lastPrompt) Console.WriteLine("Prompt: " + prompt);
            lastPrompt = prompt;
        }
        if (heldItem != null) heldItem.OnHoldingUpdate(heldData);
    }

    public void Run(string line)
    {
        // Tabs and runs of spaces both separate words; a blank line or one starting with # is
        // skipped without an echo.
        string[] a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        Console.WriteLine("> " + line.Trim());
        try
        {
            Execute(a);
        }
        catch (Exception e)
        {
            EngineLoop.LogException(e);
        }
    }

    /// <summary>
    /// Reads three integers from index i on: "place door 4 5 6" with i = 2 gives (4, 5, 6).
    /// </summary>
    static Vector3i Pos(string[] a, int i) { return new Vector3i(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2])); }

    void Execute(string[] a)
    {
        switch (a[0])
        {
            case "place": Place(a[1], Pos(a, 2), a.Length > 5 ? byte.Parse(a[5]) : (byte)0); break;
            case "remove": world.RemoveBlock(Pos(a, 1)); EngineLoop.Step(); break;
            case "look":
                if (a.Length < 4) { lookPos = null; Physics.aimedCollider = null; break; }
                Vector3i pos = Pos(a, 1), parent;
                // Prompts and activation then go to the parent cell that owns the model.
                lookPos = world.TryGetParent(pos, out parent) ? parent : pos;
                aimPart = a.Length > 4 ? a[4] : null;
                Physics.aimedCollider = aimPart == null ? null : PartCollider(lookPos.Value, aimPart);
                EngineLoop.Step();
                break;
            case "activate":
                // Needs an earlier look; without one, lookPos.Value throws and Run logs it.
                BlockValue bv = world.GetBlock(lookPos.Value);
                Block.list[bv.type].OnBlockActivated(0, world, 0, lookPos.Value, bv, player);
                EngineLoop.Step();
                break;
            // Takes two frames: the first sees the key down, and the second sees it released,
            // since EndFrame clears the down state between them.
            case "press": Input.Press(Key(a[1])); EngineLoop.Step(); Input.Release(Key(a[1])); EngineLoop.Step(); break;
            case "hold": Input.Press(Key(a[1])); EngineLoop.Step(); break;
            case "release": Input.Release(Key(a[1])); EngineLoop.Step(); break;
            case "stand":
                standPos = Pos(a, 1);
                standPart = a[4];
                // The next Step sends the trigger-enter message to that part's behaviours; an
                // unknown part gives null, so nothing is entered.
                EngineLoop.playerTrigger = PartCollider(standPos, standPart);
                EngineLoop.Step();
                break;
            case "leave": standPart = null; EngineLoop.playerTrigger = null; EngineLoop.Step(); break;
            case "ride": Ride(); break;
            case "wait": EngineLoop.Wait(double.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture)); break;
            case "reload": Reload(); break;
            // Needs a powered block there; with none, the lookup gives null and setting IsPowered
            // throws.
            case "power": ((TileEntityPowered)world.GetTileEntity(0, Pos(a, 1))).IsPowered = a[4] == "on"; break;
            case "claim": world.localPlayerData.landClaims.Add(Pos(a, 1)); break;
            case "trader": world.AddTraderArea(Pos(a, 1), Pos(a, 4)); break;
            case "time": world.worldTime = ulong.Parse(a[1]); break;
            case "item":
                // The type is found by name in the mod and made with its parameterless
                // constructor; from here on, OnFrame updates it every frame.
                heldItem = (ItemClass)Activator.CreateInstance(GameLoader.FindType(mod, a[1]));
                heldItem.Name = a[1];
                GameLoader.RegisterItem(heldItem);
                heldData = new ItemInventoryData { holdingEntity = player };
                EngineLoop.Step();
                break;
            case "spawn": Spawn(a[1], a.Length > 2 && a[2] == "prefab"); break;
            case "show": Show(Pos(a, 1)); break;
            case "files": Files(); break;
            default: Console.WriteLine("Unknown command " + a[0]); break;
        }
    }

    static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name); }

    /// <summary>The player's right click: CanPlaceBlockAt runs with the right mouse button down for that frame.</summary>
    void Place(string blockName, Vector3i pos, byte rotation)
    {
        // First throws when no block has that name, and Run logs it.
        Block block = Block.list.First(b => b.blockName == blockName);
        var bv = new BlockValue { type = block.blockID, rotation = rotation };
        Input.Press(KeyCode.Mouse1);
        if (block.CanPlaceBlockAt(world, 0, pos, bv, false))
        {
            Console.WriteLine("Placed " + blockName + " at " + pos);
            world.AddBlock(pos, bv);
        }
        else Console.WriteLine("Refused " + blockName + " at " + pos);
        // The button is released only after this Step, so that frame still sees it held; a refusal
        // takes the same two steps.
        EngineLoop.Step();
        Input.Release(KeyCode.Mouse1);
        EngineLoop.Step();
    }

    Collider PartCollider(Vector3i pos, string part)
    {
        Transform t = FindPart(pos, part);
        // Prints and returns null when the block has no model, the part is missing, or the part
        // has no collider.
        Collider c = t == null ? null : t.gameObject.GetComponent<Collider>();
        if (c == null) Console.WriteLine("No collider " + part + " at " + pos);
        return c;
    }

    Transform FindPart(Vector3i pos, string part)
    {
        BlockEntityData ebcd = world.GetBlockEntity(pos);
        if (ebcd == null) return null;
        // A slash path below the root is tried first, then the first transform of that name at any
        // depth, the root and inactive ones included.
        return ebcd.transform.Find(part) ?? ebcd.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == part);
    }

    void Ride()
    {
        var vehicle = new GameObject("Vehicle");
        vehicle.AddComponent<Collider>();
        new GameObject("Body").AddComponent<Rigidbody>().transform.SetParent(vehicle.transform);
        // The vehicle has a collider and a Body child with a Rigidbody; the player is attached to
        // its EntityDriveable before one Step.
        player.AttachedToEntity = vehicle.AddComponent<EntityDriveable>();
        Console.WriteLine("Riding " + vehicle.name);
        EngineLoop.Step();
    }

    /// <summary>Unloads the world and loads it again from the same blocks and save folder.</summary>
    void Reload()
    {
        world.UnloadAll();
        // Destroyed models leave the frame loop only on a flush, so flushing before LoadAll keeps
        // the old ones out of the next Step's Update calls.
        EngineLoop.FlushDestroyed();
        world.LoadAll();
        Physics.aimedCollider = lookPos.HasValue && aimPart != null ? PartCollider(lookPos.Value, aimPart) : null;
        EngineLoop.playerTrigger = standPart != null ? PartCollider(standPos, standPart) : null;
        EngineLoop.Step();
    }

    void Spawn(string className, bool fromPrefab)
    {
        var go = new GameObject(className);
        MethodInfo add = typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(GameLoader.FindType(mod, className));
        var entity = (EntityAlive)add.Invoke(go, null);
        if (fromPrefab) entity.InitFromPrefab(1); else entity.Init(1);
        Console.WriteLine("Inventory: " + string.Join(", ", entity.inventory.slots.Select(s =>
            (s.itemValue.type > 0 ? ItemClass.list[s.itemValue.type].Name : "empty") + " x" + s.count)));
    }

    void Show(Vector3i pos)
    {
        BlockValue bv = world.GetBlock(pos);
        Console.WriteLine("Block " + Block.list[bv.type].blockName + " at " + pos + " meta=" + bv.meta + " damage=" + bv.damage);
        BlockEntityData ebcd = world.GetBlockEntity(pos);
        if (ebcd == null) return;
        foreach (Transform t in ebcd.transform.GetComponentsInChildren<Transform>(true))
        {
            // One line per transform, root included, with its world position and a mark when it is
            // inactive.
            var parts = new List<string> { "  " + t.name + " " + t.position + (t.gameObject.activeInHierarchy ? "" : " inactive") };
            Animator animator = t.gameObject.GetComponent<Animator>();
            if (animator != null)
                parts.Add("animator" + string.Concat(animator.bools.Select(b => " " + b.Key + "=" + b.Value))
                    + (animator.triggers.Count > 0 ? " trigger=" + animator.triggers.Last() : ""));
            AudioSource audio = t.gameObject.GetComponent<AudioSource>();
            if (audio != null) parts.Add(audio.isPlaying ? "sound playing" : "sound stopped");
            // Only the mod's behaviours on this very transform, with their public value-type and
            // string fields.
            foreach (MonoBehaviour b in t.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.transform == t && b.GetType().Assembly == mod))
                parts.Add(b.GetType().Name + "{" + string.Join(" ", b.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => f.FieldType.IsValueType || f.FieldType == typeof(string)).Select(f => f.Name + "=" + f.GetValue(b))) + "}");
            Console.WriteLine(string.Join(" | ", parts));
        }
    }

    void Files()
    {
        string dir = GameUtils.GetSaveGameDir();
        if (!Directory.Exists(dir)) return;
        // Ordinal order gives the same listing on every system; an empty file shows nothing after
        // the colon.
        foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            Console.WriteLine("  " + Path.GetRelativePath(dir, file) + ": " + File.ReadLines(file).FirstOrDefault());
    }
}
