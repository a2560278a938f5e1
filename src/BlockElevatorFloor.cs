/*
 * Implements an elevator floor block on top of the door block, tracking each placed floor in text
 * files under the save-game folder that tie it to the elevator's ground block in the same x/z
 * column. On placement it checks for a configured shaft block below and a lower ground record; on
 * adding it writes a numbered floor file plus CleanUp and CallFloorNumber records keyed by the
 * position's hash. On removal it reads those records back, deletes them, deals damage to floors at
 * or above, and may send the car back to floor 1. On activation it finds the ElevatorController on
 * the ground block's entity, can gate the call on a raycast over the call button, and moves the
 * car here. Many fields are scratch state shared between calls, so ToggleRoof, DeleteFloor and
 * ReturnToGround rely on fields an earlier call set.
 */
using System;
using System.IO;
using UnityEngine;

public class BlockElevatorFloor : BlockDoor {
    /// <summary>
    /// Empty override: the inherited BlockDoor behaviour for this call does not run for these floor
    /// blocks.
    /// </summary>
    public override void ForceAnimationState(BlockValue _blockValue, BlockEntityData _ebcd) {
    }

    public int hash;
    public string blockName;
    /// <summary>
    /// Earliest moment the next tooltip may appear; DisplayToolTipText moves it 3 seconds ahead
    /// each time it shows one.
    /// </summary>
    private DateTime dteNextToolTipDisplayTime = default(DateTime);
    /// <summary>
    /// Floor number that GetFloorFromHash reads from the CleanUp record; DeleteFloor builds the
    /// floor file name from it, so it must be set before DeleteFloor runs.
    /// </summary>
    public string floorToRemove;
    public string tempblockPos;
    public int targetFloor;
    /// <summary>
    /// Output slot shared by GetTargetPos and GetGroundPos; ForceFloorCallButton reads it straight
    /// after calling GetTargetPos.
    /// </summary>
    public Vector3i targetVector3i;
    /// <summary>
    /// GetGroundPos writes xpos and zpos, and SetVector3iToVector3 reads them back; CanLinkToGround
    /// and DeleteFloor use locals of the same name instead.
    /// </summary>
    public int xpos;
    public int zpos;
    public int ypos;
    public Vector3 pos;
    public Vector3 towards;
    public Vector3i groundPos;
    /// <summary>
    /// Block entity of the ground block, cached by activation, transform setup and ReturnToGround;
    /// GetScript and DeleteFloor fall back to it when a fresh lookup gives null.
    /// </summary>
    public BlockEntityData ground_ebcd;
    /// <summary>
    /// Controller cached from the last lookup; DeleteFloor reuses it when set, and
    /// GetCallFloorNumber writes its floorNumber.
    /// </summary>
    public ElevatorController elevatorController;
    public GameObject ScriptOBJ;
    /// <summary>
    /// Last value parsed by GetCallFloorNumber; when no file is found that method returns 0 but
    /// leaves this field unchanged.
    /// </summary>
    public int callFloorNumber;
    private int count = 0;

    /// <summary>
    /// Child path under the ground entity holding the ElevatorController, taken from
    /// GetElevatorPath in OnBlockEntityTransformBeforeActivated; GetScript, ForceFloorCallButton
    /// and DeleteFloor look the child up by it.
    /// </summary>
    public string elevatorObject;
    public GameObject shaftDoorsGameObject;
    public Animator shaftDoors;
    /// <summary>
    /// Written by CheckShaftRequired; when true, placement needs only the ground link and no shaft
    /// block below.
    /// </summary>
    public bool noShaft = false;
    /// <summary>
    /// Refreshed from the block properties by GetRaycastSettingXML right before each use.
    /// </summary>
    public bool RaycastCallButtons;
    public bool autoRoof;
    private string tempForcedFloorString;

    /// <summary>
    /// Logging only happens when showDebugLog is true.
    /// </summary>
    public void DebugMsg(string msg) {
        if (showDebugLog) {
            Debug.Log(msg);
        }
    }

    /// <summary>
    /// Shows at most one tooltip per 3 seconds for this instance, and calls inside that window are
    /// dropped, not queued. Example: a call at t=0 s shows and sets the next time to t=3 s; a call
    /// at t=2 s shows nothing.
    /// </summary>
    private void DisplayToolTipText(string str) {
        EntityPlayerLocal localPlayer = GameManager.Instance.World.GetLocalPlayer();
        if (DateTime.Now > dteNextToolTipDisplayTime) {
            GameManager.ShowTooltip(localPlayer, str);
            dteNextToolTipDisplayTime = DateTime.Now.AddSeconds(3);
        }
    }

    /// <summary>
    /// A missing ShaftNotRequired property gives false, and so does a value bool.TryParse cannot
    /// read, because TryParse writes false when it fails.
    /// </summary>
    public void CheckShaftRequired() {
        if (Properties.Values.ContainsKey("ShaftNotRequired")) {
            bool.TryParse(Properties.Values["ShaftNotRequired"], out noShaft);
        }
        else {
            noShaft = false;
        }
        DebugMsg("noShaft = " + noShaft);
    }

    public static bool shaftNotRequired = true;
    public bool hasButtonClickSound = true;

    /// <summary>
    /// True only when the column already has a ground record (1.txt) whose position is strictly
    /// lower than the block. Example: ground at y=5 and a block at y=9 gives true; a block at y=5
    /// gives false.
    /// </summary>
    public bool CanLinkToGround(Vector3i _blockPos) {
        int xpos = _blockPos.x;
        int zpos = _blockPos.z;
        string floorPath = null;
        // The column folder is named z then x, so a block at x=10, z=20 looks in Elevators/20 10/.
        // These locals hide the xpos/zpos fields, leaving them untouched.
        floorPath = GameUtils.GetSaveGameDir()+"/Elevators/"+zpos+" "+xpos+"/";
        if (!Directory.Exists(floorPath)) {
            DebugMsg("No ground floor found for this blockPos");
            return false;
        }
        floorPath = floorPath+"1.txt";
        if (!File.Exists(floorPath)) {
            DebugMsg("No ground floor found for this blockPos");
            return false;
        }
        else {
            // The first line of 1.txt holds the ground block position as written by
            // Vector3i.ToString.
            string groundFloorLine = BlockElevator.GetLine(floorPath,1);
            Vector3i groundFloorPos = Vector3i.Parse(groundFloorLine); 
            if (groundFloorPos.y < _blockPos.y) 
            {
                return true; 
            }
            else
            {
                return false;
            }
        }
    }

    public bool testMode = false;

    /// <summary>
    /// Allows placement only when base placement passes and the column has a lower ground record;
    /// beyond that, either ShaftNotRequired is true or the block directly below carries the normal
    /// or small shaft name. testMode drops the shaft-name check but still needs the ground link. A
    /// right mouse press during the check also hides the roof of the shaft piece below, or shows a
    /// tooltip when placement is refused.
    /// </summary>
    public override bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck) {
        // The caller's _bOmitCollideCheck is not passed on; the base check runs with false here.
        bool canPlace = base.CanPlaceBlockAt(_world, _clrIdx, _blockPos, _blockValue, false);
        if (!canPlace) {
            return false;
        }
        else {
            // Both property reads happen first because noShaft and the static shaft names are
            // compared below.
            CheckShaftRequired();
            Vector3i blockBelowPos = _blockPos;
            blockBelowPos.y = _blockPos.y - 1;
            BlockValue block = _world.GetBlock(blockBelowPos);
            Type blockType = Block.list[block.type].GetType();
            GetAllowedDisallowedBlockNames();
            // Reset so a block type with no ItemClass entry leaves the name empty and matches no
            // shaft name.
            blockName = "";

            if (noShaft && CanLinkToGround(_blockPos)) {
                return true;
            }
            else {
                if (ItemClass.list[block.type] != null) {
                    blockName = ItemClass.list[block.type].Name;
                }

                if (blockName == NormalShaftBlockName) {
                    if (CanLinkToGround(_blockPos)) {
                        // Input.GetMouseButtonDown(1) is a right mouse press in this frame. For a
                        // normal shaft the roof entity is taken 4 below this block, so a floor
                        // placed at y=20 targets y=16; ebcdVector3i is set first because
                        // ToggleRoof reads it.
                        if (Input.GetMouseButtonDown(1)) {
                            ebcdVector3i = _blockPos;
                            ebcdVector3i.y = _blockPos.y - 4;
                            ToggleRoof(false);
                        }
                        return true;
                    }
                }

                if (blockName == SmallShaftBlockName) 
                {
                    if (CanLinkToGround(_blockPos)){
                        // For the small shaft the roof entity is the block directly below, e.g.
                        // y=19 for a floor at y=20.
                        if (Input.GetMouseButtonDown(1)) {
                            ebcdVector3i = _blockPos;
                            ebcdVector3i.y = _blockPos.y - 1;
                            ToggleRoof(false);
                        }
                        return true;
                    }
                }

                // Reached only when no shaft branch returned; the tooltip is throttled by
                // DisplayToolTipText.
                if (Input.GetMouseButtonDown(1)) DisplayToolTipText("Elevator floors must be placed on top of elevator shafts");
                if (testMode) {
                    if (CanLinkToGround(_blockPos)) {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    /// <summary>
    /// These are static, so all instances share them and the most recent
    /// GetAllowedDisallowedBlockNames call sets their values; CanPlaceBlockAt and
    /// CheckBlockBellowIsElevator reload them before comparing.
    /// </summary>
    public static string BottomFloorBlockName = "DefaultBottomFloorBlockName";
    public static string NormalFloorBlockName = "DefaultNormalFloorBlockName";
    public static string NormalShaftBlockName = "DefaultNormalShaftBlockName";
    public static string SmallShaftBlockName = "DefaultSmallShaftBlockName";

    /// <summary>
    /// Each of the four names comes from its block property when that is present, otherwise from a
    /// fixed default name.
    /// </summary>
    public void GetAllowedDisallowedBlockNames() {
        if (Properties.Values.ContainsKey("BottomFloorName")) {
            BottomFloorBlockName = Properties.Values["BottomFloorName"];
        }

        else {
            BottomFloorBlockName = "ElevatorBottomFloor";
        }

        if (Properties.Values.ContainsKey("NormalFloorName")) {
            NormalFloorBlockName = Properties.Values["NormalFloorName"];
        }

        else {
            NormalFloorBlockName = "ElevatorFloor";
        }

        if (Properties.Values.ContainsKey("NormalShaftName")) {
            NormalShaftBlockName = Properties.Values["NormalShaftName"];
        }

        else {
            NormalShaftBlockName = "ElevatorShaft";
        }

        if (Properties.Values.ContainsKey("SmallShaftName")) {
            SmallShaftBlockName = Properties.Values["SmallShaftName"];
        }

        else {
            SmallShaftBlockName = "ElevatorShaftSmall";
        }
    }

    /// <summary>
    /// Work is done only for the parent block; a child block does nothing here. The base
    /// OnBlockAdded is not called, only the shape is told, then the floor records are written and,
    /// for a multi-block, the child blocks are added.
    /// </summary>
    public override void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue) {
        if (_blockValue.ischild) {
        }
        else { 
            shape.OnBlockAdded(_world, _chunk, _blockPos, _blockValue);
            CreateFloor(_blockPos);

            // These branches only log the DebugStops preference and the loaded names.
            if (GamePrefs.GetBool(global::EnumGamePrefs.DebugStops)) {
                DebugMsg("Debug Mode is on. " + GamePrefs.GetBool(global::EnumGamePrefs.DebugStops));
            }
            else {
                DebugMsg("Debug Mode is off. " + GamePrefs.GetBool(global::EnumGamePrefs.DebugStops));
            }

            DebugMsg("noShaft = " + noShaft);
            DebugMsg("Block names are: " + BottomFloorBlockName + " " + NormalFloorBlockName + " " + NormalShaftBlockName + " " + SmallShaftBlockName );

            if (isMultiBlock)
            {
                multiBlockPos.AddChilds(_world, _chunk.ClrIdx, _blockPos, _blockValue);
            }
        }
    }
    /// <summary>
    /// When raycast call buttons are off the prompt is always "Call Elevator"; when on, it appears
    /// only while the configured raycast target is hit.
    /// </summary>
    public override string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing) {
        BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
        string toolTipText = "";
        GetRaycastSettingXML();

        if (!RaycastCallButtons) {
            return "Call Elevator";
        }

        
            if (_ebcd == null) {
                DebugMsg("Button_ebcd default");
            }
            else if (_ebcd == null) {
                DebugMsg("Button_ebcd NULL");
            }
            else {
                DebugMsg("Found Button_ebcd");
            }

            // GetCallButtonScript returns null when the entity is missing or has no transform,
            // which gives an empty prompt below.
            ElevatorCallButton buttonScript = GetCallButtonScript(_ebcd);

            if (buttonScript == null) {
                DebugMsg("buttonScript is null (GetActivationText)");
                return "";
            }
            // The prompt is set only when CheckForRay reports the ray on the part named by
            // GetRaycastTargetName.
            if (!buttonScript.CheckForRay(GetRaycastTargetName())) {
                toolTipText = "";
            }
            else {
                toolTipText = "Call Elevator";
            }
            // The button script is disabled again after the check, as it is after every lookup.
            buttonScript.enabled = false;

            return toolTipText;
        
    }

    /// <summary>
    /// A missing RaycastCallButtons property means true; a value bool.TryParse cannot read sets
    /// false.
    /// </summary>
    private void GetRaycastSettingXML() {
        if (Properties.Values.ContainsKey("RaycastCallButtons"))
        {
            bool.TryParse(Properties.Values["RaycastCallButtons"], out RaycastCallButtons);
        }
        else
        {
            RaycastCallButtons = true;
        }
    }
    public bool showDebugLog = false;

    /// <summary>
    /// Sends the car to the floor number given by the controller's last-floor record for
    /// _roundedBlockPos, by activating the BlockElevator at that floor's recorded position with
    /// command index 0.
    /// </summary>
    public void ForceFloorCallButton(Vector3i _roundedBlockPos, int _clrIdx) {
        WorldBase world = GameManager.Instance.World;
        int commandIndex = 0;
        EntityAlive entityAlive = GameManager.Instance.World.GetLocalPlayer();

        Vector3i _groundPos = GetGroundPos(_roundedBlockPos);
        Vector3i targetFloorPos = new Vector3i();

        BlockEntityData _ebcd = world.ChunkClusters[_clrIdx].GetBlockEntity(_groundPos);
        if (_ebcd == null) {
            DebugMsg("ground3i_ebcd NOT found");
        }
        else {
            DebugMsg("Found ground3i_ebcd");
        }

        // The controller lives on the child named by elevatorObject under the ground block's
        // entity.
        GameObject elevatorOBJ = _ebcd.transform.Find(elevatorObject).gameObject;
        if (elevatorOBJ == null) {
            DebugMsg("elevatorOBJ NOT found");
        }
        else {
            DebugMsg("Found elevatorOBJ");
        }

        // GetScript returns the controller disabled, so each caller turns it back on before use.
        elevatorController = GetScript(_ebcd, _groundPos);
        elevatorController.enabled = true;

        if (elevatorController == null) {
            DebugMsg("elevatorController NOT found");
        }
        else {
            DebugMsg("Found elevatorController");
        }

        // floorWasRemoved is set before the BlockElevator activation below.
        elevatorController.floorWasRemoved = true;
        BlockElevator tempBlockElevator = elevatorController.blockElevator;
        if (tempBlockElevator == null) {
            DebugMsg("blockElevator NOT found");
        }
        else {
            DebugMsg("Found blockElevator");
        }

        int forceFloorNumber = elevatorController.ReadLastFloorRecord(_roundedBlockPos);
        // GetTargetPos fills targetVector3i from that floor's file in the ground column; if the
        // file is missing, targetVector3i keeps whatever an earlier call left in it.
        GetTargetPos(_groundPos, forceFloorNumber);

        targetFloorPos = targetVector3i;
        elevatorController.callButtonVector3i = targetVector3i;
        elevatorController.floorNumber = forceFloorNumber;

        BlockValue targetFloorBlockValue = world.GetBlock(targetFloorPos);
        // Command index 0 is passed, together with the target floor's position and block value.
        tempBlockElevator.OnBlockActivated(commandIndex, world, _clrIdx, targetFloorPos, targetFloorBlockValue, entityAlive);
    }

    /// <summary>
    /// For the parent block the shaft roof below is turned back on first, then the CleanUp record
    /// drives file cleanup and the cascade, then the shape and multi-block children are removed. A
    /// child block only asks the multi-block to remove its parent.
    /// </summary>
    public override void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue) {
        if (!_blockValue.ischild)
        {
            GetAllowedDisallowedBlockNames();
            //BottomFloorBlockName, NormalFloorBlockName, NormalShaftBlockName, SmallShaftBlockName
            CheckBlockBellowIsElevator(_blockPos);
            GetFloorFromHash(_blockPos, _chunk);
            shape.OnBlockRemoved(_world, _chunk, _blockPos, _blockValue);

            if (isMultiBlock)
            {
                multiBlockPos.RemoveChilds(_world, _chunk.ClrIdx, _blockPos, _blockValue);
            }
        }
        else {

            if (isMultiBlock)
            {
                multiBlockPos.RemoveParentBlock(_world, _chunk.ClrIdx, _blockPos, _blockValue);
            }
        }
    }

    /// <summary>
    /// Records a new floor: writes the lowest free numbered file under Elevators/"z x"/ holding the block
    /// position, then writes the CleanUp and CallFloorNumber records keyed by the position hash.
    /// Example: with 1.txt and 2.txt already present, the new floor becomes 3.txt.
    /// </summary>
    public void CreateFloor(Vector3i _blockPos) {
        int xpos = _blockPos.x;
        int zpos = _blockPos.z;
        string blockPos = null;
        string floorPath = null;
        blockPos = _blockPos.ToString();
        // The column folder is created on demand the first time a floor is written there.
        floorPath = GameUtils.GetSaveGameDir()+"/Elevators/"+zpos+" "+xpos+"/";
        if (!Directory.Exists(floorPath)) {
            Directory.CreateDirectory(floorPath);
            DebugMsg("Floor Directory Created");
        }
            
        // The floor number is the lowest one without a file, so a hole that a removal leaves is
        // filled and no number still in use is written over.
        int newFloorNumber = 1;
        while (File.Exists(floorPath+newFloorNumber+ ".txt")) newFloorNumber++;
        floorPath = floorPath+newFloorNumber+ ".txt";
        // File.Create is disposed at once so its handle is closed before StreamWriter opens the
        // same path.
        File.Create(floorPath).Dispose();
        using (StreamWriter writer = new StreamWriter(floorPath)) {
            writer.WriteLine(blockPos);
            // The CleanUp and CallFloorNumber records both store the same new floor number under
            // the position's hash, so removal can find the number from the position alone.
            CreateCleanUpRecord(_blockPos, newFloorNumber);
            CreateCallFloorNumber(_blockPos, newFloorNumber);
            DisplayChatAreaText("Created Floor " + newFloorNumber);
        }
    }

    /// <summary>
    /// Writes the floor number to CleanUp/&lt;hash&gt;.txt, where the hash is the block position's
    /// GetHashCode; GetFloorFromHash reads it back when the block is removed.
    /// </summary>
    public void CreateCleanUpRecord(Vector3i _blockPos, int floorNumber) {
        string path = GameUtils.GetSaveGameDir()+"/Elevators/CleanUp/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
            DebugMsg("CleanUp Directory Created");
        }
        path = path+hash+ ".txt";
        File.Create(path).Dispose();
        using (StreamWriter writer = new StreamWriter(path)) {
            writer.WriteLine(floorNumber);
        }
    }

    /// <summary>
    /// floorToRemove is set and DeleteFloor runs only when the CleanUp file exists; a missing
    /// folder or file only logs, so the block leaves the world with no file cleanup or cascade.
    /// </summary>
    public void GetFloorFromHash(Vector3i _blockPos, Chunk _chunk) {
        string path = GameUtils.GetSaveGameDir()+"/Elevators/CleanUp/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path)) {
            DebugMsg("CleanUp Directory Not Found");
        }
        else {
            path = path+hash+ ".txt";
            if (!File.Exists(path)) {
                DebugMsg("CleanUp File Not Found");
            }
            else {
                floorToRemove = BlockElevator.GetLine(path, 1);
                // The CleanUp record is deleted before DeleteFloor runs; DeleteFloor checks for it
                // again and finds it gone.
                if (File.Exists(path)) {
                    File.Delete(path);
                }
                DeleteFloor(_blockPos, _chunk);
            }
        }
    }

    /// <summary>
    /// Removes the floor's files, deals damage to floors at or above it, and then decides whether
    /// the car must go back to floor 1. It needs floorToRemove set and, for the final step, a
    /// ground record plus a ground entity. When the ground cannot be found it returns after the
    /// file work, without moving the car.
    /// </summary>
    public void DeleteFloor(Vector3i _blockPos, Chunk _chunk) {
        int xpos = _blockPos.x;
        int zpos = _blockPos.z;
        // Read while the floor file still exists; the file deletion below does not touch the
        // ground record at 1.txt.
        Vector3i _groundPos = GetGroundPos(_blockPos);

        string floorPath = GameUtils.GetSaveGameDir()+"/Elevators/"+zpos+" "+xpos+"/";
        // floorToRemove comes from GetFloorFromHash; the file name is that number plus .txt.
        string floorFile = floorPath+floorToRemove+".txt";

        if (File.Exists(floorFile)) {
            File.Delete(floorFile);
        }
        if (!Directory.Exists(floorPath)) {
            DebugMsg("floorPath not found");
        }
        else {
            // The column folder is removed once no file is left in it.
            int floorCount = Directory.GetFiles(floorPath).Length;
            if (floorCount == 0) {
                Directory.Delete(floorPath);
            }
        }

        Vector3i tempGroundPos = GetGroundPos(_blockPos); //the value of _groundPos is not always correct, so GetGroundPos again
        DebugMsg("Delete the CallFloorNumber record");
        if (tempGroundPos == default(Vector3i)) {
            DebugMsg("_groundPos default");
        }

        // The cached controller is reused when present; otherwise it is fetched from ground_ebcd
        // and enabled.
        if (elevatorController == null) {
            elevatorController = GetScript(ground_ebcd, _groundPos);
            elevatorController.enabled = true;

            if (elevatorController == null) {
                DebugMsg("elevatorController NOT found");
            }
            else {
                DebugMsg("Loaded elevatorController");
            }
        }
        else {
            DebugMsg("Found elevatorController");
        }

        DebugMsg("Getting force floor from file (BlockElevatorFloor.DeleteFloor)");
        // Read through the controller before any record changes, so the value can be written back
        // at the end when the car is not sent home.
        int elevatorForceFloor = elevatorController.ReadLastFloorRecord(tempGroundPos);
        DebugMsg("Got force floor from file (BlockElevatorFloor.DeleteFloor)");

        int hash = _blockPos.GetHashCode();

        int groundHash = tempGroundPos.GetHashCode();

        // Must run before the CallFloorNumber file below is deleted, since it fills
        // callFloorNumber from that file; it also sets the controller's floorNumber.
        GetCallFloorNumber(_blockPos);

        string callFloorNumberPath = GameUtils.GetSaveGameDir()+"/Elevators/CallFloorNumber/";
        string callFloorNumberFile = callFloorNumberPath+hash+ ".txt";

        if (File.Exists(callFloorNumberFile)) {
            File.Delete(callFloorNumberFile);
        }
        // Each record folder is deleted only once it holds no files.
        if (Directory.Exists(callFloorNumberPath)) {

            int filesLeft = Directory.GetFiles(callFloorNumberPath).Length;
            if (filesLeft == 0) {
                Directory.Delete(callFloorNumberPath);
            }
        }

        string cleanUpPath = GameUtils.GetSaveGameDir()+"/Elevators/CleanUp/";
        string cleanUpFile = cleanUpPath+hash+ ".txt";
        if (File.Exists(cleanUpFile)) {
            File.Delete(cleanUpFile);
        }
        if (Directory.Exists(cleanUpPath)) {
            int filesLeft = Directory.GetFiles(cleanUpPath).Length;
            if (filesLeft == 0) {
                Directory.Delete(cleanUpPath);
            }
        }

        string forceFloorPath = GameUtils.GetSaveGameDir()+"/Elevators/ForceFloor/";
        if (!Directory.Exists(forceFloorPath)) {
            DebugMsg("No ForceFloor directory found.");
        }

        // Same name layout as ReadLastFloorRecord in this class: the ground position's hash
        // followed by LastFloor.txt.
        string lastFloorFile = forceFloorPath+groundHash+"LastFloor.txt";

        // With no LastFloor file, the controller is set to floor 1 and asked to write the record
        // before the line below reads it.
        if (!File.Exists(lastFloorFile)) {
            DebugMsg("No ForceFloor file found.");

            //set this first floor number as a new ForceFloor, write to file
            elevatorController.floorNumber = 1;
            DebugMsg("elevatorController.floorNumber is set to " + elevatorController.floorNumber);

            elevatorController.WriteLastFloorRecord(tempGroundPos);
        }
        tempForcedFloorString = BlockElevator.GetLine(lastFloorFile, 1);
        int tempForcedFloor;
        bool done = int.TryParse(tempForcedFloorString, out tempForcedFloor);

        // When the removed floor's call number equals the last-floor record, that record is
        // dropped, and the ForceFloor folder too once empty. Example: call number 3 with record 3
        // deletes it; 3 with record 2 keeps it.
        if (callFloorNumber == elevatorForceFloor) {
            if (File.Exists(lastFloorFile)) {
                File.Delete(lastFloorFile);
            }
            int filesLeft = Directory.GetFiles(forceFloorPath).Length;
            if (filesLeft == 0) {
                if (Directory.Exists(forceFloorPath)) {
                    Directory.Delete(forceFloorPath);
                }
            }
        }
        else {
            DebugMsg("Elevator not reset");
        }

        // The ForceFloor folder is removed only when it has neither files nor subfolders.
        string forceFloorFolder = GameUtils.GetSaveGameDir()+"/Elevators/ForceFloor/";
        int directoryCount = 0;
        int fileCount = 0;
        if (Directory.Exists(forceFloorFolder)) {
            directoryCount = Directory.GetDirectories(forceFloorFolder).Length;
            fileCount = Directory.GetFiles(forceFloorFolder).Length;
            if (directoryCount == 0 && fileCount == 0) {
                Directory.Delete(forceFloorFolder);
            }
        }

        // Every remaining floor file in the column is read, and each floor whose y is at or above
        // the removed floor gets this block's MaxDamage through DamageBlock. Example: removing the
        // floor at y=12 damages floors at y=16 and y=20 but not the ground at y=4 or a floor at
        // y=8.
        if (Directory.Exists(floorPath)) {
            DirectoryInfo directory = new DirectoryInfo(floorPath);
            // loop for each file
            count = ++msgCount;
            foreach (FileInfo otherFile in directory.GetFiles()) {
                DebugMsg("Found next floor, deleting....");
                string otherFloorFile = floorPath;
                otherFloorFile += otherFile.Name;
                DebugMsg("Full path to file is " + otherFloorFile);
                if (!File.Exists(otherFloorFile)) {
                    DebugMsg("Floor file not found, skipping it");
                    continue;
                }
                tempblockPos = BlockElevator.GetLine(otherFloorFile, 1);
                Vector3i otherFloorPos = Vector3i.Parse(tempblockPos);
                if (otherFloorPos == default(Vector3i)) {
                    DebugMsg("otherFloors is default");
                }
                else {
                    DebugMsg("Found otherFloors Vector3i");
                }

                if (otherFloorPos.y >= _blockPos.y) {
                    DebugMsg("Found a floor above the deleted floor, this floor will be deleted");
                    World world = GameManager.Instance.World;
                    BlockValue otherFloorBlockValue = world.GetBlock(otherFloorPos);
                    int _clrIdx = _chunk.ClrIdx;
                    string toCheck = GameManager.Instance.World.GetLocalPlayer().ToString();
                    int entityID;
                    // entityID is whatever int.TryParse reads from the local player's ToString
                    // text, and 0 when that text is not a number.
                    bool succeed = int.TryParse(toCheck, out entityID);
                    DebugMsg("_blockValue.damage = " + otherFloorBlockValue.damage);
                    DebugMsg("this.MaxDamage = " + this.MaxDamage);
                    int damageAmount = this.MaxDamage;
                    bool useHarvestTool = false;
                    this.DamageBlock(world, _clrIdx, otherFloorPos, otherFloorBlockValue, damageAmount, entityID, useHarvestTool);

                    int floorForce = elevatorController.ReadLastFloorRecord(tempGroundPos);
                }
            }
            count = 0;
        }

        DebugMsg("GetGroundPos 2");
        World world2 = GameManager.Instance.World;
        if (world2 == null)
            DebugMsg("world null");
        // The ground entity is looked up at the position read before the file deletions; when that
        // gives null, the cached ground_ebcd is used after checks, and the method returns if the
        // checks fail.
        BlockEntityData _ebcd = world2.ChunkClusters[_chunk.ClrIdx].GetBlockEntity(_groundPos);
        if (_ebcd == null) {
            DebugMsg("_ebcd null, trying to fix");
            if (ground_ebcd != null) {
                if (ground_ebcd != null) {
                    DebugMsg("ground_ebcd NOT null, checking that BlockEntityData ground_ebcd is still valid");
                    DebugMsg("GetGroundPos returns: " + GetGroundPos(_blockPos));

                    // Returning here skips the car handling; the file records are already gone by
                    // this point.
                    if (GetGroundPos(_blockPos) == default(Vector3i)) {
                        DebugMsg("WARNING: GetGroundPos returned default Vector3i, exiting DeleteFloor to avoid a fatal error.");
                        return;
                    }
                    
                    GameObject ebcdCheck = ground_ebcd.transform.gameObject;

                    if (ebcdCheck == null) {
                        DebugMsg("WARNING: ground_ebcd.transform.gameObject is NULL, exiting DeleteFloor to avoid a fatal error.");
                        return;
                    }
                    else {
                        DebugMsg("ebcdCheck (GameObject) is NOT NULL.");
                    }
                    DebugMsg("ebcdCheck passes, ground_ebcd.transform.gameObject is NOT NULL. DeleteFloor can continue");

                    _ebcd = ground_ebcd;
                    
                    DebugMsg("Finished finding ground_ebcd.transform.gameObject for test");
                }

            }
            else {
                DebugMsg("WARRNING: ground_ebcd is null, exiting DeleteFloor to avoid a fatal error.");
                return;
            }
        }
        else {
            DebugMsg("_ebcd is NOT NULL. It will not be changed to ground_ebcd. It will not be checked to make sure its BlockEntityData is valid.");
        }
        
        DebugMsg("All ebcd checks done, ebcd should be valid");
        BlockValue _groundBlockValue = world2.GetBlock(_groundPos);
        DebugMsg("_groundBlockValue = " + _groundBlockValue);
        // The car's current world position is read from the elevator child object.
        GameObject elevatorOBJ = _ebcd.transform.Find(elevatorObject).gameObject;
        if (elevatorOBJ == null) DebugMsg("elevatorOBJ NULL");
        else DebugMsg("got elevatorOBJ");
        Vector3 elevatorPos = elevatorOBJ.transform.position;
        if (elevatorPos == default(Vector3)) DebugMsg("elevatorPos default");
        else DebugMsg("got elevatorPos");

        // Copied into the field because ReturnToGround reads blockElevator.
        blockElevator = elevatorController.blockElevator;

        if (blockElevator == null) {
            DebugMsg("blockElevator null, cant force animation state, returning");
        }
        else {
            DebugMsg("_blockPos = " + _blockPos + "_groundPos = " + tempGroundPos);

            // With no ground record only the file cleanup is done and the car is left alone.
            if (tempGroundPos == default(Vector3i)) {
                DebugMsg("Elevator broken from the ground");
                DebugMsg("File cleanup completed");
            }
            else {
                DebugMsg("Checking if the elevator is in motion (DeleteFloor)");
                // An idle car at or above the removed floor is sent to floor 1. Example: floor at
                // y=12 removed, car resting at y=15, so the car returns to ground; car at y=8
                // stays.
                if (!elevatorController.moveElevator) {
                    DebugMsg("Elevator was not in motion");

                    if (elevatorPos.y >= _blockPos.y) {
                        //last floor could not have been removed, but is
                        // set to ground floor
                        elevatorController.floorNumber = 1;
                        DebugMsg("elevatorController.floorNumber is set to " + elevatorController.floorNumber);
                        elevatorController.WriteLastFloorRecord(tempGroundPos);
                        blockElevator.floorDeleted = true;
                        ReturnToGround(_blockPos);
                        DebugMsg("File cleanup completed(elevator was not in motion but was @ or above destroyed floor)");
                        return;
                    }
                    else {
                        DebugMsg("Elevator was not in motion & but was bellow the destroyed floor");
                    }
                }
                else {
                    DebugMsg("Elevator was in motion. towards.y: " + towards.y + " _blockPos.y: " + _blockPos.y);
                    // A moving car is judged by the controller's towards.y, its destination, not
                    // by where it is now.
                    if (elevatorController.towards.y >= _blockPos.y) {
                        //last floor could not have been removed, but is
                        // set to ground floor
                        elevatorController.floorNumber = 1;
                        DebugMsg("elevatorController.floorNumber is set to " + elevatorController.floorNumber);
                        elevatorController.WriteLastFloorRecord(tempGroundPos);
                        blockElevator.floorDeleted = true;
                        ReturnToGround(_blockPos);
                        DebugMsg("File cleanup completed (elevator was in motion to a floor @ or above destroyed floor)");
                        return;
                    }
                    else {
                        DebugMsg("Elevator was in motion & but was headed to a floor bellow the destroyed floor");
                    }
                }

                // The car stays put, and the last-floor record read at the start is written back
                // through the controller.
                elevatorController.floorNumber = elevatorForceFloor;
                DebugMsg("elevatorController.floorNumber is set to " + elevatorController.floorNumber);
                elevatorController.WriteLastFloorRecord(tempGroundPos);
                DebugMsg("File cleanup completed (elevator not moved)");
            }
        }
    }

    /// <summary>
    /// Reads floor file &lt;floor&gt;.txt from the column of _blockPos and stores its position in
    /// targetVector3i; nothing changes when the file is missing.
    /// </summary>
    public void GetTargetPos(Vector3i _blockPos, int floor) {
        int xpos = _blockPos.x;
        int zpos = _blockPos.z;
        string blockPos = null;
        string floorPath = null;
        blockPos = _blockPos.ToString();
        floorPath = GameUtils.GetSaveGameDir()+"/Elevators/"+zpos+" "+xpos+"/";

        floorPath = floorPath+floor+ ".txt";
        if (!File.Exists(floorPath)) {
            DebugMsg("Target Floor Not Found");
        }
        else {
            tempblockPos = BlockElevator.GetLine(floorPath, 1);
            targetVector3i = Vector3i.Parse(tempblockPos);
            DebugMsg("Target Floor Found: " + targetVector3i);
        }
    }

    /// <summary>
    /// Builds pos and towards on the column held in xpos/zpos from the last GetGroundPos call, so
    /// only their y values differ.
    /// </summary>
    private void SetVector3iToVector3(int start_y, int towards_y) {
        pos.x = xpos;
        pos.y = start_y;
        pos.z = zpos;
        towards.x = xpos;
        towards.y = towards_y;
        towards.z = zpos;
    }

    public static string GetLine(string fileName, int line) {
        using (var sr = new StreamReader(fileName)) {
            for (int i = 1; i < line; i++)
                sr.ReadLine();
            return sr.ReadLine();
        }
    }

    /// <summary>
    /// Posts the text as a chat message with no sender entity, and does nothing when
    /// GameManager.Instance is null.
    /// </summary>
    private static void DisplayChatAreaText(string str) {
        EntityAlive entityAlive = null;
        if (GameManager.Instance != null) {
            GameManager.Instance.GameMessage(global::EnumGameMessages.Chat, str, entityAlive);
        }
    }

    /// <summary>
    /// elevatorObject is set first because GetScript finds the controller by it; roof_ebcd and
    /// ebcdVector3i are set before ForceRoofState because ToggleRoof reads ebcdVector3i. The ground
    /// entity is then looked up in cluster 0 and its controller receives this block's MaxDamage.
    /// </summary>
    public override void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd) {
        elevatorObject = GetElevatorPath();
        roof_ebcd = _ebcd;
        ebcdVector3i = _blockPos;
        ForceRoofState(_blockPos);

        groundPos = GetGroundPos(_blockPos);
        DebugMsg("groundPos = " + groundPos);
        ground_ebcd = _world.ChunkClusters[0].GetBlockEntity(groundPos);
        if (ground_ebcd == null) {
            DebugMsg("this.ground_ebcd NOT found");
        }
        else {
            DebugMsg("Found this.ground_ebcd");
            elevatorController = GetScript(ground_ebcd, groundPos);
            if (elevatorController == null) {
                DebugMsg("elevatorController NOT found OnBlockEntityTransformBeforeActivated");
            }
            else {
                DebugMsg("Found elevatorController OnBlockEntityTransformBeforeActivated");
                elevatorController.enabled = true;
                elevatorController.floorBlockMaxDamage = this.MaxDamage;
            }
        }
    }
    /// <summary>
    /// Returns 1 when the ForceFloor folder or this position's LastFloor file is missing, touching
    /// no disk in that case; otherwise it parses the first line, giving 0 when that is not a
    /// number. The reader opened here is disposed in finally, while the actual read goes through
    /// GetLine.
    /// </summary>
    public int ReadLastFloorRecord(Vector3i _blockPos) {
        int number = 0;
        int finalNumber = 0;
        string path = GameUtils.GetSaveGameDir()+"/Elevators/ForceFloor/";
        int hash = _blockPos.GetHashCode();

        if (!Directory.Exists(path)) {
            DebugMsg("ForceFloor Directory Created");
            return 1;
        }

        path = path+hash+"LastFloor.txt";
        if (!File.Exists(path)) {
            return 1;
        }
        else {
            StreamReader reader = new StreamReader(path);

            try {
                string numberString = BlockElevator.GetLine(path,1);
                DebugMsg("numberString read from file = " + numberString);
                bool done = int.TryParse(numberString, out number);
                finalNumber = number;
                DebugMsg("floorNumber read from string = " + finalNumber);
            }
            finally {
                if (reader != null)
                    reader.Dispose();
            }
            return finalNumber;
        }
    }

    /// <summary>
    /// Calls the car to this block: it finds the ground controller, optionally needs the
    /// call-button raycast to hit, plays the click sound, moves the car, then applies the door meta
    /// bit. When the block below has the MultiBlock tag, the whole sequence repeats one block
    /// lower.
    /// </summary>
    public override bool OnBlockActivated(int _indexInBlockActivationCommands, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _player) {
        DebugMsg("ClrIdx = " + _clrIdx);


        // The block below is fetched up front for the multi-block check at the end.
        BlockValue _blockValueBelow = _world.GetBlock(_blockPos.x, _blockPos.y-1, _blockPos.z);



        groundPos = GetGroundPos(_blockPos);
        DebugMsg("groundPos = " + groundPos);
        ground_ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(groundPos);
        if (ground_ebcd == null) {
            DebugMsg("ground_ebcd NOT found");
        }
        else {
            DebugMsg("Found ground_ebcd");
        }

        GetRaycastSettingXML();
        // With raycast call buttons on, a missed ray returns false before the car is moved.
        if (RaycastCallButtons) {
            BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
            if (_ebcd == null) {
                DebugMsg("Button_ebcd NOT found");
            }
            else {
                DebugMsg("Found Button_ebcd");
            }


            ElevatorCallButton buttonScript = GetCallButtonScript(_ebcd);

            if (!buttonScript.CheckForRay(GetRaycastTargetName())) {
                buttonScript.enabled = false;
                return false;
            }
            buttonScript.enabled = false;
        }

        elevatorController = GetScript(ground_ebcd, groundPos);
        elevatorController.enabled = true;

        if (elevatorController == null) {
            DebugMsg("elevatorController NOT found");
        }
        else {
            DebugMsg("Found elevatorController");
        }


        {
            // The call position is set to this block before MoveElevator is called.
            elevatorController.callButtonVector3i = _blockPos;
            DebugMsg("elevatorController.callButtonVector3i = " + elevatorController.callButtonVector3i);
        }

        // The sound setting comes from the controller's BlockElevator, and the sound child path
        // from the controller's buttonSoundPath, looked up on this block's entity in cluster 0.
        if (elevatorController.blockElevator.hasButtonClickSound) {
            AudioSource buttonSound;
            GameObject buttonSoundOBJ;
            BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
            buttonSoundOBJ = _ebcd.transform.Find(elevatorController.buttonSoundPath).gameObject;
            buttonSound = buttonSoundOBJ.GetComponent<AudioSource>();
            buttonSound.Play();
        }

        elevatorController.MoveElevator(ground_ebcd);
        // Runs after MoveElevator and writes the stored call floor number into the controller's
        // floorNumber.
        GetCallFloorNumber(_blockPos);

        // The method calls itself on the block one lower, so the lookup, sound and MoveElevator
        // steps run again there, continuing downward while the block below carries the MultiBlock
        // tag.
        if (Block.list[_blockValueBelow.type].HasTag(global::BlockTags.MultiBlock)) {
            _blockPos = new Vector3i(_blockPos.x, _blockPos.y - 1, _blockPos.z);
            return this.OnBlockActivated(_indexInBlockActivationCommands, _world, _clrIdx, _blockPos, _blockValueBelow, _player);
        }
        else if (_indexInBlockActivationCommands == 0) {
            // Index 0 sets bit 0 of meta and index 1 clears it, with 254 keeping bits 1 to 7; any
            // other index returns false. Example: meta 6 becomes 7 with index 0, and 7 becomes 6
            // with index 1. Both paths hand off to the five-argument OnBlockActivated overload.
            _blockValue.meta |= 1;
            return this.OnBlockActivated(_world, _clrIdx, _blockPos, _blockValue, _player);
        }
        else if (_indexInBlockActivationCommands != 1) {
            return false;
        }
        else {
            _blockValue.meta &= 254;
            return this.OnBlockActivated(_world, _clrIdx, _blockPos, _blockValue, _player);
        }
    }

    /// <summary>
    /// A null entity falls back to ground_ebcd. The controller found on the elevatorObject child is
    /// returned disabled, and ScriptOBJ keeps that child.
    /// </summary>
    public ElevatorController GetScript(BlockEntityData _ebcd, Vector3i _blockPos) {
        DebugMsg("Start GetScript");
        if (_ebcd == null) {
            DebugMsg("_ebcd is NULL");
            _ebcd = ground_ebcd;
        }
        ScriptOBJ = _ebcd.transform.Find(elevatorObject).gameObject;
        if (ScriptOBJ == null) {
            DebugMsg("ERROR: ScriptOBJ GameObject NOT FOUND");
        }
        else {
            DebugMsg("Found ScriptOBJ GameObject");
        }
        if (!ScriptOBJ.GetComponent<ElevatorController>()) {
            DebugMsg("No scrip attached to gameObject");
        }
        ElevatorController controllerScript = ScriptOBJ.GetComponent<ElevatorController>();
        controllerScript.enabled = false;
        return controllerScript;
    }

    /// <summary>
    /// Adds an ElevatorController to the elevatorObject child only when it has none, then disables
    /// the controllers on the entity's active children, since GetComponentsInChildren is called
    /// with includeInactive false.
    /// </summary>
    public void AddScript(BlockEntityData _ebcd, Vector3i _blockPos) {
        DebugMsg("Start AddScript");
        ScriptOBJ = _ebcd.transform.Find(elevatorObject).gameObject;
        if (ScriptOBJ == null) {
            DebugMsg("ERROR: ScriptOBJ GameObject NOT FOUND");
        }
        else {
            DebugMsg("Found ScriptOBJ GameObject");
        }

        if (ScriptOBJ.GetComponent<ElevatorController>()) {
            DebugMsg("Bug: AddScript ran when a script was already attached");
            return;
        }
        else {
            ScriptOBJ.AddComponent<ElevatorController>().enabled = false;
            DebugMsg("Added Script to gameObject, now creating array");
            ElevatorController[] array;
            if (_ebcd != null && _ebcd.bHasTransform && (array = _ebcd.transform.GetComponentsInChildren<ElevatorController>(false)) != null) {
                foreach (ElevatorController controllerScript in array) {
                    controllerScript.enabled = false;
                    DebugMsg("Created scrip array and set scrip to disabled.");
                }
            }
            else {
                DebugMsg("Error: AddScript failed to create array");
            }
            DebugMsg("Finish AddScript");
        }
    }

    /// <summary>
    /// Reads the ground record from 1.txt in this column and returns default(Vector3i) when it is
    /// missing; callers test for that default. It also overwrites the xpos, zpos and targetVector3i
    /// fields. Example: x=10, z=20 reads Elevators/20 10/1.txt.
    /// </summary>
    public Vector3i GetGroundPos(Vector3i _blockPos) {
        DebugMsg("(GetGroundPos) _blockPos = " + _blockPos);
        xpos = _blockPos.x;
        zpos = _blockPos.z;
        string blockPos = null;
        string floorPath = null;
        blockPos = _blockPos.ToString();
        floorPath = GameUtils.GetSaveGameDir()+"/Elevators/"+zpos+" "+xpos+"/";
        floorPath = floorPath+"1.txt";
        if (!File.Exists(floorPath)) {
            DebugMsg("Ground Floor Not Found");
            return default(Vector3i);
        }
        else {

            string groundFloorLine = BlockElevator.GetLine(floorPath,1);
            targetVector3i = Vector3i.Parse(groundFloorLine);
            DebugMsg("Target Floor Found(GetGroundPos): " + targetVector3i);

            return targetVector3i;
        }
    }

    /// <summary>
    /// Returns 0 when the CallFloorNumber folder or this position's file is missing; otherwise
    /// parses the stored number into callFloorNumber.
    /// </summary>
    public int GetCallFloorNumber(Vector3i _blockPos) {
        string path = GameUtils.GetSaveGameDir()+"/Elevators/CallFloorNumber/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path)) {
            DebugMsg("CallFloorNumber Directory Not Found");
            return 0;
        }
        path = path+hash+ ".txt";
        if (!File.Exists(path)) {
            DebugMsg("CallFloorNumber File Not Found");
            return 0;
        }
        else {
            string numberString = BlockElevator.GetLine(path, 1);
            DebugMsg("numberString from call file = " + numberString);
            bool done = int.TryParse(numberString, out callFloorNumber);
            DebugMsg("callFloorNumber output = " + callFloorNumber);
            // Needs elevatorController set, because the parsed number is also pushed into the
            // controller here.
            elevatorController.floorNumber = callFloorNumber;
            return callFloorNumber;
        }
    }

    /// <summary>
    /// Mirrors CreateCleanUpRecord but writes to the CallFloorNumber folder; GetCallFloorNumber and
    /// GetFloorNumber read it back.
    /// </summary>
    public void CreateCallFloorNumber(Vector3i _blockPos, int floorNumber) {
        string path = GameUtils.GetSaveGameDir()+"/Elevators/CallFloorNumber/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
            DebugMsg("CleanUp Directory Created");
        }
        path = path+hash+ ".txt";
        File.Create(path).Dispose();
        using (StreamWriter writer = new StreamWriter(path)) {
            writer.WriteLine(floorNumber);
        }
    }

    public string buttonSoundPath = "CallBtnPanel/ButtonClick";
    /// <summary>
    /// Returns the ElevatorObject property, or "Elevator" when absent; the static
    /// elevatorObjectPath is updated only when the property is present.
    /// </summary>
    public string GetElevatorPath() {

        if (Properties.Values.ContainsKey("ElevatorObject")) {
            elevatorObjectPath = Properties.Values["ElevatorObject"];
            return elevatorObjectPath;
        }

        else {
            return "Elevator";
        }
    }

    public static string elevatorObjectPath = "DefaultelevatorObject";

    /// <summary>
    /// Finds the Animator on the shaftDoorsPath child, hands it to the controller, and sends
    /// OpenShaftTrigger when forceFloorRecord equals thisFloorNum, CloseShaftTrigger otherwise.
    /// Example: record 2 on floor 2 opens; record 3 on floor 2 closes.
    /// </summary>
    public void SetShaftDoors(BlockEntityData _ebcd, string shaftDoorsPath, int forceFloorRecord, int thisFloorNum) {


        DebugMsg("Start SetShaftDoors. forceFloorRecord = " + forceFloorRecord + " thisFloorNum = " + thisFloorNum);

        bool hasShaftDoors = true;
        bool newElevator = false;

        if (hasShaftDoors) {
            DebugMsg("hasShaftDoors true, forceFloorRecord = " + forceFloorRecord);

            shaftDoorsGameObject = _ebcd.transform.Find(shaftDoorsPath).gameObject;
            if (shaftDoorsGameObject == null)
                DebugMsg("shaftDoorsGameObject null");

            shaftDoors = shaftDoorsGameObject.GetComponent<Animator>();

            if (shaftDoors == null) {
                DebugMsg("ShaftDoorsAnimator null");
            }
            else {

                // The controller keeps the same Animator for its own use.
                elevatorController.shaftDoors = shaftDoors;

                if (newElevator) {
                    DebugMsg("newElevator is true");
                    shaftDoors.SetTrigger("OpenShaftTrigger");
                    DebugMsg("ShaftDoorsAnimator OpenTrigger sent (newElevator)");
                    newElevator = false;
                }
                else {
                    if (forceFloorRecord == thisFloorNum) {
                        shaftDoors.SetTrigger("OpenShaftTrigger");
                        DebugMsg("ShaftDoorsAnimator OpenTrigger sent");
                    }
                    else {
                        shaftDoors.SetTrigger("CloseShaftTrigger");
                        DebugMsg("ShaftDoorsAnimator CloseTrigger sent");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the same CallFloorNumber file as GetCallFloorNumber, but leaves the callFloorNumber
    /// field and the controller untouched; 0 means no record or a value that does not parse.
    /// </summary>
    public int GetFloorNumber(Vector3i _blockPos) {
        string path = GameUtils.GetSaveGameDir()+"/Elevators/CallFloorNumber/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path)) {
            DebugMsg("CallFloorNumber Directory Not Found");
            return 0;
        }
        path = path+hash+ ".txt";
        if (!File.Exists(path)) {
            DebugMsg("CallFloorNumber File Not Found");
            return 0;
        }
        else {
            string numberString = BlockElevator.GetLine(path, 1);
            DebugMsg("numberString from call file = " + numberString);
            int tempCallFloorNumber;
            bool done = int.TryParse(numberString, out tempCallFloorNumber);
            DebugMsg("tempCallFloorNumber output = " + tempCallFloorNumber);
            return tempCallFloorNumber;
        }
    }

    /// <summary>
    /// Resolves the call button child from the CallButtonObject property, defaulting to
    /// "CallBtnPanel", and adds an ElevatorCallButton there when none exists. Returns null when the
    /// entity is null or has no transform.
    /// </summary>
    public ElevatorCallButton GetCallButtonScript(BlockEntityData _ebcd) {
        DebugMsg("Start GetScript");
        string buttonObject = "DefaultCallButtonString";
        if (Properties.Values.ContainsKey("CallButtonObject")) {
            buttonObject = Properties.Values["CallButtonObject"];
        }
        else {
            buttonObject = "CallBtnPanel";
        }

        if (_ebcd == null) {
            DebugMsg("ERROR: _ebcd is null, cant get call button script");
            return null;
        }
        else {
            DebugMsg("_ebcd found (GetCallButtonScript)");
        }

        if (!_ebcd.bHasTransform) {
            DebugMsg("ERROR: _ebcd has no transform, cant get call button script");
            return null;
        }
        else {
            DebugMsg("_ebcd has transform (GetCallButtonScript)");
        }
        GameObject ScriptOBJ = _ebcd.transform.Find(buttonObject).gameObject;
        if (ScriptOBJ == null) {
            DebugMsg("ERROR: Call button ScriptOBJ GameObject NOT FOUND");
        }
        else {
            DebugMsg("Found Call button ScriptOBJ GameObject");
        }
        if (!ScriptOBJ.GetComponent<ElevatorCallButton>()) {
            DebugMsg("No scrip attached to gameObject, adding script");
            // The component is added disabled; callers enable nothing and run CheckForRay
            // directly.
            ScriptOBJ.AddComponent<ElevatorCallButton>().enabled = false;
        }
        ElevatorCallButton callButtonScript = ScriptOBJ.GetComponent<ElevatorCallButton>();
        if (callButtonScript != null) {
            callButtonScript.enabled = false;
            return callButtonScript;
        }
        else {
            DebugMsg("ERROR: Call button script was null (BlockElevator)");
            return null;
        }
    }

    public BlockEntityData roof_ebcd;
    public GameObject roofObject;

    /// <summary>
    /// Shows or hides the roof child on the block entity at ebcdVector3i in cluster 0, so callers
    /// must set ebcdVector3i first. Nothing happens when HasRoof is false, or when the entity, its
    /// transform or the roof child is missing.
    /// </summary>
    public void ToggleRoof(bool turningOn) {
        if (!AutoRoof()) {
            return;
        }

        DebugMsg("Start ToggleRoof");

        roof_ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(ebcdVector3i);

        if (roof_ebcd == null) {
            DebugMsg("roof_ebcd was null");
        }
        else if (roof_ebcd.bHasTransform) {
            string roofOBJString = "DefaultRoofObjectString";
            if (Properties.Values.ContainsKey("RoofObject")) {
                roofOBJString = Properties.Values["RoofObject"];
            }
            else {
                roofOBJString = "ElevatorFloor/ShaftRoof";
            }
            // Find returning null is turned into a null roofObject, which ends the method early.
            Transform roofTransform = roof_ebcd.transform.Find(roofOBJString);
            roofObject = roofTransform != null ? roofTransform.gameObject : null;
            if (roofObject == null) {
                DebugMsg("roofObject is null");
                return;
            }
            else {
                DebugMsg("roofObject found");
            }
            if (!turningOn) {
                DebugMsg("Roof will be TURNED OFF here");
                roofObject.active = false;
            }
            else {
                DebugMsg("Roof will be TURNED ON here");
                roofObject.active = true;
            }
        }
        else {
            DebugMsg("roof_ebcd has NO transform");
        }
        DebugMsg("End ToggleRoof");
    }

    /// <summary>
    /// On removal, shows the roof again on the shaft piece below: the entity 4 below for a normal
    /// shaft, 1 below for a small shaft, and only when a lower ground record exists. Example:
    /// removing a floor at y=20 over a normal shaft targets y=16.
    /// </summary>
    public void CheckBlockBellowIsElevator(Vector3i _blockPos) {
        if (!AutoRoof()) {
            return;
        }

        Vector3i blockBelowPos = _blockPos;
        blockBelowPos.y = _blockPos.y - 1;
        BlockValue block = GameManager.Instance.World.GetBlock(blockBelowPos);
        Type blockType = Block.list[block.type].GetType();
        GetAllowedDisallowedBlockNames();
        blockName = "";

        if (ItemClass.list[block.type] != null) {
            blockName = ItemClass.list[block.type].Name;
        }

        if (blockName == NormalShaftBlockName) {
            if (CanLinkToGround(_blockPos)) {
                ebcdVector3i = _blockPos;
                ebcdVector3i.y = _blockPos.y - 4;
                ToggleRoof(true);
                return;
            }
        }

        if (blockName == SmallShaftBlockName) {
            if (CanLinkToGround(_blockPos)) {
                ebcdVector3i = _blockPos;
                ebcdVector3i.y = _blockPos.y - 1;
                ToggleRoof(true);
            }
        }
    }

    /// <summary>
    /// Target position for ToggleRoof, set just before each call.
    /// </summary>
    public Vector3i ebcdVector3i;

    /// <summary>
    /// Hides this entity's roof when the block 4 above (1 above when this block is a small shaft)
    /// is a floor or either shaft, and shows it otherwise. Example: a normal floor at y=16 under a
    /// floor at y=20 hides its roof. It needs ebcdVector3i set to this block first.
    /// </summary>
    public void ForceRoofState(Vector3i _blockPos) {
        if (!AutoRoof()) {
            return;
        }

        // A roof entity already set by the caller is kept; only a null one is looked up at
        // _blockPos.
        if (roof_ebcd == null) {

            roof_ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(_blockPos);
        }

        if (roof_ebcd != null) {
            if (roof_ebcd.bHasTransform) {
                World world = GameManager.Instance.World;

                Vector3i blockAbovePos = _blockPos;
                BlockValue ourBlock = world.GetBlock(_blockPos);
                ourBlockName = "";

                if (ItemClass.list[ourBlock.type] != null) {
                    ourBlockName = ItemClass.list[ourBlock.type].Name;
                }

                if (ourBlockName == SmallShaftBlockName) {
                    blockAbovePos.y = _blockPos.y + 1;
                }
                else {
                    blockAbovePos.y = _blockPos.y + 4;
                }

                DebugMsg("_blockPos: " + _blockPos + " blockAbovePos: " + blockAbovePos);

                BlockValue BlockAbove = world.GetBlock(blockAbovePos);

                GetAllowedDisallowedBlockNames();

                blockAboveName = "";

                if (ItemClass.list[BlockAbove.type] != null) {
                    blockAboveName = ItemClass.list[BlockAbove.type].Name;
                }

                DebugMsg("Block above is " + blockAboveName);

                if (blockAboveName == NormalFloorBlockName) {
                    ToggleRoof(false);
                }
                else if (blockAboveName == NormalShaftBlockName) {
                    ToggleRoof(false);
                }
                else if (blockAboveName == SmallShaftBlockName) {
                    ToggleRoof(false);
                }
                else {
                    ToggleRoof(true);
                }

            }
        }
    }

    public BlockElevator blockElevator;

    /// <summary>
    /// Name of the part the call-button ray must hit: the RaycastTarget property, or
    /// "CallBtnPanelBottom" when absent.
    /// </summary>
    public string GetRaycastTargetName() {
        string raycastTarget = "DefaultCallButtonNameString";
        if (Properties.Values.ContainsKey("RaycastTarget")) {
            raycastTarget = Properties.Values["RaycastTarget"];
        }
        else {
            raycastTarget = "CallBtnPanelBottom";
        }
        return raycastTarget;
    }
    private string blockAboveName;
    private string ourBlockName;


    /// <summary>
    /// HasRoof defaults to true when absent; a value bool.TryParse cannot read makes it false.
    /// </summary>
    public bool AutoRoof() {
        bool hasRoof = true;
        if (Properties.Values.ContainsKey("HasRoof")) {
            bool.TryParse(Properties.Values["HasRoof"], out hasRoof);
        }
        return hasRoof;
    }

    /// <summary>
    /// Sends the car to the ground block: it re-reads the ground position and entity, marks the
    /// floor as removed, and targets the ground as the call position. It reads the blockElevator
    /// field, which DeleteFloor sets before calling this.
    /// </summary>
    public void ReturnToGround(Vector3i _blockPos) {
        groundPos = GetGroundPos(_blockPos);
        DebugMsg("groundPos = " + groundPos);
        ground_ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(groundPos);
        if (ground_ebcd == null) {
            DebugMsg("ground_ebcd NOT found");
        }
        else {
            DebugMsg("Found ground_ebcd");
        }
        elevatorController = GetScript(ground_ebcd, groundPos);
        elevatorController.enabled = true;

        if (elevatorController == null) {
            DebugMsg("elevatorController NOT found");
        }
        else {
            DebugMsg("Found elevatorController");
        }
        elevatorController.floorWasRemoved = true;



        elevatorController.callButtonVector3i = groundPos;
        DebugMsg("elevatorController.callButtonVector3i = " + elevatorController.callButtonVector3i);
        // dontTriggerClose is set only when the car is already moving and the BlockElevator has
        // floorDeleted set.
        if (elevatorController.moveElevator && blockElevator.floorDeleted) {
            blockElevator.dontTriggerClose = true;
            DebugMsg("Set dontTriggerClose true");
        }
        elevatorController.MoveElevator(ground_ebcd);
        // floorNumber is set to 1 after MoveElevator is called.
        elevatorController.floorNumber = 1;

    }
    /// <summary>
    /// Incremented once per cascade in DeleteFloor and copied into count.
    /// </summary>
    private int msgCount = 0;

}
