/*
 * Controls elevator shaft blocks. A piece may only be placed on top of another elevator part whose
 * column already has a ground-floor record in the save folder. Each part's roof is shown or hidden
 * depending on what sits directly above it. Part names are read from the block's properties into
 * static fields, and the HasRoof property turns roof handling on or off. ToggleRoof acts on
 * whatever ebcdVector3i holds, so placing, activating and removing a block each set that position
 * just before calling it.
 */
using System;
using System.IO;
using UnityEngine;

public class BlockElevatorShaft : Block
{
    private string blockName;
    private DateTime dteNextToolTipDisplayTime = new DateTime();

    /// <summary>
    /// These four names are static, so every instance shares them and they hold the values from
    /// whichever block last ran GetAllowedDisallowedBlockNames. Until that has run, the placeholder
    /// values match no real block.
    /// </summary>
    public static string BottomFloorBlockName = "DefaultBottomFloorBlockName";
    public static string NormalFloorBlockName = "DefaultNormalFloorBlockName";
    public static string NormalShaftBlockName = "DefaultNormalShaftBlockName";
    public static string SmallShaftBlockName = "DefaultSmallShaftBlockName";

    /// <summary>
    /// World position of the block entity whose roof ToggleRoof will change; callers assign it
    /// right before each ToggleRoof call.
    /// </summary>
    public Vector3i ebcdVector3i;

    public BlockEntityData roof_ebcd;

    public GameObject roofObject;

    public bool showDebugLog = false;

    private string blockAboveName;

  private string ourBlockName;

  #region Helpers
  /// <summary>
  /// Shows the message to the local player at most once per three seconds per block instance; calls
  /// inside that window are dropped.
  /// </summary>
  private void DisplayToolTipText(string str)
  {
    EntityPlayerLocal entityPlayerLocal = GameManager.Instance.World.GetLocalPlayer();
    if (DateTime.Now > dteNextToolTipDisplayTime)
    {
      GameManager.ShowTooltip(entityPlayerLocal, str);
      dteNextToolTipDisplayTime = DateTime.Now.AddSeconds(3);
    }
  }

  public void DebugMsg(string msg)
  {
    if (showDebugLog)
    {
      Debug.Log(msg);
    }
  }
  
  #endregion




  /// <summary>
  /// The shape runs its own activation first, then this entity and position are stored so that
  /// ForceRoofState, and the ToggleRoof it calls, work on this block's own roof.
  /// </summary>
  public override void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd)
  {
    shape.OnBlockEntityTransformBeforeActivated(_world, _blockPos, _cIdx, _blockValue, _ebcd);
    roof_ebcd = _ebcd;
    ebcdVector3i = _blockPos;
    ForceRoofState(_blockPos);
  }

  /// <summary>
  /// Reads the first line of Elevators/"z x"/1.txt (z before x) as the column's ground-floor
  /// position. Returns true only if that floor is strictly below the block: ground floor at y 10
  /// with a block at y 14 gives true, a block at y 10 gives false. A missing folder or file gives
  /// false.
  /// </summary>
  public bool CanLinkToGround(Vector3i _blockPos)
  {
    int xpos = _blockPos.x;
    int zpos = _blockPos.z;
    string FolderPath = GameUtils.GetSaveGameDir() + "/Elevators/" + zpos + " " + xpos + "/";
    if (!Directory.Exists(FolderPath))
    {
      return false;
    }
    FolderPath += "1.txt";
    if (!File.Exists(FolderPath))
    {
      return false;
    }
    string groundFloorLine = BlockElevator.GetLine(FolderPath, 1);
    Vector3i GroundFloorVector3i = Vector3i.Parse(groundFloorLine);
    if (GroundFloorVector3i.y >= _blockPos.y)
    {
      return false;
    }

    return true;
  }

  public override bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck)
  {
    if (!base.CanPlaceBlockAt(_world, _clrIdx, _blockPos, _blockValue, false))
    {
      return false;
    }
    else
    {
      // Only the block directly below decides placement. Its item name is compared with the four
      // configured part names, and an empty name (no item class) matches none of them.
      Vector3i blockBellow = _blockPos;
      blockBellow.y = _blockPos.y - 1;
      BlockValue bv = _world.GetBlock(blockBellow);
      Type t = Block.list[bv.type].GetType();
      GetAllowedDisallowedBlockNames();
      blockName = "";
      if (ItemClass.list[bv.type] != null)
      {
        blockName = ItemClass.list[bv.type].Name;
      }
      if (blockName == BottomFloorBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          // On a right-click over a full-height part, that part's entity is taken to be four
          // blocks down, the same offset ForceRoofState uses upward, and its roof is hidden under
          // the new piece. Over a small shaft the offset is one block.
          if (Input.GetMouseButtonDown(1))
          {
            ebcdVector3i = _blockPos;
            ebcdVector3i.y = _blockPos.y - 4;
            ToggleRoof(false);
          }
          return true;
        }
      }
      if (blockName == NormalFloorBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          if (Input.GetMouseButtonDown(1))
          {
            ebcdVector3i = _blockPos;
            ebcdVector3i.y = _blockPos.y - 4;
            ToggleRoof(false);
          }
          return true;
        }
      }
      if (blockName == NormalShaftBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          if (Input.GetMouseButtonDown(1))
          {
            ebcdVector3i = _blockPos;
            ebcdVector3i.y = _blockPos.y - 4;
            ToggleRoof(false);
          }
          return true;
        }
      }
      if (blockName == SmallShaftBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          if (Input.GetMouseButtonDown(1))
          {
            ebcdVector3i = _blockPos;
            ebcdVector3i.y = _blockPos.y - 1;
            ToggleRoof(false);
          }
          return true;
        }
      }
      // Reaching here means there is no elevator part below, or the column has no ground floor
      // beneath this height. The tooltip only appears on a right-click.
      if (Input.GetMouseButtonDown(1))
        DisplayToolTipText("Elevator shafts can only be placed on top of other elevator parts");
      return false;
    }
  }

  /// <summary>
  /// Each missing property falls back to a built-in name, so every call overwrites all four static
  /// names with this block's configuration.
  /// </summary>
  public void GetAllowedDisallowedBlockNames()
  {
    if (Properties.Values.ContainsKey("BottomFloorName"))
    {
      BottomFloorBlockName = Properties.Values["BottomFloorName"];
    }
    else BottomFloorBlockName = "ElevatorBottomFloor";

    if (Properties.Values.ContainsKey("NormalFloorName"))
    {
      NormalFloorBlockName = Properties.Values["NormalFloorName"];
    }
    else NormalFloorBlockName = "ElevatorFloor";

    if (Properties.Values.ContainsKey("NormalShaftName"))
    {
      NormalShaftBlockName = Properties.Values["NormalShaftName"];
    }
    else NormalShaftBlockName = "ElevatorShaft";

    if (Properties.Values.ContainsKey("SmallShaftName"))
    {
      SmallShaftBlockName = Properties.Values["SmallShaftName"];
    }
    else SmallShaftBlockName = "ElevatorShaftSmall";
  }

  /// <summary>
  /// Finds the block entity at ebcdVector3i in chunk cluster 0, then finds the roof child at the
  /// RoofObject property path (ElevatorFloor/ShaftRoof if unset) and sets it active or inactive.
  /// Nothing happens when HasRoof is false, when the entity or its transform does not exist yet, or
  /// when the path matches no child.
  /// </summary>
  public void ToggleRoof(bool turningOn)
  {
    if (!AutoRoof())
    {
      return;
    }
    else
    {
      DebugMsg("Start ToggleRoof");
      roof_ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(ebcdVector3i);
      if (roof_ebcd == null)
      {
        DebugMsg("roof_ebcd was null");
      }
      else if (roof_ebcd.bHasTransform)
      {
        string roofObjectString = "DefaultRoofObjectString";
        if (Properties.Values.ContainsKey("RoofObject"))
        {
          roofObjectString = Properties.Values["RoofObject"];
        }
        else
          roofObjectString = "ElevatorFloor/ShaftRoof";
        // Find returns null for a missing path, which leaves roofObject null for the check below.
        Transform roofTransform = roof_ebcd.transform.Find(roofObjectString);
        roofObject = roofTransform != null ? roofTransform.gameObject : null;
        if (roofObject == null)
        {
          DebugMsg("roofObject is null");
          return;
        }
        DebugMsg("roofObject found");
        if (!turningOn)
        {
          DebugMsg("Roof will be TURNED OFF here");
          roofObject.SetActive(false);
        }
        else
        {
          DebugMsg("Roof will be TURNED ON here");
          roofObject.SetActive(true);
        }
      }
      else DebugMsg("roof_ebcd has NO transform");
    }
    DebugMsg("End ToggleRoof");
  }

  /// <summary>
  /// For the parent block, the roof of the elevator part below is turned back on before the shape
  /// and multi-block children are removed. For a child block, removal is passed to the parent so
  /// the whole multi-block goes.
  /// </summary>
  public override void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
  {
    if (!_blockValue.ischild)
    {
      GetAllowedDisallowedBlockNames();
      CheckBlockBellowIsElevator(_blockPos);
      shape.OnBlockRemoved(_world, _chunk, _blockPos, _blockValue);
      if (isMultiBlock)
      {
        multiBlockPos.RemoveChilds(_world, _chunk.ClrIdx, _blockPos, _blockValue);
      }
    }
    else if (isMultiBlock)
    {
      multiBlockPos.RemoveParentBlock(_world, _chunk.ClrIdx, _blockPos, _blockValue);
    }
  }

  /// <summary>
  /// Mirrors the placement test in CanPlaceBlockAt but shows the roof again, because the piece
  /// above is going away. It stops at the first matching part; with no match or no ground-floor
  /// link the roof is left unchanged.
  /// </summary>
  public void CheckBlockBellowIsElevator(Vector3i _blockPos)
  {
    if (!AutoRoof())
    {
      return;
    }
    else
    {
      Vector3i blockBellow = _blockPos;
      blockBellow.y = _blockPos.y - 1;
      BlockValue bv = GameManager.Instance.World.GetBlock(blockBellow);
      Type t = Block.list[bv.type].GetType();
      GetAllowedDisallowedBlockNames();
      blockName = "";
      if (ItemClass.list[bv.type] != null)
      {
        blockName = ItemClass.list[bv.type].Name;
      }
      if (blockName == BottomFloorBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          ebcdVector3i = _blockPos;
          ebcdVector3i.y = _blockPos.y - 4;
          ToggleRoof(true);
          return;
        }
      }
      if (blockName == NormalFloorBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          ebcdVector3i = _blockPos;
          ebcdVector3i.y = _blockPos.y - 4;
          ToggleRoof(true);
          return;
        }
      }
      if (blockName == NormalShaftBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          ebcdVector3i = _blockPos;
          ebcdVector3i.y = _blockPos.y - 4;
          ToggleRoof(true);
          return;
        }
      }
      if (blockName == SmallShaftBlockName)
      {
        if (CanLinkToGround(_blockPos))
        {
          ebcdVector3i = _blockPos;
          ebcdVector3i.y = _blockPos.y - 1;
          ToggleRoof(true);
          return;
        }
      }
      else
      {
        return;
      }
    }
  }

  #region chatlog
  /// <summary>
  /// Posts the text to chat with no sender entity, and does nothing when no GameManager instance
  /// exists.
  /// </summary>
  private static void DisplayChatAreaText(string str)
  {
    EntityAlive entityAlive = null;
    if (GameManager.Instance != null)
    {
      GameManager.Instance.GameMessage(EnumGameMessages.Chat, str, entityAlive);
    }
  }
  #endregion

  /// <summary>
  /// Checks the block where the next part would start: one block up for a small shaft, four blocks
  /// up otherwise. For example, a full shaft at y 20 checks y 24. A normal floor, normal shaft or
  /// small shaft there hides the roof; anything else, including a bottom floor or an empty block,
  /// shows it.
  /// </summary>
  public void ForceRoofState(Vector3i _blockPos)
  {
    if (!AutoRoof())
    {
      return;
    }
    else
    {

      if (roof_ebcd == null)
      {
        roof_ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(_blockPos);
      }
      if (roof_ebcd != null)
      {
        if (roof_ebcd.bHasTransform)
        {
          WorldBase world = GameManager.Instance.World;
          Vector3i blockAbovePos = _blockPos;
          BlockValue ourBlock = world.GetBlock(_blockPos);
          ourBlockName = "";
          if (ItemClass.list[ourBlock.type] != null)
          {
            ourBlockName = ItemClass.list[ourBlock.type].Name;
          }
          if (ourBlockName == SmallShaftBlockName)
          {
            blockAbovePos.y = _blockPos.y + 1;
          }
          else
            blockAbovePos.y = _blockPos.y + 4;
          DebugMsg("_blockPos: " + _blockPos + " blockAbovePos: " + blockAbovePos);
          BlockValue blockAbove = world.GetBlock(blockAbovePos);
          GetAllowedDisallowedBlockNames();
          blockAboveName = "";
          if (ItemClass.list[blockAbove.type] != null)
          {
            blockAboveName = ItemClass.list[blockAbove.type].Name;
          }
          DebugMsg("Block above is " + blockAboveName);
          if (blockAboveName == NormalFloorBlockName)
          {
            ToggleRoof(false);
          }
          else if (blockAboveName == NormalShaftBlockName)
          {
            ToggleRoof(false);
          }
          else if (blockAboveName == SmallShaftBlockName)
          {
            ToggleRoof(false);
          }
          else ToggleRoof(true);
        }
      }
    }
  }

  /// <summary>
  /// Returns true when HasRoof is absent. A value that is present but does not parse as a boolean
  /// gives false, because bool.TryParse writes false to its out argument on failure.
  /// </summary>
  public bool AutoRoof()
  {
    bool result = true; // default setting
    if (Properties.Values.ContainsKey("HasRoof"))
    {
      bool.TryParse(Properties.Values["HasRoof"], out result);
    }
    return result;
  }
}
