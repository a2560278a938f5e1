/*
 * Lets a player call a multi-level elevator to one floor block of a shaft and keeps shared column
 * state in step as floors load, are placed and are removed. Each floor finds its shaft's ground
 * block through the string keys "x_z_Ground" and "x_z_floorsList" in the static dictionaries of
 * BlockMultiLevelElevatorGround, and forwards calls to that block's CallButtonActivated. When a
 * floor's transform loads, it records its shaft door positions, registers itself in the column
 * list and snaps the lift platform to its height if its meta says the lift is there. Removing a
 * floor drops it from the list and, if needed, sends the lift one floor down.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using XMLData.Parsers;
using UnityEngine.Scripting;
using UnityEngine;

//        <property name="MaxFloorCount" value="0"/> 0 = infinate


public class BlockMultiLevelElevatorFloor : BlockPowered
{

    /// <summary>
    /// The single command returned by GetBlockActivationCommands; OnBlockActivated ignores the
    /// command index, so any activation goes through the same look-ray check.
    /// </summary>
    BlockActivationCommand[] activationCommands = new BlockActivationCommand[] { new BlockActivationCommand("take", "hand", true) }; 

    /// <summary>
    /// Set only by LinkToGround and kept between calls, so these describe the most recently linked
    /// ground block, which may belong to another column.
    /// </summary>
    private BlockMultiLevelElevatorGround groundFloorBlock;
    private Vector3i groundBlockPos;
    private BlockValue groundBlockValue;
    private bool groundNotLinked;

    
    /// <summary>
    /// Local positions of the two shaft door transforms, filled in
    /// OnBlockEntityTransformAfterActivated; each end position is the start plus the door offset
    /// from the ground block's settings.
    /// </summary>
    public Vector3 leftShaftStartPos;
    public Vector3 leftShaftEndPos;
    public Vector3 rightShaftStartPos;
    public Vector3 rightShaftEndPos;

    /// <summary>
    /// Acts only when the look ray reports "Call Elevator", and only if this column has a
    /// registered ground floor and this block's transform is loaded; every path returns true.
    /// </summary>
    public override bool OnBlockActivated(int _indexInBlockActivationCommands, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _player)
    {
    
        if (BlockMultiLevelElevatorGround.LookRay(this, _blockValue, _player) == "Call Elevator")
        {
            // The column key uses x and z only, so every floor above the same ground block shares
            // it; a block at (10, 40, -5) gives "10_-5_Ground".
            string key = _blockPos.x + "_" + _blockPos.z + "_Ground";
            DebugMsg("Call button _blockPos: " + _blockPos);

            BlockMultiLevelElevatorGround.ButtonClick(_blockPos);

            if (BlockMultiLevelElevatorGround.groundFloors.ContainsKey(key))
            {
                BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
                if (_ebcd != null && _ebcd.bHasTransform)
                {
                    LinkToGround(_world, key);
                    if (groundFloorBlock != null)
                    {
                        // The power check runs on this floor block's own position, not the ground
                        // block's, and stops the call with a tooltip.
                        if (BlockMultiLevelElevatorGround.RequiresPower(this) && !BlockMultiLevelElevatorGround.isBlockPoweredUp(_blockPos, _clrIdx))
                        {
                            ToolTipText("Floor Needs power");
                            return true;
                        }
                        // Passes this floor's block entity as the target, so the ground block
                        // moves the lift to this floor.
                        groundFloorBlock.CallButtonActivated(_world, _clrIdx, groundBlockPos, groundBlockValue, _ebcd, false);
                    }
                }
            } 
            else { DebugMsg("No ground floor found (call button)"); }
        }
        return true;
    }


    /// <summary>
    /// Builds the prompt shown when looking at the block, and as a side effect links to the ground
    /// block the first time one is found for this column.
    /// </summary>
    public override string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        string activationText = "";
        if (BlockMultiLevelElevatorGround.LookRay(this, _blockValue, _entityFocusing) == "Call Elevator")
        {
            activationText = "Call Elevator (" + BlockMultiLevelElevatorGround.GetFloorNumber(_blockPos) + ")" + "";

            if (groundFloorBlock != null)
            {
                if (groundFloorBlock.elevatorController != null)
                {
                    BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
                    if (_ebcd != null && _ebcd.bHasTransform)
                    {
                        if (groundFloorBlock.elevatorController.liftPlatform != null)
                        {
                            // An exact float comparison: the label changes to "Floor n" only when
                            // the platform's world y equals this floor's y, such as after a snap
                            // on reload.
                            if (groundFloorBlock.elevatorController.liftPlatform.position.y == _ebcd.transform.position.y)
                            {
                                activationText = "Floor " + BlockMultiLevelElevatorGround.GetFloorNumber(_blockPos) + "";
                            }
                        }
                    }
                    else
                    {
                        activationText = "Ground Floor Not Found";
                    }
                }
            }
            else
            {
                // With no cached ground block the text reports not found for this call, while the
                // link made here takes effect on the next call.
                activationText = "Ground Floor Not Found";
                string groundFloorKey = _blockPos.x + "_" + _blockPos.z + "_Ground";
                if (BlockMultiLevelElevatorGround.groundFloors.ContainsKey(groundFloorKey))
                {
                    LinkToGround(_world, groundFloorKey);
                }
            }
        }
        return activationText;
    }

    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return activationCommands;
    }

    /// <summary>
    /// If the key is missing, the cached ground fields keep their earlier values.
    /// </summary>
    private void LinkToGround(WorldBase _world, string key)
    {
        Vector3i groundFloorPos = default(Vector3i);
        if (BlockMultiLevelElevatorGround.groundFloors.TryGetValue(key, out groundFloorPos))
        {
            DebugMsg("(Top)Ground Floor For: " + key + "Saved Floor Vector3i: " + groundFloorPos);
            groundBlockPos = groundFloorPos;
            
            groundBlockValue = _world.GetBlock(groundFloorPos);

            Block block = Block.list[groundBlockValue.type];        
            Type blockType = Block.list[groundBlockValue.type].GetType();
            // Exact type match, so a subclass of BlockMultiLevelElevatorGround at that position is
            // not linked, although the position and value fields are still updated.
            if (blockType == typeof(BlockMultiLevelElevatorGround))  
            {                                           
                groundFloorBlock = block as BlockMultiLevelElevatorGround;
            }
        }
    }

    // runs after chunk load
    public override void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd)
    {
        // Runs the base setup first so the block entity's transform is ready before child
        // transforms are looked up.
        base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _cIdx, _blockValue, _ebcd);

        Transform leftShaftDoorTransform;
        if (!string.IsNullOrEmpty(BlockMultiLevelElevatorGround.ShaftDoor1Transform(this)))
        {
            leftShaftDoorTransform = BlockMultiLevelElevatorGround.FindTransformNamed(_ebcd, BlockMultiLevelElevatorGround.ShaftDoor1Transform(this));
            if (leftShaftDoorTransform != null)
            {
                leftShaftStartPos = leftShaftDoorTransform.localPosition;
                leftShaftEndPos = leftShaftDoorTransform.localPosition + BlockMultiLevelElevatorGround.GetShaftDoorOffSet(this, 1);

                // When the lift is not at this floor, the door is moved by the offset from its
                // recorded start, to the same place as leftShaftEndPos.
                if (!MultiLevelElevatorController.IsAtThisFloor(_blockValue.meta))
                {
                    leftShaftDoorTransform.localPosition += BlockMultiLevelElevatorGround.GetShaftDoorOffSet(this, 1);
                }
            }
        }

        Transform rightShaftDoorTransform;
        if (!string.IsNullOrEmpty(BlockMultiLevelElevatorGround.ShaftDoor2Transform(this)))
        {
            rightShaftDoorTransform = BlockMultiLevelElevatorGround.FindTransformNamed(_ebcd, BlockMultiLevelElevatorGround.ShaftDoor2Transform(this));
            if (rightShaftDoorTransform != null)
            {
                rightShaftStartPos = rightShaftDoorTransform.localPosition;
                rightShaftEndPos = rightShaftDoorTransform.localPosition + BlockMultiLevelElevatorGround.GetShaftDoorOffSet(this, 2);

                if (!MultiLevelElevatorController.IsAtThisFloor(_blockValue.meta))
                {
                    rightShaftDoorTransform.localPosition += BlockMultiLevelElevatorGround.GetShaftDoorOffSet(this, 2);
                }
            }
        }

        //if not hashmap key add a key with collumn vectors _blockpos collumn
        //if _blockpos collumn key has no floor vector create a list and add _blockpos   

        string key = _blockPos.x + "_" + _blockPos.z + "_floorsList";

        // Registers this floor in its column list, creating the list on first use; the list is
        // keyed by x and z, so floors are told apart by y alone.
        if (!BlockMultiLevelElevatorGround.floors.ContainsKey(key))
        {                           
            BlockMultiLevelElevatorGround.floors.Add(key, new List<Vector3i>());
        }

        if (BlockMultiLevelElevatorGround.floors.ContainsKey(key))
        {
            List <Vector3i> floorsList = new List<Vector3i>();
            if (BlockMultiLevelElevatorGround.floors.TryGetValue(key, out floorsList))
            {
                bool goAhead = true;
                Vector3i[] posArray = floorsList.ToArray();
                // The duplicate check compares only y, so a reload of an already listed floor does
                // not add it a second time.
                foreach (Vector3i pos in posArray)
                {
                    DebugMsg("new foreach");
                    if (pos.y == _blockPos.y)
                    {
                        goAhead = false;
                        break;
                    }
                }

                if (goAhead)
                {
                    floorsList.Add(_blockPos);
                }
            }
        }


        //Ground Floor
        string groundFloorkey = _blockPos.x + "_" + _blockPos.z + "_Ground";

        // Without a registered ground floor for this column nothing more is done; the lift
        // position is left as it is.
        if (BlockMultiLevelElevatorGround.groundFloors.ContainsKey(groundFloorkey))
        {
            LinkToGround(_world, groundFloorkey);
        }
        else
        {
            return;
        }

        BlockEntityData ground_ebcd = _world.ChunkClusters[_cIdx].GetBlockEntity(groundBlockPos);

        Transform groundFloorTransform = ground_ebcd != null ? ground_ebcd.transform : null;
        if (groundFloorTransform != null)
        {
            DebugMsg("Found groundFloorTransform on reload");
            // The controller is found by the platform base transform name configured on the ground
            // block, searched under the ground block's transform.
            Transform elevatorControllerTransform = FindTransform(groundFloorTransform, BlockMultiLevelElevatorGround.PlatformBaseTransform(groundFloorBlock));
            MultiLevelElevatorController elevatorController = elevatorControllerTransform != null ? elevatorControllerTransform.gameObject.GetComponent<MultiLevelElevatorController>() : null;

            if (elevatorController != null)
            {
                DebugMsg("Found elevatorController on reload");

                if (MultiLevelElevatorController.IsAtThisFloor(_blockValue.meta))
                {
                    DebugMsg("elevator position needs forcing on reload");
                    Transform liftPlatformTransform = FindTransform(groundFloorTransform, BlockMultiLevelElevatorGround.TransformToMove(groundFloorBlock));
                    if (liftPlatformTransform != null)
                    {
                        DebugMsg("Forcing elevator position to up on reload");
                        // Only y is changed, so the platform keeps its shaft x and z and is placed
                        // at this floor's world height.
                        liftPlatformTransform.position = new Vector3(liftPlatformTransform.position.x, _ebcd.transform.position.y, liftPlatformTransform.position.z);
                    }
                    else
                        DebugMsg("could NOT find liftPlatform transform on reload");
                }
                else
                    DebugMsg("elevator position doesnt need forcing on reload");
            }
            else
                DebugMsg("could NOT find elevatorController on reload");
        }
        else
            DebugMsg("could NOT find groundFloorTransform transform on reload");
    }

    /// <summary>
    /// Searches the whole hierarchy under the given transform, including the transform itself, and
    /// returns the first object whose name matches exactly; GetComponentsInChildren skips inactive
    /// objects by default, and the result is null when nothing matches.
    /// </summary>
    public static Transform FindTransform(Transform _groundFloorTransform, string _name)
    {
        Transform[] transforms = _groundFloorTransform.GetComponentsInChildren<Transform>();
        foreach (Transform t in transforms)
        {
            if (t.gameObject.name == _name)
            {
                DebugMsg("FindTransformNamed match found: " + t.gameObject.name);
                return t;
            }
        }

        return null;
    }

    public override void OnBlockRemoved(WorldBase world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        // Links to this column's ground first, since the cached ground position may belong to a
        // different shaft that was linked more recently.
        LinkToGround(world, _blockPos.x + "_" + _blockPos.z + "_Ground");
        BlockEntityData _ebcd = world.ChunkClusters[_chunk.ClrIdx].GetBlockEntity(groundBlockPos);

        // If the ground block is unloaded or has no transform, only the base removal runs and the
        // column list and lift state are left untouched.
        if (_ebcd == null || !_ebcd.bHasTransform)
        {
            DebugMsg("OnBlockRemoved: _ebcd null");
            base.OnBlockRemoved(world, _chunk, _blockPos, _blockValue);
        }
        else
        {
            // Child blocks of a multi-block skip the column and lift bookkeeping but still reach
            // the base removal below.
            if (!_blockValue.ischild)
            {
                int currentFloorNumber = BlockMultiLevelElevatorGround.GetFloorNumber(_blockPos);
                int floorCount = BlockMultiLevelElevatorGround.FloorCount(_blockPos);
                // The lift is sent one floor down from the removed one; removing floor 3 targets
                // floor 2, while removing floor 1 keeps the target at 1.
                int newTargetFloor = currentFloorNumber - 1;
                if (currentFloorNumber == 1)
                {
                    newTargetFloor = currentFloorNumber;
                }


                BlockEntityData _thisElevatorEbcd = world.ChunkClusters[_chunk.ClrIdx].GetBlockEntity(_blockPos);

                //Remove from column Dictionary
                string columnKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";
                // Removes every list entry equal to this position; iterating over a ToList copy
                // lets floorsList be changed inside the loop.
                if (BlockMultiLevelElevatorGround.floors.ContainsKey(columnKey))
                {
                    List<Vector3i> floorsList = new List<Vector3i>();

                    if (BlockMultiLevelElevatorGround.floors.TryGetValue(columnKey, out floorsList))
                    {
                        foreach (Vector3i pos in floorsList.ToList())
                        {
                            Vector3i activePos = pos;
                            if (activePos == _blockPos)
                            {
                                floorsList.Remove(activePos);
                            }
                        }
                    }
                }

                bool updateMeta = false;
                // This shaft's own controller, not the ground block's elevatorController field, which
                // holds whichever lift of that type was used last.
                MultiLevelElevatorController elevatorController = _ebcd.transform.GetComponentInChildren<MultiLevelElevatorController>();
                if (groundFloorBlock != null)
                {
                    if (elevatorController != null)
                    {
                        // If the lift is heading to the removed floor, movement is stopped and the
                        // 2 bit in the start floor's meta is cleared, which then forces the
                        // redirect below.
                        if (elevatorController.moveElevator && elevatorController.targetPos3i == _blockPos)
                        {
                            elevatorController.moveElevator = false;

                            BlockValue startFloorValue = world.GetBlock(elevatorController.startPos3i);
                            if (!startFloorValue.ischild)
                            {
                                updateMeta = true;
                                startFloorValue.meta = (byte)(startFloorValue.meta & ~2);
                                world.SetBlockRPC(elevatorController.startPos3i, startFloorValue);
                            }
                        }
                    }
                }

                // Redirects when this floor's meta says the lift is here or when a move to it was
                // just cancelled.
                if (MultiLevelElevatorController.IsAtThisFloor(_blockValue.meta) || updateMeta)
                {
                    if (groundFloorBlock != null)
                    {
                        Transform _groundFloorTransform = _ebcd.transform;

                        if (_groundFloorTransform != null)
                        {
                            Transform _liftPlatformTransform = FindTransform(_groundFloorTransform, BlockMultiLevelElevatorGround.TransformToMove(groundFloorBlock));
                            if (_liftPlatformTransform != null)
                            {
                                DebugMsg("Forcing elevator position to ground");
                                // Clears the 2 bit of this floor's meta before the selected floor
                                // is changed.
                                _blockValue.meta = (byte)(_blockValue.meta & ~2);
                                world.SetBlockRPC(_blockPos, _blockValue);

                                BlockMultiLevelElevatorGround.GetSetSelectedFloor(_blockPos, newTargetFloor, false);

                                EntityAlive _entityAlive = world.GetPrimaryPlayer();

                                Vector3i targetFloor = BlockMultiLevelElevatorGround.TargetVector3i(newTargetFloor, _blockPos.x, _blockPos.z, false);
                                // A zero Vector3i is treated as no floor found for that number, so
                                // no call is made.
                                if (targetFloor != new Vector3i())
                                {
                                    BlockEntityData target_ebcd = world.ChunkClusters[_chunk.ClrIdx].GetBlockEntity(targetFloor);
                                    if (target_ebcd != null && target_ebcd.bHasTransform)
                                    {
                                        // Calls the lift to the new target through the ground
                                        // block, with true as the final argument, unlike the false
                                        // used by the call button.
                                        groundFloorBlock.CallButtonActivated(world, _chunk.ClrIdx, groundBlockPos, groundBlockValue, target_ebcd, true);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Base removal runs last, after the column list and lift state have been updated.
            base.OnBlockRemoved(world, _chunk, _blockPos, _blockValue);
        }

        
    }


    /// <summary>
    /// A newly placed main block starts with the 2 bit of its meta cleared, and SetBlockRPC writes
    /// that value back to the world.
    /// </summary>
    public override void OnBlockAdded(WorldBase world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        base.OnBlockAdded(world, _chunk, _blockPos, _blockValue);
        if (!_blockValue.ischild)
        {
            _blockValue.meta = (byte)(_blockValue.meta & ~2); 
            world.SetBlockRPC(_blockPos, _blockValue);              
        }  
    }

    /// <summary>
    /// Returns 0 when the MaxFloorCount property is missing or does not parse, and CanPlaceBlockAt
    /// treats 0 as no limit.
    /// </summary>
    public static int MaxFloorCount(Block _block)
    {
        int _max = 0;
        if (_block.Properties.Values.ContainsKey("MaxFloorCount"))
            int.TryParse(_block.Properties.Values["MaxFloorCount"], out _max);
        return _max;
    }   


    public override bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck)
    {
        bool goAhead = true;
        // With a limit of 5 and 5 floors already counted at this position, placement is refused
        // and a tooltip is shown.
        if (MaxFloorCount(this) != 0 && MaxFloorCount(this) <= BlockMultiLevelElevatorGround.FloorCount(_blockPos))
        {
            goAhead = false;
            BlockMultiLevelElevatorGround.ToolTipTextOnClick("Max Floor Count Reached");
        }


        // Refuses y above 253, multi-blocks whose top would reach 254, trader areas and overlaps;
        // edit mode skips the floor limit, the trader-area check and the overlap check.
        return _blockPos.y <= 253 && (GameManager.Instance.IsEditMode() || goAhead && !((World)_world).IsWithinTraderArea(_blockPos)) && (!Block.list[_blockValue.type].isMultiBlock || _blockPos.y + Block.list[_blockValue.type].multiBlockPos.dim.y < 254) && (!(!GameManager.Instance.IsEditMode() && !_bOmitCollideCheck) || !this.overlapsWithOtherBlock(_world, _clrIdx, _blockPos, _blockValue));
    }

    //taken from block class
    private bool overlapsWithOtherBlock(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
        // Air (type 0), ground cover and liquids never count as an overlap.
        if (!this.isMultiBlock)
        {
            int type = _world.GetBlock(_clrIdx, _blockPos).type;
            return type != 0 && !Block.list[type].blockMaterial.IsGroundCover && !Block.list[type].blockMaterial.IsLiquid;
        }
        byte rotation = _blockValue.rotation;
        // For multi-blocks, every cell of the footprint is checked after rotation, and the first
        // solid cell found counts as an overlap.
        for (int index = this.multiBlockPos.Length - 1; index >= 0; --index)
        {
            int type = _world.GetBlock(_clrIdx, _blockPos + this.multiBlockPos.Get(index, _blockValue.type, rotation)).type;
            if (type != 0 && !Block.list[type].blockMaterial.IsGroundCover && !Block.list[type].blockMaterial.IsLiquid)
                return true;
        }
        return false;
    } 

    private void ToolTipText(string str)
    {
        // get the tooltip showing 
        EntityPlayerLocal primaryPlayer = GameManager.Instance.World.GetPrimaryPlayer();
        DateTime dateTime = new DateTime();

        if (DateTime.Now > dateTime)
        {
            GameManager.ShowTooltip(primaryPlayer, str);
            dateTime = DateTime.Now.AddSeconds(3.0);
        }
    }

    public static void DebugMsg(string msg)  
    {
        bool debugMsg = false;
        if (debugMsg)
        {
            UnityEngine.Debug.Log(msg);
        }
    }
}
