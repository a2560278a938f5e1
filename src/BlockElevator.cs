/*
 * Runs an elevator block that extends the door block. Each placed ground or floor block is
 * recorded as a numbered text file in a folder named after its x/z column under the save
 * directory's "Elevators" folder. Two more files, keyed by the hash of the block position, record
 * the floor number for later cleanup and for call-button lookups. On activation the block finds or
 * attaches an ElevatorController on its elevator child object and fills in the call position, and
 * MoveElevator gives the controller start and end points, speed and timing. GetTargetPos must run
 * before MoveElevator, because it sets targetVector3i, floorNotFound, xpos and zpos. Removing a
 * block deletes its records and damages the floor-2 block if that block sits at or above the
 * removed one.
 */
using System;
using UnityEngine;
using System.IO;
using System.Linq;

public class BlockElevator : BlockDoor
{
    /// <summary>
    /// Elevator car object found under the block entity by the elevatorObject name. GetScript and
    /// MoveElevator set it, and ForceAnimationState reads its transform.
    /// </summary>
    public GameObject ScriptOBJ;
    public GameObject elevatorOBJ;
    public GameObject motorSoundGameObject;
    public GameObject shaftDoorsGameObject;

    public Animator shaftDoors;

    public int hash;

    public ElevatorController controllerScript;

    public Transform elevatorTransform;
    public Animator doorAnimator;

    public AudioSource motorSound;

    /// <summary>
    /// When true, MoveElevator skips the tooltips and the door close, starts at once, and
    /// SetVector3iToVector3 sets the speed to 50000 so the car jumps to the target.
    /// </summary>
    public bool forceFloor;
    public Vector3i blockPos;
    public bool floorDeleted = false;
    /// <summary>
    /// Floor number shown in the "not found" and "selected" tooltips.
    /// </summary>
    public int selectedFloor;
    public bool dontTriggerClose;
    public int floorToForce;
    /// <summary>
    /// Set by GetTargetPos. When true, MoveElevator only shows "Floor N not found" and returns.
    /// </summary>
    public bool floorNotFound;
    public string tempblockPos;
    public int targetFloor;
    /// <summary>
    /// Block position read from the first line of the target floor's file. MoveElevator uses its y
    /// as the travel end height.
    /// </summary>
    public Vector3i targetVector3i;
    /// <summary>
    /// xpos and zpos are the column coordinates set by GetTargetPos. SetVector3iToVector3 adds 0.5
    /// to each to centre the car in the block.
    /// </summary>
    public int xpos;
    public int zpos;
    public int ypos;
    /// <summary>
    /// pos and towards are the travel start and end points that MoveElevator copies to the
    /// controller.
    /// </summary>
    public Vector3 pos;
    public Vector3 towards;
    /// <summary>
    /// Floor number read as text from the cleanup record by GetFloorFromHash. DeleteFloor uses it
    /// as the name of the floor file to delete.
    /// </summary>
    public string floorToRemove;
    /// <summary>
    /// Floor number read from the CallFloorNumber record. It keeps its previous value when no
    /// record exists.
    /// </summary>
    public int callFloorNumber;
    public bool tipShown;
    public bool newElevator = false;
    /// <summary>
    /// speedUpXML and speedDownXML come from properties each time SetVector3iToVector3 runs, and
    /// speedXML holds the one chosen for the current direction.
    /// </summary>
    public float speedXML;
    public float speedUpXML;
    public float speedDownXML;
    /// <summary>
    /// Seconds the doors get to close before the car moves. GetSettingFromXML sets it, with 1.0 as
    /// the default.
    /// </summary>
    public float doorCloseTime;
    /// <summary>
    /// GetSettingFromXML overwrites this and sets it to true when the property is absent, so the
    /// false here lasts only until settings are loaded.
    /// </summary>
    public bool RaycastCallButtons = false;
    /// <summary>
    /// Block entity whose transform ToggleRoof searches for the roof object.
    /// </summary>
    public BlockEntityData roof_ebcd;
    public Transform mainTransform;
    public bool goingUp = false;
    private GameObject roofObject;
    private string blockAboveName;

    /// <summary>
    /// These flags are overwritten by GetSettingFromXML from the "Use..." properties, and each
    /// defaults to true.
    /// </summary>
    public bool hasArrows = true;
    public bool hasButtonClickSound = true;
    public bool hasDoors = true;
    public bool hasMotorSound = true;
    public bool hasShaftDoors = true;
    public string elevatorObject = "DefaultElevatorObject";
    public string motorSoundObject = "DefaultMotorSoundObject";
    public bool showDebugLog = false;

    /// <summary>
    /// The paths and names below are static, so every BlockElevator instance shares them.
    /// GetSettingFromXML and GetAllowedDisallowedBlockNames replace these initial strings with
    /// property values or built-in paths, and the last instance to run them sets the values all
    /// instances use.
    /// </summary>
    public static string DoorAnimator = "DefaultDoorAnimator";
    public static string doorAnimatorPath = "DefaultDoorAnimator";
    public static string outsideUpArrowPath = "DefaultOutsideUpArrow";
    public static string outsideDownArrowPath = "DefaultOutsideDownArrow";
    public static string insideUpArrowPath = "DefaultInsideUpArrow";
    public static string insideDownArrowPath = "DefaultInsideDownArrow";
    public static string buttonSoundPath = "DefaultButtonSound";
    public static string shaftDoorsPath = "DefaultShaftDoors";
    public static string BottomFloorBlockName = "DefaultBottomFloorBlockName";
    public static string NormalFloorBlockName = "DefaultNormalFloorBlockName";
    public static string NormalShaftBlockName = "DefaultNormalShaftBlockName";
    public static string SmallShaftBlockName = "DefaultSmallShaftBlockName";

    public void DebugMsg(string msg)
    {
        if (showDebugLog)
        {
        Debug.Log(msg);
        }        
    }


    /// <summary>
    /// Shows str as a tooltip to the local player. MoveElevator uses it for the not-found, in-use,
    /// already-here and floor-selected messages.
    /// </summary>
    private void DisplayToolTipText(string str)
    {
        EntityPlayerLocal entityPlayerLocal = GameManager.Instance.World.GetLocalPlayer();
        DateTime allow;
        allow = new DateTime();
        if (System.DateTime.Now > allow)
        {
            GameManager.ShowTooltip(entityPlayerLocal, str);
            allow = System.DateTime.Now.AddSeconds(3);
        }
    }

    //called every frame when the game doesnt know about the state of the block yet. Animate it based on the current state
    public override void ForceAnimationState(BlockValue _blockValue, BlockEntityData _ebcd)
    {
        // Stored before ForceRoofState runs, so the roof check uses this block's own entity
        // instead of looking one up in cluster 0.
        roof_ebcd = _ebcd;
        // The position is taken from this block's own entity, since blockPos is shared by every
        // elevator block of this type.
        this.blockPos = Vector3i.FromVector3Rounded(_ebcd.transform.position);

        // Hides or shows the shaft roof depending on the block four above.
        ForceRoofState(blockPos);
        // The controller is wired up only when this block holds none yet. GetScript sets
        // ScriptOBJ, so the following line can read ScriptOBJ.transform.
        if (controllerScript == null)
        {
            controllerScript = GetScript(_ebcd, blockPos);
            controllerScript.elevatorTransform = ScriptOBJ.transform;
            controllerScript.enabled = true;
            controllerScript._ebcd = _ebcd;
            controllerScript.mainObject = _ebcd.transform.gameObject;
            controllerScript.blockElevator = this;
            controllerScript._blockPos = blockPos;
        }
        DebugMsg("this.floorDeleted is " + this.floorDeleted);
        // Places the car at the recorded last floor straight away instead of animating it there.
        TeleToLastFloor(blockPos);
    }

    /// <summary>
    /// Restores the car by an animated forced move rather than by setting its position directly.
    /// The car is moved to the floor number the controller reads back.
    /// </summary>
    public void OldForceAnimationState(BlockValue _blockValue, BlockEntityData _ebcd)
    {
        roof_ebcd = _ebcd;

        ForceRoofState(blockPos);
        if (controllerScript == null)
        {
            controllerScript = GetScript(_ebcd, blockPos);
            controllerScript.elevatorTransform = ScriptOBJ.transform;
            controllerScript.enabled = true;
            controllerScript._ebcd = _ebcd;
            controllerScript.mainObject = _ebcd.transform.gameObject;
            controllerScript.blockElevator = this;
            controllerScript._blockPos = blockPos;
        }
        // This local shadows the field of the same name.
        int floorToForce = controllerScript.ReadLastFloorRecord(blockPos);
        // A record value of 0 is treated as the ground floor, floor 1.
        if (floorToForce == 0)
        {
            DebugMsg("floorToForce is 0 setting to 1");
            floorToForce = 1;
        }
        selectedFloor = floorToForce;
        // Must run before MoveElevator, since it sets targetVector3i and floorNotFound for the
        // chosen floor.
        GetTargetPos(blockPos, selectedFloor);
        // At floor 1 the car needs no forced move unless a floor was deleted, so forceFloor stays
        // false and MoveElevator is called only in that case.
        if (floorToForce == 1)
        {
            forceFloor = false;
            //the forcedFloor might be 1 but also might not exist because it may have been deleted
            if (floorDeleted == true)
            {
                MoveElevator(_ebcd);
                DebugMsg("End ForceAnimationState (return 1)");
            }
            else
            {
                DebugMsg("End ForceAnimationState (return 2)");
            }
            return;
        }
        // With forceFloor true, MoveElevator skips the doors and tooltips and uses the 50000
        // speed.
        forceFloor = true;
        MoveElevator(_ebcd);
        DebugMsg("End ForceAnimationState (return 3)");
    }

    public override void OnBlockUnloaded(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
        // Only the parent of a multiblock holds the controller, so only the parent disables it
        // when the chunk unloads.
        if (!_blockValue.ischild)
        {
            if (controllerScript != null)
            {
                controllerScript.enabled = false;
            }
            shape.OnBlockUnloaded(_world, _clrIdx, _blockPos, _blockValue);
        }
    }

    public override void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        // Child parts of a multiblock return here, so each placed elevator block writes exactly
        // one floor record.
        if (_blockValue.ischild)
        {  
            return;
        }
        shape.OnBlockAdded(_world, _chunk, _blockPos, _blockValue);
        if (this.isMultiBlock)
        {
            this.multiBlockPos.AddChilds(_world, _chunk.ClrIdx, _blockPos, _blockValue);
        }
        // Writes the column floor file and the hash-keyed cleanup and call-number records.
        CreateFloor(_blockPos);
        this.newElevator = true;
        this.blockPos = _blockPos;
        DebugMsg("End OnBlockAdded");
    }

    public override void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd)
    {
        // Runs each time the block's transform is about to activate. The settings are reloaded
        // first so the static paths and the elevatorObject name are set before GetScript searches
        // the transform.
        shape.OnBlockEntityTransformBeforeActivated(_world, _blockPos, _cIdx, _blockValue, _ebcd);
        DebugMsg("Start OnBlockEntityTransformBeforeActivated");
        GetSettingFromXML();

        this.blockPos = _blockPos;
        this.mainTransform = _ebcd.transform;

        //get controller, enable, set _bpos, reset this.controllerScript with new controller
        controllerScript = GetScript(_ebcd, _blockPos);
        // The controller gets its own copy of the button sound path so it can find the click sound
        // on its side.
        controllerScript.buttonSoundPath = buttonSoundPath;
        controllerScript.elevatorTransform = ScriptOBJ.transform;
        controllerScript.enabled = true;
        controllerScript._ebcd = _ebcd;
        controllerScript.mainObject = _ebcd.transform.gameObject;
        controllerScript.blockElevator = this;
        controllerScript._blockPos = _blockPos;
        DebugMsg("OnBlockEntityTransformBeforeActivated done setting controllerScript settings");
        //if xml dictates, get GameObject and AudioSource for motorSound
        if (this.hasMotorSound)
        {
        this.motorSoundGameObject = _ebcd.transform.Find(motorSoundObject).gameObject;
        if (this.motorSoundGameObject == null)
            DebugMsg("motorSoundGameObject null");
        this.motorSound = this.motorSoundGameObject.GetComponent<AudioSource>();
        if (this.motorSound == null)
            DebugMsg("motorSound null (AudioSource)");

        //if the GameObject and AudioSource are not null, its found
        if (this.motorSoundGameObject != null && this.motorSound != null)
        {
            DebugMsg("motorSound GameObject & AudioSource found (OnBlockEntityTransformBeforeActivated)");
        }
            
        }
                
        DebugMsg("End OnBlockEntityTransformBeforeActivated");
    }

    public override string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
        String output = "";

        // With raycast call buttons off, every look at the block offers the call prompt.
        if (RaycastCallButtons == false)
        {
            return "Call Elevator";
        }

        if (_ebcd == null)
        {
            DebugMsg("Button_ebcd default");
        }
        else if (_ebcd == null)
        {
            DebugMsg("Button_ebcd NULL");
        }
        else DebugMsg("Found Button_ebcd");

        // With raycast call buttons on, the prompt shows only while the call button's ray check
        // finds the configured target name, and is otherwise empty.
        ElevatorCallButton buttonScript = GetCallButtonScript(_ebcd);
        if (buttonScript == null)
        {
            DebugMsg("buttonScript is null (GetActivationText)");
            return "";
        }
        if (buttonScript.CheckForRay(GetRaycastTargetName()) == false)
        {
            output = "";
        }
        else output = "Call Elevator";

        // The button script is left disabled after each check. GetCallButtonScript also returns it
        // disabled.
        buttonScript.enabled = false;
        DebugMsg("End GetActivationText");
        return output;
    }



    public void MoveElevator(BlockEntityData _ebcd)
    {
        DebugMsg("Start MoveElevator from BlockElevator");
        // The guards run in this order: unknown floor, car already moving, car already at the
        // target height. Each ends the call without changing the controller.
        if (floorNotFound == true)
        {
            DebugMsg("Show floor not found msg");
            DisplayToolTipText("Floor " + selectedFloor.ToString() + " not found");
            return;
        }
        // A busy car refuses new requests unless a floor was deleted. In that case the move goes
        // ahead and dontTriggerClose is set so the door close is not triggered again.
        if (controllerScript.moveElevator == true && this.floorDeleted == false)
        {
            if (this.floorDeleted == false)
            {
                DebugMsg("Show Elevator already in use msg");
                DisplayToolTipText("Elevator already in use");
            }
            return;
        }
        if (controllerScript.moveElevator == true && this.floorDeleted == true)
        {
            dontTriggerClose = true;
            DebugMsg("Set dontTriggerClose true");
        }

        // The car object is looked up again so start_y is its current world height, not one stored
        // earlier.
        ScriptOBJ = _ebcd.transform.Find(elevatorObject).gameObject;
        float start_y = ScriptOBJ.transform.position.y;
        // Compares the car's float height with the target block's integer y. A car resting exactly
        // on the target block counts as already there, for example 14.0 against 14.
        if (start_y == targetVector3i.y)
        {
            if (forceFloor == false)
            {
                DebugMsg("Show Elevator is already at this floor msg");
                DisplayToolTipText("Elevator is already at this floor");
            }
            return;
        }
        // The "selected" tooltip is shown only for ordinary requests, not for forced moves or
        // moves after a floor was deleted.
        if (this.floorDeleted == false && forceFloor == false)
        {
            DebugMsg("Show selected floor msg");
            DisplayToolTipText("Floor " + selectedFloor.ToString() + " selected");
        }
        DebugMsg("Target Floor Found: " + targetVector3i.ToString());

        // Door handling runs only for ordinary moves that have doors enabled.
        if (forceFloor == false)
        {
            if (hasDoors)
            {
                DebugMsg("Sending door triggers");
                if (_ebcd == null)
                {
                    DebugMsg("_ebcd null");
                }
                else DebugMsg("Found _ebcd");
                if (_ebcd.transform == null)
                {
                    DebugMsg("_ebcd.transform null");
                }
                else DebugMsg("Found _ebcd.transform: " + _ebcd.transform.position.ToString());
                if (_ebcd == null)
                {
                    DebugMsg("_ebcd default");
                }
                else DebugMsg("_ebcd NOT default");

                GameObject doorsObj = null;
                // If the door path is not found, the path is reloaded from the DoorAnimator
                // property, or set to "Elevator/Doors", and looked up once more.
                Transform doorsTransform = _ebcd.transform.Find(doorAnimatorPath);
                
                if (doorsTransform == null)
                {
                    DebugMsg("_ebcd.transform was null, path must be wrong");
                    if (Properties.Values.ContainsKey("DoorAnimator"))
                    {
                        doorAnimatorPath = Properties.Values["DoorAnimator"];
                    }
                    else
                        doorAnimatorPath = "Elevator/Doors";
                    doorsTransform = _ebcd.transform.Find(doorAnimatorPath);
                    if (doorsTransform == null)
                    {
                        DebugMsg("doorAnimatorPath was refreshed from xml but transform is still null");
                        DebugMsg("doorAnimatorPath: " + doorAnimatorPath);
                    }
                }
                if (doorsTransform != null)
                {
                    if (_ebcd.transform.Find(doorAnimatorPath).gameObject)
                    {
                        DebugMsg("doorAnimatorPath gameObject found on the object your looking up.");
                        doorsObj = _ebcd.transform.Find(doorAnimatorPath).gameObject;
                        if (doorsObj == null)
                        {
                            DebugMsg("doorsObj is null");
                        }
                        else DebugMsg("Found doorsObj");
                    }

                    else
                        DebugMsg("something is wrong with the doorsObj, it isnt on the object your looking up.");
                }
                else
                {
                    // With doors enabled, a door object that cannot be found cancels the whole
                    // move before any controller field is set.
                    DebugMsg("something is wrong with the doorsObj, it isnt on the object your looking up.");
                    return;
                }

                this.doorAnimator = doorsObj.GetComponent<Animator>();
                if (this.doorAnimator == null)
                {
                    DebugMsg("doorAnimator is null");
                }
                else DebugMsg("Found doorAnimator");

                // The controller closes the doors through this animator.
                controllerScript.doorAnimator = this.doorAnimator;

                if (controllerScript.doorAnimator == null)
                {
                    DebugMsg("controllerScript.doorAnimator is null");
                }
                else DebugMsg("Found controllerScript.doorAnimator");

                if (controllerScript.doorAnimator != null)
                    controllerScript.TriggerDoorClose();
                else
                    DebugMsg("Found controllerScript.doorAnimator and called controllerScript.TriggerDoorClose()");

            }
            DebugMsg("Finished sending door triggers");
        }
        DebugMsg("Run SetVector3iToVector3");

        // Builds pos and towards and chooses the speed. xpos and zpos must already have been set
        // by GetTargetPos.
        SetVector3iToVector3(start_y, targetVector3i.y);
        DebugMsg("Setting pos and towards vectors and journeyLength");
        controllerScript.pos = pos;
        controllerScript.towards = towards;
        // Example: a car at y 10 sent to a floor at y 14 in column (3, 7) travels from (3.5, 10,
        // 7.5) to (3.5, 14, 7.5), so journeyLength is 4.
        controllerScript.journeyLength = Vector3.Distance(pos, towards);

        DebugMsg("Setting startTime and moveTime");
        //if floor forcing , set time to now, else add doorCloseTime to now to make sure the door closes before elevator moves
        if (forceFloor == true)
        {
            controllerScript.startTime = Time.time;
            controllerScript.moveTime = System.DateTime.Now;
        }
        else
        {
            // With doors, both start times are pushed back by doorCloseTime so the doors finish
            // closing before the car moves. With the default of 1.0 the car starts one second
            // after the request.
            if (hasDoors)
            {
                controllerScript.moveTime = System.DateTime.Now.AddSeconds(this.doorCloseTime);
                controllerScript.startTime = Time.time + doorCloseTime;
            }
            else
            {
                controllerScript.startTime = Time.time;
                controllerScript.moveTime = System.DateTime.Now;
            }
        }
        DebugMsg("StartTime and moveTime set");
        controllerScript.Ground_ebcd = _ebcd;

        DebugMsg("_ebcd.transform.position: " + _ebcd.transform.position);
        Vector3 groundVector3 = _ebcd.transform.position;
        DebugMsg("groundVector3: " + groundVector3);
        DebugMsg("groundVector3 (rounded): " + groundVector3);
        // The ground block position is taken by rounding the entity's world position to whole
        // block coordinates.
        controllerScript.Ground_blockPos = Vector3i.FromVector3Rounded(groundVector3);
        DebugMsg("controllerScript.Ground_blockPos: " + controllerScript.Ground_blockPos);

        // Set last, after every other controller field has been filled in.
        controllerScript.moveElevator = true;
        controllerScript.elevatorTransform = ScriptOBJ.transform;
        DebugMsg("End MoveElevator from BlockElevator");
    }

    /// <summary>
    /// Adds a floor record. The floor number is the lowest one without a file in the column folder,
    /// so a folder with 1.txt and 2.txt gets 3.txt. The file holds the block position on its first
    /// line.
    /// </summary>
    public void CreateFloor(Vector3i _blockPos)
    {
        DebugMsg("Start CreateFloor");
        // The column folder is named "z x", with z first. A block at (12, 30, -5) is recorded
        // under "Elevators/-5 12/".
        int gridX = _blockPos.x;
        int gridZ = _blockPos.z;
        string blockVector3i = _blockPos.ToString();
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" +
                gridZ + " " + gridX + "/";
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            DebugMsg("Floor Directory Created");
        }
        int floor = 1;
        while (File.Exists(path + floor + ".txt")) floor++;
        path = path + floor + ".txt";
        // The empty file is created and closed before the StreamWriter opens it again to write the
        // position.
        File.Create(path).Dispose();
        if (File.Exists(path))
        {
            using (StreamWriter sw = new StreamWriter(path))
            { 
                sw.WriteLine(blockVector3i);
                // The cleanup and call-number records are keyed by the hash of the block position
                // and both hold this floor number. They are written while the floor file's writer
                // is still open.
                CreateCleanUpRecord(_blockPos, floor);
                DebugMsg("Create CallFloorNumber");
                CreateCallFloorNumber(_blockPos, floor);
                DebugMsg("CallFloorNumber Created");
                DisplayChatAreaText("Created Floor " + floor);
            }
        }
        DebugMsg("End CreateFloor");
    }

    public void GetTargetPos(Vector3i _blockPos, int floor)
    {
        DebugMsg("Start GetTargetPos (BlockElevator)");
        // Needs controllerScript to be set, since the floor number goes to the controller before
        // the file is checked.
        controllerScript.floorNumber = floor;
        xpos = _blockPos.x;
        zpos = _blockPos.z;
        string blockVector3i = _blockPos.ToString();
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" +
                    zpos + " " + xpos + "/";
        path = path + floor + ".txt";
        // With no file for the requested floor, a forced move falls back to the ground floor
        // 1.txt. An ordinary request instead marks the floor as not found.
        if (!File.Exists(path))
        {
            //just to check if its forced to the bottom floor
            if (forceFloor == true)
            {
                
                string forcedFloor = GameUtils.GetSaveGameDir() + "/Elevators/" +
                zpos + " " + xpos + "/" + "1.txt";

                floorNotFound = false;
                // When the ground file is gone too, the method returns and targetVector3i keeps
                // its previous value, with floorNotFound false.
                if (!File.Exists(forcedFloor))
                {
                    DebugMsg("Ground floor was deleted, no need to move the elevator");
                    DebugMsg("End GetTargetPos, ground floor not found(BlockElevator)");
                    return;
                }
                tempblockPos = GetLine(forcedFloor, 1);
                targetVector3i = Vector3i.Parse(tempblockPos);
                DebugMsg("End GetTargetPos, Target Floor Found: " + targetVector3i.ToString());
                return;
            }
            // Makes the next MoveElevator call show "Floor N not found" and return.
            floorNotFound = true;
            DebugMsg("Target Floor Not Found");
            return;
        }
        floorNotFound = false;
        tempblockPos = GetLine(path, 1);
        targetVector3i = Vector3i.Parse(tempblockPos);
        DebugMsg("End GetTargetPos, Target Floor Found: " + targetVector3i.ToString());
    }

    public void SetVector3iToVector3(float start_y, int towards_y)
    {
        // Only the height differs between start and end. x and z are the column coordinates plus
        // 0.5, which centres the car in the block.
        pos.x = xpos + 0.5f;
        pos.y = start_y;
        pos.z = zpos + 0.5f;
        towards.x = xpos + 0.5f;
        towards.y = towards_y;
        towards.z = zpos + 0.5f;

        // The speeds are read again on every call, so a changed property takes effect on the next
        // move. The defaults are 2.0 down and 2.5 up.
        if (Properties.Values.ContainsKey("ElevatorDownSpeed"))
        {
            Single.TryParse(Properties.Values["ElevatorDownSpeed"], out this.speedDownXML);
        }
        else
            this.speedDownXML = 2.0f;
        if (Properties.Values.ContainsKey("ElevatorUpSpeed"))
        {
            Single.TryParse(Properties.Values["ElevatorUpSpeed"], out this.speedUpXML);
        }
        else
            this.speedUpXML = 2.5f;

        // Equal heights count as upward travel.
        if (start_y <= towards_y)
        {
            DebugMsg("Elevator will travel up");
            goingUp = true;
            speedXML = speedUpXML;
        }
        else
        {
            DebugMsg("Elevator will travel down");
            goingUp = false;
            speedXML = speedDownXML;
        }
        if (forceFloor == true)
        {
            // The forced speed is large enough that the move ends almost as soon as it starts.
            speedXML = 50000.0f;
            DebugMsg("forceFloor is true");
        }

        DebugMsg("Speed in SetVector3iToVector3 is " + this.speedXML);
    }



    /// <summary>
    /// line is 1-based, so GetLine(file, 1) returns the first line. If the file has fewer lines,
    /// StreamReader.ReadLine gives null.
    /// </summary>
    public static string GetLine(string fileName, int line)
    {
        using (var sr = new StreamReader(fileName))
        {
            for (int i = 1; i < line; i++)
                sr.ReadLine();
            return sr.ReadLine();
        }
    }

    /// <summary>
    /// Finds the elevatorObject child and stores it in ScriptOBJ. It adds a disabled
    /// ElevatorController if none is attached, and always returns the controller disabled, so
    /// callers enable it after wiring its fields.
    /// </summary>
    public ElevatorController GetScript(BlockEntityData _ebcd, Vector3i _blockPos)
    {
        DebugMsg("Start GetScript");
        ScriptOBJ = _ebcd.transform.Find(elevatorObject).gameObject;
        if (ScriptOBJ == null)
        {
            DebugMsg("ERROR: ScriptOBJ GameObject NOT FOUND");
        }
        else DebugMsg("Found ScriptOBJ GameObject");
        if (!ScriptOBJ.GetComponent<ElevatorController>())
        {
            DebugMsg("No scrip attached to gameObject, adding script");
            ScriptOBJ.AddComponent<ElevatorController>().enabled = false;
        }

        ElevatorController elevatorController = ScriptOBJ.GetComponent<ElevatorController>();
        if (elevatorController != null)
        {
            elevatorController.enabled = false;
            return elevatorController;
        }
        DebugMsg("ERROR: script was null (BlockElevator)");
        return null;
    }

    /// <summary>
    /// Posts str as a plain local game message with no sending entity.
    /// </summary>
    private static void DisplayChatAreaText(string str)
    {
        EntityAlive entityAlive = null;
        if (GameManager.Instance != null)
        {
            GameManager.Instance.GameMessage(EnumGameMessages.PlainTextLocal, str, entityAlive);
        }
    }

    public override bool OnBlockActivated(int _indexInBlockActivationCommands, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _player)
    {
        DebugMsg("ClrIdx = " + _clrIdx);
        // The block below is read first because multiblock activation repeats itself one block
        // down.
        BlockValue _blockValueBelow = _world.GetBlock(_blockPos.x, _blockPos.y - 1, _blockPos.z);
        BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
        if (_ebcd == null)
        {
            DebugMsg("_ebcd NOT found");
        }
        else DebugMsg("Found _ebcd");
        // With raycast call buttons on, the press counts only when the ray check finds the call
        // button target. Otherwise the method returns false before anything moves.
        if (RaycastCallButtons == true)
        {
            ElevatorCallButton buttonScript = GetCallButtonScript(_ebcd);
            if (buttonScript == null)
            {
                return false;
            }
            if (buttonScript.CheckForRay(GetRaycastTargetName()) == false)
            {
                buttonScript.enabled = false;
                return false;
            }
            buttonScript.enabled = false;
        }

        //get controller, enable and set callButtonVector3i
        if (_ebcd != null)
        {
            controllerScript = GetScript(_ebcd, _blockPos);
            controllerScript.enabled = true;
        }
        controllerScript.callButtonVector3i = _blockPos;


        //if xml dictates, get GameObject AudioSource and play button press sound
        if (hasButtonClickSound)
        {
        AudioSource buttonSound;
        GameObject buttonSoundGameObject;

        // Plays the click from the entity's ButtonSound child, looked up in cluster 0.
        BlockEntityData buttonSound_ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
        buttonSoundGameObject = buttonSound_ebcd.transform.Find(buttonSoundPath).gameObject;
        buttonSound = buttonSoundGameObject.GetComponent<AudioSource>();
        buttonSound.Play();
        }
        controllerScript.MoveElevator(_ebcd);

        //locate call floor file, assign number to controller
        GetCallFloorNumber(_blockPos);
        controllerScript.floorNumber = callFloorNumber;

        // If the block below is tagged MultiBlock, the whole activation runs again one block
        // lower. This repeats until the block below is not a multiblock, so the sound, controller
        // wiring and move request happen once per level.
        if (Block.list[_blockValueBelow.type].HasTag(BlockTags.MultiBlock))
        {
            _blockPos = new Vector3i(_blockPos.x, _blockPos.y - 1, _blockPos.z);
            return OnBlockActivated(_indexInBlockActivationCommands, _world, _clrIdx, _blockPos, _blockValueBelow, _player);
        }
        // Command 0 sets bit 0 of the door meta and command 1 clears it, before the base door
        // activation runs. For example, meta 6 becomes 7, and 7 & -2 gives 6. Any other command
        // index returns false.
        if (_indexInBlockActivationCommands == 0)
        {
            _blockValue.meta |= 1;
            return this.OnBlockActivated(_world, _clrIdx, _blockPos, _blockValue, _player);
        }
        else
        {
            if (_indexInBlockActivationCommands != 1)
                return false;
            _blockValue.meta = (byte)(_blockValue.meta & -2);
            return this.OnBlockActivated(_world, _clrIdx, _blockPos, _blockValue, _player);
        }
    }

    /// <summary>
    /// Writes the floor number to a file named after the position hash, replacing any earlier
    /// record for the same hash. GetFloorFromHash reads it back when the block is removed.
    /// </summary>
    public void CreateCleanUpRecord(Vector3i _blockPos, int floorNumber)
    {
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" + "CleanUp/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            DebugMsg("CleanUp Directory Created");
        }
        path = path + hash + ".txt";
        File.Create(path).Dispose();

        using (StreamWriter sw = new StreamWriter(path))
        {
            sw.WriteLine(floorNumber);
        }
    }

    public void GetFloorFromHash(Vector3i _blockPos, Chunk _chunk)
    {
        //get path for file holding the floorValue for the hashValue sent
        //if file and path dont exist, means its an old elevator, return;
        //if path for file exist but not the file , means its an old elevator, return
        //if path for file and file exist, it means its a new record or an old one since we check every time a new elevator is placed
        string path = GameUtils.GetSaveGameDir() + "/Elevators/"+"CleanUp/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path))
        {
            DebugMsg("CleanUp Directory Not Found");
            return;
        }
        path = path + hash + ".txt";
        if (!File.Exists(path))
        {
            DebugMsg("CleanUp File Not Found");
            return;
        }
        // The floor number is kept as text because DeleteFloor only builds a file name from it.
        floorToRemove = GetLine(path, 1);
        // The record is deleted before DeleteFloor runs, so a repeated removal finds no file and
        // returns early.
        File.Delete(path);
        DeleteFloor(_blockPos, _chunk);
    }

    /// <summary>
    /// When the folder or file is missing, callFloorNumber keeps its old value. When the text is
    /// not a number, TryParse sets it to 0.
    /// </summary>
    public void GetCallFloorNumber(Vector3i _blockPos)
    {
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" + "CallFloorNumber/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path))
        {
            DebugMsg("CallFloorNumber Directory Not Found");
            return;
        }
        path = path + hash + ".txt";
        if (!File.Exists(path))
        {
            DebugMsg("CallFloorNumber File Not Found");
            return;
        }
        string numberString = GetLine(path, 1);
        DebugMsg("numberString from call file = " + numberString);
        bool parseSucces = Int32.TryParse(numberString, out callFloorNumber);
        DebugMsg("callFloorNumber output = " + callFloorNumber);
    }

    /// <summary>
    /// Creates the CallFloorNumber folder if needed and writes the floor number to a file named
    /// after the position hash, replacing any earlier one.
    /// </summary>
    public void CreateCallFloorNumber(Vector3i _blockPos, int floorNumber)
    {
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" + "CallFloorNumber/";
        int hash = _blockPos.GetHashCode();
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
            DebugMsg("CreateCallFloorNumber Directory Created");
        }
        path = path + hash + ".txt";
        File.Create(path).Dispose();

        using (StreamWriter sw = new StreamWriter(path))
        {
            sw.WriteLine(floorNumber);
        }
    }

    public void DeleteFloor(Vector3i _blockPos, Chunk _chunk)
    {
        

        int gridX = _blockPos.x;
        int gridZ = _blockPos.z;


        //grab path for elevator folder
        //delete specific floor file
        //if deleted the last floor file then delete the elevator folder
        //grab the callNumber file path
        //delete the call file
        //grab the cleanup file path
        //delete cleanup file
        //grab the force floor directory path
        //delete lastfloor record
        //delete directory if 0 files exist inside it
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" +
                gridZ + " " + gridX + "/";
        // Example: with floorToRemove "2", the column "-5 12" loses "2.txt", and "1.txt" and
        // "3.txt" stay as they are.
        string fileToBeDeleted = path + floorToRemove + ".txt";
        // floorToRemove comes from GetFloorFromHash. The other floors keep their numbers, and
        // CreateFloor gives the next floor the lowest number left free.
        File.Delete(fileToBeDeleted);

        // The column folder is removed once its last floor file is gone, so CanPlaceToGround then
        // allows a new ground floor there.
        int elFileAmount = Directory.GetFiles(path).Length;
        if (elFileAmount == 0)
        {
            Directory.Delete(path);
        }

        int hash = _blockPos.GetHashCode();

        string callFloorNumberPath = GameUtils.GetSaveGameDir() + "/Elevators/" + "CallFloorNumber/";
        string callFloorNumberFile = callFloorNumberPath + hash + ".txt";
        File.Delete(callFloorNumberFile);

        // The shared CallFloorNumber and CleanUp folders are each removed once no record is left
        // in them.
        int callFileAmount = Directory.GetFiles(callFloorNumberPath).Length;
        if (callFileAmount == 0)
        {
            Directory.Delete(callFloorNumberPath);
        }

        string cleanUpPath = GameUtils.GetSaveGameDir() + "/Elevators/" + "CleanUp/";
        string cleanUpFile = cleanUpPath + hash + ".txt";
        File.Delete(cleanUpFile);
        int cleanUpFileAmount = Directory.GetFiles(cleanUpPath).Length;
        if (cleanUpFileAmount == 0)
        {
            Directory.Delete(cleanUpPath);
        }

        // The last-floor record for this position is deleted if present. The "not found" messages
        // only log and do not stop the cleanup.
        string forceFloorPath = GameUtils.GetSaveGameDir() + "/Elevators/" + "ForceFloor/";
        if (!Directory.Exists(forceFloorPath))
        {
            DebugMsg("No ForceFloor directory found. File cleanup completed");
        }
        string lastFloorFile = forceFloorPath + hash + "LastFloor.txt";
        if (!File.Exists(lastFloorFile))
        {
            DebugMsg("No ForceFloor file found. File cleanup completed");
        }
        if (File.Exists(lastFloorFile))
        {
            File.Delete(lastFloorFile);
        }

        int forceFileAmount = 0;
        if (Directory.Exists(forceFloorPath))
        {
            forceFileAmount = Directory.GetFiles(forceFloorPath).Length;
        }

        if (forceFileAmount == 0)
        {
            if (Directory.Exists(forceFloorPath))
            {
                Directory.Delete(forceFloorPath);
            }
        }

        // Same folder as forceFloorPath. It is removed only when it holds neither files nor
        // subfolders.
        string forceFloorFolder = GameUtils.GetSaveGameDir() + "/Elevators/" + "ForceFloor/";
        int folderAmount = 0;
        int fileAmount = 0;
        if (Directory.Exists(forceFloorFolder))
        {
            folderAmount = Directory.GetDirectories(forceFloorFolder).Length;
            fileAmount = Directory.GetFiles(forceFloorFolder).Length;
            if (folderAmount == 0 && fileAmount == 0)
            {
                Directory.Delete(forceFloorFolder);
            }
        }


        //getting the floor path, checking if it exists, if it does , checking if the floorvector3i is higher than
        //the blocks vector3i, if so damage the floor block

        if (Directory.Exists(path))
        {
            string secondFloorPath = path;
            secondFloorPath += 2 + ".txt";
            DebugMsg("Full path to file is " + secondFloorPath);
            if (!File.Exists(secondFloorPath))
            {
                return;
            }
            string secondFloorLine = GetLine(secondFloorPath, 1);
            var secondFloorVector3i = Vector3i.Parse(secondFloorLine);
            if (secondFloorVector3i.y >= _blockPos.y)
            {
                if (File.Exists(secondFloorPath))
                {
                    DebugMsg("Floor at location " + secondFloorLine + " needs to be removed");
                }

                WorldBase _world = GameManager.Instance.World;
                BlockValue _blockValue = _world.GetBlock(secondFloorVector3i);

                int _clrIdx = _chunk.ClrIdx;
                // The damaging entity id is parsed from the local player's text form, and TryParse
                // leaves it 0 when that text is not a number.
                string output = GameManager.Instance.World.GetLocalPlayer().ToString();
                int _entityIdThatDamaged;
                bool result = Int32.TryParse(output, out _entityIdThatDamaged);

                // The damage amount comes from the controller, so controllerScript must be set
                // when a block is removed.
                int _damagePoints = controllerScript.floorBlockMaxDamage;
                DebugMsg("_damagePoints = " + _damagePoints);
                bool _bUseHarvestTool = false;

                DamageBlock(_world, _clrIdx, secondFloorVector3i, _blockValue, _damagePoints, _entityIdThatDamaged, _bUseHarvestTool);
            }
        }
        DebugMsg("File cleanup completed");
    }

    public override void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        // Only the parent of a multiblock runs the floor cleanup, and it does so before the shape
        // and child blocks are removed. Removing a child part instead removes its parent.
        if (!_blockValue.ischild)
        {
            //get the hashValue map to cleanup and remove the floor file associated with it
            GetFloorFromHash(_blockPos, _chunk);
            shape.OnBlockRemoved(_world, _chunk, _blockPos, _blockValue);

            if (this.isMultiBlock)
            {
                this.multiBlockPos.RemoveChilds(_world, _chunk.ClrIdx, _blockPos, _blockValue);
            }
        }
        else if (this.isMultiBlock)
        {
            this.multiBlockPos.RemoveParentBlock(_world, _chunk.ClrIdx, _blockPos, _blockValue);
        }
    }

    /// <summary>
    /// Returns true when the column at this x/z has no ground floor record (no folder or no 1.txt),
    /// meaning a ground floor may be placed there.
    /// </summary>
    public bool CanPlaceToGround(Vector3i _blockPos)
    {
        int gridX = _blockPos.x;
        int gridZ = _blockPos.z;
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" +
                gridZ + " " + gridX + "/";
        if (!Directory.Exists(path))
        {
            DebugMsg("No ground floor found for this blockPos");
            return true;
        }
        path = path + "1.txt";
        if (!File.Exists(path))
        {
            DebugMsg("No ground floor found for this blockPos");
            return true;
        }
        return false;
    }

    /// <summary>
    /// A ground floor is refused if the base door rules refuse it, if the block directly below is
    /// any elevator floor or shaft type, or if the column already has a ground floor. Each refusal
    /// shows the same tooltip, but only on a right-click.
    /// </summary>
    public override bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck)
    {
        if (!base.CanPlaceBlockAt(_world, _clrIdx, _blockPos, _blockValue, false))
        {
            return false;
        }
        Vector3i _blockPosBelow = _blockPos;
        _blockPosBelow.y = _blockPos.y - 1;
        BlockValue _blockValueBelowToCheck = _world.GetBlock(_blockPosBelow);
        Type blockTypeBelow = Block.list[_blockValueBelowToCheck.type].GetType();
        string blockBelowName = "";
        // Refreshes the static block names from properties before comparing the block below
        // against them.
        GetAllowedDisallowedBlockNames();
        // The name stays empty when ItemClass has no entry for the type below, so that block
        // matches none of the elevator names.
        if (ItemClass.list[_blockValueBelowToCheck.type] != null)
        {
            blockBelowName = ItemClass.list[_blockValueBelowToCheck.type].Name;
        }
        if (blockBelowName == BottomFloorBlockName)
        {
            ToolTipTextOnClick("You can only place 1 ground floor per elevator, place a floor level instead.");
            return false;
        }
        if (blockBelowName == NormalFloorBlockName)
        {
            ToolTipTextOnClick("You can only place 1 ground floor per elevator, place a floor level instead.");
            return false;
        }
        if (blockBelowName == NormalShaftBlockName)
        {
            ToolTipTextOnClick("You can only place 1 ground floor per elevator, place a floor level instead.");
            return false;
        }
        if (blockBelowName == SmallShaftBlockName)
        {
            ToolTipTextOnClick("You can only place 1 ground floor per elevator, place a floor level instead.");
            return false;
        }
        if (CanPlaceToGround(_blockPos) == false)
        {
            ToolTipTextOnClick("You can only place 1 ground floor per elevator, place a floor level instead.");
            return false;
        }
        return true;
    }

    public void GetAllowedDisallowedBlockNames()
    {
        // Each elevator block name comes from its property when present. Otherwise a built-in name
        // is used, such as "ElevatorFloor" for a normal floor.
        if (Properties.Values.ContainsKey("BottomFloorName"))
        {
            BottomFloorBlockName = Properties.Values["BottomFloorName"];
        }
        else
            BottomFloorBlockName = "ElevatorBottomFloor";
        if (Properties.Values.ContainsKey("NormalFloorName"))
        {
            NormalFloorBlockName = Properties.Values["NormalFloorName"];
        }
        else
            NormalFloorBlockName = "ElevatorFloor";
        if (Properties.Values.ContainsKey("NormalShaftName"))
        {
            NormalShaftBlockName = Properties.Values["NormalShaftName"];
        }
        else
            NormalShaftBlockName = "ElevatorShaft";
        if (Properties.Values.ContainsKey("SmallShaftName"))
        {
            SmallShaftBlockName = Properties.Values["SmallShaftName"];
        }
        else
            SmallShaftBlockName = "ElevatorShaftSmall";
    }

    public void ToolTipTextOnClick(string str)
    {
        EntityPlayerLocal player = GameManager.Instance.World.GetLocalPlayer();
        // GetMouseButtonDown(1) is true only in the frame the right button goes down, so the tip
        // appears on a click rather than on every check.
        if (Input.GetMouseButtonDown(1))
            GameManager.ShowTooltip(player, str);
    }


    /// <summary>
    /// Sets the up and down arrow animators on each floor of the column. Inside arrows are set only
    /// for the first floor file, and shutDown turns all arrows off.
    /// </summary>
    public void LEDPanel(Vector3i _blockPos, bool shutDown, bool goUp)
    {
        int count = 0;
        int fileCount = 0;

        if (hasArrows == false)
            return;

        if (controllerScript == null)
        {
            DebugMsg("controllerScript was null, cant turn on arrows");
            return;
        }
        DebugMsg("_blockPos for LEDs is: " + _blockPos);

        // The column folder is searched around the given position in this order: (x-1, z), (x,
        // z-1), (x, z), then (x-1, z-1). The first folder that exists is used.
        _blockPos.x = _blockPos.x - 1;
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" +
        _blockPos.z + " " + _blockPos.x + "/";
        if (!Directory.Exists(path))
        {
            DebugMsg("Directory not found, trying other paths");

            _blockPos.x = _blockPos.x + 1;
            _blockPos.z = _blockPos.z - 1;
             path = GameUtils.GetSaveGameDir() + "/Elevators/" +
            _blockPos.z + " " + _blockPos.x + "/";
            if (!Directory.Exists(path))
            {
                _blockPos.z = _blockPos.z + 1;
                path = GameUtils.GetSaveGameDir() + "/Elevators/" +
                _blockPos.z + " " + _blockPos.x + "/";
                if (!Directory.Exists(path))
                {
                    _blockPos.x = _blockPos.x - 1;
                    _blockPos.z = _blockPos.z - 1;
                    path = GameUtils.GetSaveGameDir() + "/Elevators/" +
                _blockPos.z + " " + _blockPos.x + "/";

                    if (!Directory.Exists(path))
                    {
                        DebugMsg("Directory still not found, cant turn on arrows");
                        DebugMsg("Final _blockPos tried for LEDs is: " + _blockPos);
                        return;
                    }
                    DebugMsg("Directory found, turning on arrows");
                }
                else DebugMsg("Directory found, turning on arrows");
            }
            else DebugMsg("Directory found, turning on arrows");
        }
        else DebugMsg("Directory found, turning on arrows");

        var directory = new DirectoryInfo(path);
        // count is 1 only for the first file listed, and only that floor also drives the inside
        // arrows. Files are taken in name order, so 1.txt (the ground) comes first on every system.
        foreach (var file in directory.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            count++;
            fileCount++;

            DebugMsg("count set: " + count);

            Animator insideUpArrowAnimator = null;
            Animator insideDownArrowAnimator = null;

                string fileName = file.Name;
            
                string filePath = path + fileName;
                // Any missing file, default position, entity, object or animator stops the whole
                // loop. Floors already handled keep their new arrow state and later floors keep
                // their old one.
                if (!File.Exists(filePath))
                {
                    DebugMsg("File not found, cant turn on arrows (Floor " + count);
                    return;
                }
                string floorLine = GetLine(filePath, 1);

                Vector3i floorVectors = Vector3i.Parse(floorLine);
                // A parsed position of (0, 0, 0) is treated as unusable.
                if (floorVectors == default(Vector3i))
                {
                    DebugMsg("floorVectors is default (Floor " + count);
                    return;
                }
                // Floor entities are looked up in cluster 0.
                BlockEntityData floor_ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(floorVectors);
                if (floor_ebcd == null)
                {
                    DebugMsg("_ebcd was null, cant turn on arrows (Floor " + count);
                    return;
                }

                // The inside animators are fetched only on the first pass. On later passes they
                // stay null and are not used, because every use is guarded by count == 1.
                if (count == 1)
                {
                DebugMsg("Pass " + count + " getting inside panel info");
                GameObject insideUpArrowObj = floor_ebcd.transform.Find(insideUpArrowPath).gameObject;
                if (insideUpArrowObj == null)
                {
                    DebugMsg("insideUpArrowObj was null, cant turn on arrows (Floor " + count);
                    return;
                }

                GameObject insideDownArrowObj = floor_ebcd.transform.Find(insideDownArrowPath).gameObject;
                if (insideDownArrowObj == null)
                {
                    DebugMsg("insideDownArrowObj was null, cant turn on arrows (Floor " + count);
                    return;
                }

                insideUpArrowAnimator = insideUpArrowObj.GetComponent<Animator>();
                if (insideUpArrowAnimator == null)
                {
                    DebugMsg("insideUpArrow animator was null, cant turn on arrows (Floor " + count);
                    return;
                }

                insideDownArrowAnimator = insideDownArrowObj.GetComponent<Animator>();
                if (insideDownArrowAnimator == null)
                {
                    DebugMsg("insideDownArrow animator was null, cant turn on arrows (Floor " + count);
                    return;
                }
            }
                DebugMsg("Pass " + count + " getting outside panel info");
            GameObject outsideUpArrowObj = floor_ebcd.transform.Find(outsideUpArrowPath).gameObject;
            if (outsideUpArrowObj == null)
            {
                DebugMsg("outsideUpArrowObj was null, cant turn on arrows (Floor " + count);
                return;
            }
                
            GameObject outsideDownArrowObj = floor_ebcd.transform.Find(outsideDownArrowPath).gameObject;
            if (outsideDownArrowObj == null)
            {
                DebugMsg("outsideDownArrowObj was null, cant turn on arrows (Floor " + count);
                return;
            }
                
            Animator outsideUpArrowAnimator = outsideUpArrowObj.GetComponent<Animator>();
            if (outsideUpArrowAnimator == null)
            {
                DebugMsg("outsideUpArrow animator was null, cant turn on arrows (Floor " + count);
                return;
            }

            Animator outsideDownArrowAnimator = outsideDownArrowObj.GetComponent<Animator>();
            if (outsideDownArrowAnimator == null)
            {
                DebugMsg("outsideDownArrow animator was null, cant turn on arrows (Floor " + count);
                return;
            }

            // shutDown clears both directions. Otherwise goUp lights one arrow and clears the
            // other on the same floor.
            if (shutDown == true)
            {
                outsideDownArrowAnimator.SetBool("goDown", false);
                outsideUpArrowAnimator.SetBool("goUp", false);

                if (count == 1)
                {
                    insideUpArrowAnimator.SetBool("goUp", false);
                    insideDownArrowAnimator.SetBool("goDown", false);
                }
            }
            else
            {
                if (goUp == true)
                {
                    outsideDownArrowAnimator.SetBool("goDown", false);
                    outsideUpArrowAnimator.SetBool("goUp", true);

                    if (count == 1)
                    {                      
                        insideDownArrowAnimator.SetBool("goDown", false);
                        insideUpArrowAnimator.SetBool("goUp", true);
                    }
                }
                else
                {
                    outsideUpArrowAnimator.SetBool("goUp", false);
                    outsideDownArrowAnimator.SetBool("goDown", true);

                    if (count == 1)
                    {
                        insideDownArrowAnimator.SetBool("goDown", true);
                        insideUpArrowAnimator.SetBool("goUp", false);
                    }
                }
            }
        }
    }

    //get the call button script from the xml.
    public ElevatorCallButton GetCallButtonScript(BlockEntityData _ebcd)
    {
        DebugMsg("Start GetCallButtonScript");
        // The child object name comes from the CallButtonObject property, or "CallBtnPanel" when
        // the property is absent.
        string callButtonObject = "DefaultCallButtonString";
        if (Properties.Values.ContainsKey("CallButtonObject"))
        {
            callButtonObject = Properties.Values["CallButtonObject"];
        }
        else callButtonObject = "CallBtnPanel";
        if (_ebcd == null)
        {
            DebugMsg("ERROR: _ebcd is null, cant get call button script");
            return null;
        }
        DebugMsg("_ebcd found (GetCallButtonScript)");
        if (!_ebcd.bHasTransform)
        {
            DebugMsg("ERROR: _ebcd has no transform, cant get call button script");
            return null;
        }
        DebugMsg("_ebcd has transform (GetCallButtonScript)");
        GameObject buttonScriptOBJ = _ebcd.transform.Find(callButtonObject).gameObject;
        if (buttonScriptOBJ == null)
        {
            DebugMsg("ERROR: Call button ScriptOBJ GameObject NOT FOUND");
            return null;
        }
        else DebugMsg("Found Call button ScriptOBJ GameObject");
        // A missing ElevatorCallButton is added disabled, and the script is always returned
        // disabled. Callers run CheckForRay on it directly.
        if (!buttonScriptOBJ.GetComponent<ElevatorCallButton>())
        {
            DebugMsg("No scrip attached to gameObject, adding script");
            buttonScriptOBJ.AddComponent<ElevatorCallButton>().enabled = false;
        }

        ElevatorCallButton buttonScript = buttonScriptOBJ.GetComponent<ElevatorCallButton>();
        
        if (buttonScript != null)
        {
                    buttonScript.enabled = false;
            DebugMsg("Script was found, finished getting call button script");
            return buttonScript;
        }
        DebugMsg("ERROR: Call button script was null (BlockElevator)");
        return null;
    }

    public void ToggleRoof(bool turningOn)
    {
        // With HasRoof off, the roof object is never touched.
        if (AutoRoof() == false)
        {
            return;
        }
        if (roof_ebcd == null)
        {
            DebugMsg("roof_ebcd was null");
            return;
        }
        if (roof_ebcd.bHasTransform)
        {
            // The roof is looked up under roof_ebcd by the RoofObject property, or
            // "ElevatorFloor/ShaftRoof" when the property is absent. A missing roof only logs and
            // returns.
            string roofObjectPath = "DefaultRoofObjectString";
            if (Properties.Values.ContainsKey("RoofObject"))
            {
                roofObjectPath = Properties.Values["RoofObject"];
            }
            else
                roofObjectPath = "ElevatorFloor/ShaftRoof";

            Transform roofTransform = roof_ebcd.transform.Find(roofObjectPath);
            roofObject = roofTransform != null ? roofTransform.gameObject : null;
            if (roofObject == null)
            {
                DebugMsg("roofObject is null");
                return;
            }
            DebugMsg("roofObject found");

            if (turningOn == false)
            {
                DebugMsg("Roof will be TURNED OFF here");
                roofObject.active = false;
            }
            else
            {
                DebugMsg("Roof will be TURNED ON here");
                roofObject.active = true;
            }
        }

        else DebugMsg("roof_ebcd has NO transform");
    }

    public void ForceRoofState(Vector3i _blockPos)
    {
        if (AutoRoof() == false)
        {
            return;
        }
        // When no roof entity is stored yet, one is looked up in cluster 0 at this position.
        if (roof_ebcd == null)
        {
            roof_ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(_blockPos);
        }
        if (roof_ebcd != null)
        {
            if (roof_ebcd.bHasTransform)
            {
                // The block four above is checked. For a block at y 10 that is y 14. A normal
                // floor or either shaft size there hides the roof, and anything else, including a
                // bottom floor, shows it.
                Vector3i blockAbovePos = _blockPos;
                blockAbovePos.y = _blockPos.y+4;


                DebugMsg("_blockPos: " + _blockPos + " blockAbovePos: " + blockAbovePos);

                BlockValue _blockValue = GameManager.Instance.World.GetBlock(blockAbovePos);
                // Refreshes the static block names from properties before the comparison.
                GetAllowedDisallowedBlockNames();
                blockAboveName = "";
                if (ItemClass.list[_blockValue.type] != null)
                {
                    blockAboveName = ItemClass.list[_blockValue.type].Name;
                }
                DebugMsg("Block above is " + blockAboveName);
                if (blockAboveName == NormalFloorBlockName)
                {
                    DebugMsg("Block above is a normal floor, roof will be forced off");
                    ToggleRoof(false);
                    return;
                }

                if (blockAboveName == NormalShaftBlockName)
                {
                    DebugMsg("Block above is a normal shaft, roof will be forced off");
                    ToggleRoof(false);
                    return;
                }
                if (blockAboveName == SmallShaftBlockName)
                {
                    DebugMsg("Block above is a small shaft, roof will be forced off");
                    ToggleRoof(false);
                    return;
                }

                ToggleRoof(true);
            }
        }
    }

    public string GetRaycastTargetName()
    {
        // Name of the call button part the ray must hit: the RaycastTarget property, or
        // "CallBtnPanelBottom" when the property is absent.
        string output = "DefaultCallButtonNameString";
        if (Properties.Values.ContainsKey("RaycastTarget"))
        {
            output = Properties.Values["RaycastTarget"];
        }
        else output = "CallBtnPanelBottom";
        return output;
    }

    public bool AutoRoof()
    {
        // Defaults to true when HasRoof is absent. A value that bool.TryParse cannot read yields
        // false.
        bool output = true;
        if (Properties.Values.ContainsKey("HasRoof"))
        {
            bool.TryParse(Properties.Values["HasRoof"], out output);
        }
        return output;
    }

    /// <summary>
    /// Loads every path, flag and timing from block properties, with a built-in default for each
    /// missing key. The paths are static, so this updates them for every instance.
    /// </summary>
    public void GetSettingFromXML()
    {
        DebugMsg("Start GetSettingFromXML");
        if (Properties.Values.ContainsKey("DoorAnimator"))
        {
            doorAnimatorPath = Properties.Values["DoorAnimator"];
        }
        else
            doorAnimatorPath = "Elevator/Doors";

        if (Properties.Values.ContainsKey("OutsideUpArrow"))
        {
            outsideUpArrowPath = Properties.Values["OutsideUpArrow"];
        }
        else
            outsideUpArrowPath = "Full_LED_PanelOutsideBottom/LEDPrefabs/ArrowUp";

        if (Properties.Values.ContainsKey("OutsideDownArrow"))
        {
            outsideDownArrowPath = Properties.Values["OutsideDownArrow"];
        }
        else
            outsideDownArrowPath = "Full_LED_PanelOutsideBottom/LEDPrefabs/ArrowDown";

        if (Properties.Values.ContainsKey("InsideUpArrow"))
        {
            insideUpArrowPath = Properties.Values["InsideUpArrow"];
        }
        else
            insideUpArrowPath = "Elevator/Full_LED_PanelInside/LEDPrefabs/ArrowUp";

        if (Properties.Values.ContainsKey("InsideDownArrow"))
        {
            insideDownArrowPath = Properties.Values["InsideDownArrow"];
        }
        else
            insideDownArrowPath = "Elevator/Full_LED_PanelInside/LEDPrefabs/ArrowDown";

        if (Properties.Values.ContainsKey("ButtonSound"))
        {
            buttonSoundPath = Properties.Values["ButtonSound"];
        }
        else
            buttonSoundPath = "CallBtnPanel/ButtonClick";

        if (Properties.Values.ContainsKey("ElevatorObject"))
        {
            elevatorObject = Properties.Values["ElevatorObject"];
        }
        else
            elevatorObject = "Elevator";

        if (Properties.Values.ContainsKey("MotorSound"))
        {
            motorSoundObject = Properties.Values["MotorSound"];
        }
        else
            motorSoundObject = "Elevator/Crane/Winch/MotorSound";


        if (Properties.Values.ContainsKey("ShaftDoorsAnimator"))
        {
            shaftDoorsPath = Properties.Values["ShaftDoorsAnimator"];
        }
        else
            shaftDoorsPath = "ElevatorFloor/ShaftDoors";

        if (Properties.Values.ContainsKey("UseArrows"))
        {
            Boolean.TryParse(Properties.Values["UseArrows"], out this.hasArrows);
        }
        else
            this.hasArrows = true;

        if (Properties.Values.ContainsKey("UseDoors"))
        {
            Boolean.TryParse(Properties.Values["UseDoors"], out this.hasDoors);
        }
        else
            this.hasDoors = true;

        if (Properties.Values.ContainsKey("UseButtonClick"))
        {
            Boolean.TryParse(Properties.Values["UseButtonClick"], out this.hasButtonClickSound);
        }
        else
            this.hasButtonClickSound = true;

        if (Properties.Values.ContainsKey("UseShaftDoors"))
        {
            Boolean.TryParse(Properties.Values["UseShaftDoors"], out this.hasShaftDoors);
        }
        else
            this.hasShaftDoors = true;

        // When the property is absent this defaults to true, unlike the field's own initial value.
        if (Properties.Values.ContainsKey("RaycastCallButtons"))
        {
            Boolean.TryParse(Properties.Values["RaycastCallButtons"], out this.RaycastCallButtons);
        }
        else
            this.RaycastCallButtons = true;

        if (Properties.Values.ContainsKey("DoorCloseTime"))
        {
            Single.TryParse(Properties.Values["DoorCloseTime"], out this.doorCloseTime);
        }
        else
            this.doorCloseTime = 1.0f;

        DebugMsg("End GetSettingFromXML");


    }

    public void TeleToLastFloor(Vector3i _blockPos)
    {
        // Places the car at once by setting its transform. Nothing happens if the block entity,
        // looked up in cluster 0, is missing or has no transform yet.
        BlockEntityData _ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(_blockPos);
        if (_ebcd == null || !_ebcd.bHasTransform)
        {
            return;
        }
        Transform liftTransform = _ebcd.transform.Find(elevatorObject);

        // GetFloorToForce falls back to floor 1, and GetForceFloorVector falls back to the block's
        // own position when the floor file is missing.
        Vector3i floorVector = GetForceFloorVector(_blockPos, GetFloorToForce(_blockPos));
        Vector3 targetPosition = floorVector.ToVector3();
        // Adds 0.5 to x and z to centre the car in the block, the same way SetVector3iToVector3
        // does.
        targetPosition.x = targetPosition.x + 0.5f;
        targetPosition.z = targetPosition.z + 0.5f;
        liftTransform.position = targetPosition;
    }

    /// <summary>
    /// Returns 1 when there is no ForceFloor folder or no "LastFloor" record for this position
    /// hash, and 0 when the record's text is not a number.
    /// </summary>
    public int GetFloorToForce(Vector3i _blockPos)
    {
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" + "ForceFloor/";
        int hash = _blockPos.GetHashCode();
        int forceFloorNumber = 1;
        if (!Directory.Exists(path))
        {
            return forceFloorNumber;
        }
        path = path + hash + "LastFloor.txt";
        if (!File.Exists(path))
        {
            return forceFloorNumber;
        }
        string numberString = GetLine(path, 1);
        DebugMsg("numberString read from file = " + numberString);
        bool parseSucces = Int32.TryParse(numberString, out forceFloorNumber);
        DebugMsg("forceFloorNumber read from string = " + forceFloorNumber);
        return forceFloorNumber;
    }

    /// <summary>
    /// Reads the block position of the given floor from the column folder. The start position is
    /// kept when that floor's file does not exist.
    /// </summary>
    public Vector3i GetForceFloorVector(Vector3i _blockPos, int floor)
    {
        int gridX = _blockPos.x;
        int gridZ = _blockPos.z;
        Vector3i floorVector = _blockPos;
        string path = GameUtils.GetSaveGameDir() + "/Elevators/" +
                gridZ + " " + gridX + "/";
        path = path + floor + ".txt";
        if (!File.Exists(path))
        {
            DebugMsg("Force floors Vector3i file not found");
        }
        else
        {
            string floorLine = GetLine(path, 1);
            floorVector = Vector3i.Parse(floorLine);
            DebugMsg("End GetTargetPos, Target Floor Found: " + floorVector);
        }
        return floorVector;
    }
}
