/*
 * Drives a multi-floor elevator from its ground block. The block finds the lift platform, door,
 * arrow and sound transforms by names read from its XML properties. It attaches a
 * MultiLevelElevatorController to the platform base and fills in that controller's start, end,
 * speed and door fields when a button is used. Floors are grouped by column in static dictionaries
 * keyed by the block's x and z, so every block in one shaft shares one floor list, one ground
 * entry and one helper holding the keypad selection. A raycast from the player's camera decides
 * whether the inside panel or the call button is targeted. GetActivationText polls keypad digits
 * while the panel is in view, OnBlockActivated or CallButtonActivated starts the trip, and
 * placement, loading, unloading and removal keep the dictionaries and the floor meta bit in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using UnityEngine;


/////////////////////
///GROUND FLOORS/////
/////////////////////

public class BlockMultiLevelElevatorGround : BlockPowered
{
    /// <summary>
    /// OnBlockActivated and GetActivationText read the keypad selection from the per-column helper
    /// in the helper dictionary, through GetSetSelectedFloor, and not from this field.
    /// </summary>
    public int selectedFloor;
    /// <summary>
    /// Set from the controller on the platform base of whichever block is being activated, loaded
    /// or called. A single Block instance serves every placed block of this type, so between calls
    /// this field can refer to another shaft's controller.
    /// </summary>
    public MultiLevelElevatorController elevatorController;
    public Transform topFloorTransform;
    /// <summary>
    /// These hold the local start and end positions of the two shaft doors. They are recorded in
    /// OnBlockEntityTransformAfterActivated, where the end is the start plus the ShaftDoorNOffSet
    /// property. Because they are instance fields of the block type, each block of this type that
    /// loads overwrites them.
    /// </summary>
    public Vector3 leftShaftStartPos;
    public Vector3 leftShaftEndPos;
    public Vector3 rightShaftStartPos;
    public Vector3 rightShaftEndPos;
    /// <summary>
    /// OnBlockActivated uses this as the platform speed instead of ElevatorUpSpeed when DebugSpeed
    /// is true. GetActivationText changes it by 0.1 on keypad minus or plus while the inside panel
    /// is targeted.
    /// </summary>
    public float speedTest = 2f;

    /// <summary>
    /// CanPlaceBlockAt calls this on every placement check. The tooltip appears only in the frame
    /// in which the right mouse button went down, not on every check.
    /// </summary>
    public static void ToolTipTextOnClick(string str)
    {        
        EntityPlayerLocal primaryPlayer = GameManager.Instance.World.GetPrimaryPlayer();
        if (Input.GetMouseButtonDown(1))
        {
            GameManager.ShowTooltip(primaryPlayer, str);
        }
    }
    
    /// <summary>
    /// Reads the property named from the number, for example Door2OffSet for _doorNumber 2, and
    /// parses it as a Vector3. A missing property gives the zero vector, which leaves the door's
    /// end position equal to its start.
    /// </summary>
    public static Vector3 GetDoorOffSet(Block _block, int _doorNumber)
    {
        Vector3 result = new Vector3(0, 0, 0);
        if (_block.Properties.Values.ContainsKey("Door" + _doorNumber + "OffSet"))
        {
            result = StringParsers.ParseVector3(_block.Properties.Values["Door" + _doorNumber + "OffSet"]);
        }
        return result;
    }

    /// <summary>
    /// Same rule as GetDoorOffSet, using the ShaftDoor&lt;N&gt;OffSet property. For example,
    /// _doorNumber 1 reads ShaftDoor1OffSet.
    /// </summary>
    public static Vector3 GetShaftDoorOffSet(Block _block, int _doorNumber)
    {
        Vector3 result = new Vector3(0, 0, 0);
        if (_block.Properties.Values.ContainsKey("ShaftDoor" + _doorNumber + "OffSet"))
        {
            result = StringParsers.ParseVector3(_block.Properties.Values["ShaftDoor" + _doorNumber + "OffSet"]);
        }
        return result;
    }

    /// <summary>
    /// Sets the arrow indicators on every registered floor of the column at _blockPos. A floor is
    /// included only if its model is loaded and its block defines a matching pair of arrow names;
    /// all other floors are skipped. The column key is built the same way as in floors, for example
    /// 10_-5_floorsList for x 10, z -5.
    /// </summary>
    public static void TriggerAllArrows(WorldBase world, Vector3i _blockPos, bool goUp, bool turnOff)
    {
        string _floorsListKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";     
        if (floors.ContainsKey(_floorsListKey))
        {
            List<Vector3i> _floorBlockPositions = new List<Vector3i>();
            if (floors.TryGetValue(_floorsListKey, out _floorBlockPositions))
            {
                foreach (var vector3iBlockPosition in _floorBlockPositions.ToList())
                {
                    BlockEntityData _ebcd = world.ChunkClusters[0].GetBlockEntity(vector3iBlockPosition);
                    if (_ebcd != null && _ebcd.bHasTransform)
                    {
                        BlockValue _blockValue = world.GetBlock(vector3iBlockPosition);
                        Block _floorBlock = Block.list[_blockValue.type];
                        if (HasArrows(_floorBlock))
                        {
                            Arrows(_ebcd, _floorBlock, goUp, turnOff);
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Looks up the outside and inside up and down arrows by name under the block's model, keeping
    /// only those that carry an Animator. Each one goes into an up or down list and into a combined
    /// list. A missing arrow is simply left out, so a block with only inside arrows still works.
    /// </summary>
    public static void Arrows(BlockEntityData _ebcd, Block _block, bool goUp, bool turnOff)
    {      
        List<Animator> upArrows = new List<Animator>();
        List<Animator> downArrows = new List<Animator>();
        List<Animator> allArrows = new List<Animator>();
        
        Animator upArrowAnimator;

        Transform upArrow = FindTransformNamed(_ebcd, UpArrowTransformOutside(_block));
        if (upArrow != null)
        {
            upArrowAnimator = upArrow.gameObject.GetComponent<Animator>();
            if (upArrowAnimator != null)
            {
                upArrows.Add(upArrowAnimator);
                allArrows.Add(upArrowAnimator);
            }
        }
        
        Animator downArrowAnimator;
        Transform downArrow = FindTransformNamed(_ebcd, DownArrowTransformOutside(_block));
        if (downArrow != null)
        {
            downArrowAnimator = downArrow.gameObject.GetComponent<Animator>();
            if (downArrowAnimator != null)
            {
                downArrows.Add(downArrowAnimator);
                allArrows.Add(downArrowAnimator);
            }
        }

        Animator upArrowInsideAnimator;
        Transform upArrowInside = FindTransformNamed(_ebcd, UpArrowTransformInside(_block));
        if (upArrowInside != null)
        {
            upArrowInsideAnimator = upArrowInside.gameObject.GetComponent<Animator>();
            if (upArrowInsideAnimator != null)
            {
                upArrows.Add(upArrowInsideAnimator);
                allArrows.Add(upArrowInsideAnimator);
            }
        }
        
        Animator downArrowInsideAnimator;
        Transform downArrowInside = FindTransformNamed(_ebcd, DownArrowTransformInside(_block));
        if (downArrowInside != null)
        {
            downArrowInsideAnimator = downArrowInside.gameObject.GetComponent<Animator>();
            if (downArrowInsideAnimator != null)
            {
                downArrows.Add(downArrowInsideAnimator);
                allArrows.Add(downArrowInsideAnimator);
            }
        }
        
        // turnOff takes precedence: when it is true every found arrow gets arrowOn false and goUp
        // is ignored. Otherwise the arrows for the travel direction get true and the opposite ones
        // get false.
        if (turnOff)
        {
            if (allArrows.Count != 0)
            {
                foreach (var arrow in allArrows.ToList())
                {
                    arrow.SetBool("arrowOn", false);
                }
            }
        }
        else if (goUp)
        {
            if (upArrows.Count != 0)
            {
                foreach (var arrow in upArrows.ToList())
                {
                    arrow.SetBool("arrowOn", true);
                }
            }

            if (downArrows.Count != 0)
            {
                foreach (var arrow in downArrows.ToList())
                {
                    arrow.SetBool("arrowOn", false);
                }
            }
        }
        else
        {
            if (downArrows.Count != 0)
            {
                foreach (var arrow in downArrows.ToList())
                {
                    arrow.SetBool("arrowOn", true);
                }
            }

            if (upArrows.Count != 0)
            {
                foreach (var arrow in upArrows.ToList())
                {
                    arrow.SetBool("arrowOn", false);
                }
            }
        }
    }

    /// <summary>
    /// used to set and get the selected floorNumber
    /// </summary>
    /// <param name="_blockPos">block position of the ground floor</param>
    /// <param name="floorToSet">0 if used only for reading selectedFloor</param>
    /// <param name="getValue">true if getting selectedFloor</param>
    public static int GetSetSelectedFloor(Vector3i _blockPos, int floorToSet, bool getValue)
    {
        // Returns 0 if no helper can be fetched. OnBlockActivated also passes 0 with getValue
        // false to clear the selection after a panel press.
        int result = 0;
        World _world = GameManager.Instance.World;
        // The key is per column, for example 10_-5_helperScript for a block at x 10, z -5, so
        // every block stacked in that shaft reads and writes one shared selection.
        string _buttonKey =  _blockPos.x + "_" + _blockPos.z + "_helperScript";
        // On the first use for a column, the helper component is attached to the block's model
        // GameObject, or an existing one is reused, and then cached. If the model isn't loaded, a
        // helper is created with new instead.
        if(!helper.ContainsKey(_buttonKey))
        {
            BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
            if (_ebcd != null && _ebcd.bHasTransform)
            {
                if (!_ebcd.transform.gameObject.GetComponent<BlockMultiLevelElevatorHelper>())
                {
                    _ebcd.transform.gameObject.AddComponent<BlockMultiLevelElevatorHelper>();
                }
                helper.Add(_buttonKey, _ebcd.transform.gameObject.GetComponent<BlockMultiLevelElevatorHelper>());
            }
            else
            {
                helper.Add(_buttonKey, new BlockMultiLevelElevatorHelper());
            }
        }

        if (helper.ContainsKey(_buttonKey))
        {
            BlockMultiLevelElevatorHelper _helper = null;
            if(helper.TryGetValue(_buttonKey, out _helper))
            {
                // Writing stores floorToSet and echoes it back; reading returns the stored value.
                // The value is not range-checked, so 999 or a number above the floor count is kept
                // as is.
                if(!getValue)
                {
                    _helper.selectedFloor = floorToSet;
                    return floorToSet;
                }
                else
                {
                    return _helper.selectedFloor;
                }              
            }
        }

        return result;

    }

    /// <summary>
    /// Parses the property as a float, defaulting to 2.5 when the key is absent. If the key exists
    /// but the text doesn't parse, TryParse sets result to 0.
    /// </summary>
    public static float ElevatorDownSpeed(Block _block)
    {
        float result = 2.5f;
        if (_block.Properties.Values.ContainsKey("ElevatorDownSpeed"))
        {
            float.TryParse(_block.Properties.Values["ElevatorDownSpeed"], out result);
        }
        return result;
    }

    /// <summary>
    /// Uses the same parsing rule as ElevatorDownSpeed. This is the value assigned to upDownSpeed
    /// for trips in both directions in this class.
    /// </summary>
    public static float ElevatorUpSpeed(Block _block)
    {
        float result = 2.5f;
        if (_block.Properties.Values.ContainsKey("ElevatorUpSpeed"))
        {
            float.TryParse(_block.Properties.Values["ElevatorUpSpeed"], out result);
        }
        return result;
    }

    /// <summary>
    /// Default door speed is 0.75. The same TryParse rule applies: a present but unparsable value
    /// gives 0.
    /// </summary>
    public static float DoorSpeed(Block _block)
    {
        float result = 0.75f;
        if (_block.Properties.Values.ContainsKey("DoorSpeed"))
        {
            float.TryParse(_block.Properties.Values["DoorSpeed"], out result);
        }
        return result;
    }

    /// <summary>
    /// bool.TryParse accepts True or False in any letter case, and any other text gives false.
    /// RequiresPower and DebugSpeed below follow the same rule.
    /// </summary>
    public static bool ShowRaycastHitName(Block _block)
    {
        bool result = false;
        if (_block.Properties.Values.ContainsKey("ShowRaycastHitName"))
        {
            bool.TryParse(_block.Properties.Values["ShowRaycastHitName"], out result);
        }
        return result;
    }

    public static bool RequiresPower(Block _block)
    {
        bool result = false;
        if (_block.Properties.Values.ContainsKey("RequiresPower"))
        {
            bool.TryParse(_block.Properties.Values["RequiresPower"], out result);
        }
        return result;
    }

    public static bool DebugSpeed(Block _block)
    {
        bool result = false;
        if (_block.Properties.Values.ContainsKey("DebugSpeed"))
        {
            bool.TryParse(_block.Properties.Values["DebugSpeed"], out result);
        }
        return result;
    }
    
    /// <summary>
    /// Returns the raw property text, or an empty string when the key is absent. The other string
    /// getters in this class follow the same rule, and callers treat an empty string as not
    /// configured.
    /// </summary>
    public static string InsideButtonTransform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("InsideButtonTransform"))
        {
            result = _block.Properties.Values["InsideButtonTransform"];
        }
        return result;
    }
    
    public static string CallButtonTransform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("CallButtonTransform"))
        {
            result = _block.Properties.Values["CallButtonTransform"];
        }
        return result;
    }

    /// <summary>
    /// Returns true only when both inside names are set, or both outside names are set. An up arrow
    /// without its down partner on the same side does not count.
    /// </summary>
    public static bool HasArrows(Block _block)
    {
        bool result = false;
        if ((
            !string.IsNullOrEmpty(UpArrowTransformInside(_block)) &&
            !string.IsNullOrEmpty(DownArrowTransformInside(_block))
            ) ||
            (
            !string.IsNullOrEmpty(UpArrowTransformOutside(_block)) && 
            !string.IsNullOrEmpty(DownArrowTransformOutside(_block))
            )
            )
        {
            result = true;
        }
        return result;
    }

    public static string UpArrowTransformInside(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("UpArrowTransformInside"))
        {
            result = _block.Properties.Values["UpArrowTransformInside"];
        }
        return result;
    }
    
    public static string DownArrowTransformInside(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("DownArrowTransformInside"))
        {
            result = _block.Properties.Values["DownArrowTransformInside"];
        }
        return result;
    }

    public static string UpArrowTransformOutside(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("UpArrowTransformOutside"))
        {
            result = _block.Properties.Values["UpArrowTransformOutside"];
        }
        return result;
    }
    
    public static string DownArrowTransformOutside(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("DownArrowTransformOutside"))
        {
            result = _block.Properties.Values["DownArrowTransformOutside"];
        }
        return result;
    }

    /// <summary>
    /// This name appears in tooltips and prompts, for example Ground Floor Needs power when no
    /// GroundName property is set.
    /// </summary>
    public string GroundBlockName()
    {
        string result = "Ground Floor";
        if (Properties.Values.ContainsKey("GroundName"))
        {
            result = Properties.Values["GroundName"];
        }
        return result;
    }
    
    public static string ButtonClickSoundTransform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("ButtonClickSoundTransform"))
        {
            result = _block.Properties.Values["ButtonClickSoundTransform"];
        }
        return result;
    }

    public static string BellSoundTransform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("BellSoundTransform"))
        {
            result = _block.Properties.Values["BellSoundTransform"];
        }
        return result;
    }

    public static string MotorSoundTransform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("MotorSoundTransform"))
        {
            result = _block.Properties.Values["MotorSoundTransform"];
        }
        return result;
    }    
    
    public static string DoorSoundTransform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("DoorSoundTransform"))
        {
            result = _block.Properties.Values["DoorSoundTransform"];
        }
        return result;
    }    

    /// <summary>
    /// A non-empty Door1Transform that is found under the model is what gives the car doors during
    /// a trip. Door2Transform is only looked at after Door1 is found.
    /// </summary>
    public static string Door1Transform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("Door1Transform"))
        {
            result = _block.Properties.Values["Door1Transform"];
        }
        return result;
    }

  
    
    public static string Door2Transform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("Door2Transform"))
        {
            result = _block.Properties.Values["Door2Transform"];
        }
        return result;
    }

    /// <summary>
    /// If either shaft door name is set, a trip calls SetShaftDoorTransforms on the controller.
    /// </summary>
    public static string ShaftDoor1Transform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("ShaftDoor1Transform"))
        {
            result = _block.Properties.Values["ShaftDoor1Transform"];
        }
        return result;
    }

    public static string ShaftDoor2Transform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("ShaftDoor2Transform"))
        {
            result = _block.Properties.Values["ShaftDoor2Transform"];
        }
        return result;
    }


    /// <summary>
    /// Names the transform handed to the controller as liftPlatform, the one whose height is
    /// compared with floor heights.
    /// </summary>
    public static string TransformToMove(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("TransformToMove"))
        {
            result = _block.Properties.Values["TransformToMove"];
        }
        return result;
    }    
    
    /// <summary>
    /// Names the transform that carries the MultiLevelElevatorController component.
    /// </summary>
    public static string PlatformBaseTransform(Block _block)
    {
        string result = "";
        if (_block.Properties.Values.ContainsKey("PlatformBaseTransform"))
        {
            result = _block.Properties.Values["PlatformBaseTransform"];
        }
        return result;
    }

    /// <summary>
    /// Plays the AudioSource on the transform named by DoorSoundTransform under the block at
    /// _blockPos, or, with stop true, stops it if it is playing. It looks the block up in cluster 0
    /// and does nothing when the block has no loaded model.
    /// </summary>
    public static void PlayDoorSound(Vector3i _blockPos, bool stop)
    {
        World _world = GameManager.Instance.World;        
        BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
        if (_ebcd == null || !_ebcd.bHasTransform)
        {
            return;
        }

        {
            BlockValue _blockValue = _world.GetBlock(_blockPos);
            Block _floorBlock = Block.list[_blockValue.type];

            Transform doorSoundTransform = FindTransformNamed(_ebcd, DoorSoundTransform(_floorBlock));
           
            if (doorSoundTransform != null)
            {
                AudioSource _audioSource = doorSoundTransform.gameObject.GetComponent<AudioSource>();
                if (_audioSource != null)
                {
                    if (!stop)
                    {
                        _audioSource.Play();
                    }
                    else
                    {
                        if (_audioSource.isPlaying)
                        {
                            _audioSource.Stop();
                        }
                    }
                }

            }
        }
    }
    

    /// <summary>
    /// Plays the bell AudioSource of the block at _blockPos once. The lookup and the early return
    /// are the same as in PlayDoorSound.
    /// </summary>
    public static void PlayBell(Vector3i _blockPos)
    {
        World _world = GameManager.Instance.World;
        BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
        if (_ebcd == null || !_ebcd.bHasTransform)
        {
            return;
        }
        {
            BlockValue _blockValue = _world.GetBlock(_blockPos);
            Block _floorBlock = Block.list[_blockValue.type];

            Transform bellSoundTransform = FindTransformNamed(_ebcd, BellSoundTransform(_floorBlock));
            if (bellSoundTransform != null)
            {
                AudioSource _audioSource = bellSoundTransform.gameObject.GetComponent<AudioSource>();
                if (_audioSource != null)
                {
                    _audioSource.Play();
                }

            }

        }
    }
    
    /// <summary>
    /// Plays the click sound of the block at _blockPos. OnBlockActivated calls this when the call
    /// button is targeted.
    /// </summary>
    public static void ButtonClick(Vector3i _blockPos)
    {
        World _world = GameManager.Instance.World;
        BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
        if (_ebcd == null || !_ebcd.bHasTransform)
        {
            return;
        }

        {
            BlockValue _blockValue = _world.GetBlock(_blockPos);
            Block _floorBlock = Block.list[_blockValue.type];

            Transform buttonClickTransform = FindTransformNamed(_ebcd, ButtonClickSoundTransform(_floorBlock));
            if (buttonClickTransform != null)
            {
                AudioSource _audioSource = buttonClickTransform.gameObject.GetComponent<AudioSource>();
                if (_audioSource != null)
                {
                    _audioSource.Play();
                }

            }

        }
    }

    /// <summary>
    /// Classifies what the entity is looking at. It casts a ray from a camera under the entity's
    /// collider along that camera's forward direction, with no distance limit and against layer
    /// mask 1 &lt;&lt; 16 only. It returns Use Lift when no camera or collider is found, and No Hit
    /// when the ray misses or hits a transform with another name. A ground block missing either
    /// button name gives XML Error; otherwise the hit transform's name selects Use or Call
    /// Elevator.
    /// </summary>
    public static string LookRay(Block _block, BlockValue _blockValue, EntityAlive _entity)
    {
        
        //Player Entity
        Transform _entityTransform = _entity.transform;
        if (_entityTransform == null) DebugMsg("entityTransform is null");
        GameObject _entityGameObject = _entityTransform.gameObject;
        if (_entityGameObject == null) DebugMsg("entityGameObject null");
        Collider collider = _entityGameObject.GetComponent<Collider>();

        Camera _camera = collider.transform.GetComponentInChildren<Camera>();



        if (_camera == null || collider == null) return "Use Lift";        
        // The loop starts from the entity transform and keeps the last child that carries a
        // Camera, so with several cameras the deepest one in listing order is used.
        Transform _cameraTransform = _entityTransform;
        Transform[] _componentsInChildren = collider.transform.GetComponentsInChildren<Transform>();
        foreach (Transform _transform in _componentsInChildren)
        {
            if (_transform.GetComponent<Camera>())
            {
                _cameraTransform = _transform;
            }
        }
        int modelLayer = _entity.GetModelLayer();
        int _layers = (1 << 16);
        RaycastHit _hit;
        if (Physics.Raycast(_cameraTransform.position, _cameraTransform.TransformDirection(Vector3.forward), out _hit, float.PositiveInfinity, _layers))
        {
            if (ShowRaycastHitName(_block)) Debug.Log("Physics.Raycast, hit.transform.name: " + _hit.transform.name);
            DebugMsg("hit layer: " + _hit.transform.gameObject.layer);

            // Branches on the type of _blockValue's block, not of _block. A floor block that calls
            // this gets the floor rules.
            Type _type = Block.list[_blockValue.type].GetType();

            //Floors
            {
                if (_type == typeof(BlockMultiLevelElevatorFloor))
                {
                    // A floor block with no call button name treats any hit on the masked layer as
                    // a call.
                    if (string.IsNullOrEmpty(CallButtonTransform(_block)))
                    {
                        return "Call Elevator";
                    }
                    if(_hit.transform.name == CallButtonTransform(_block))
                    {
                        return "Call Elevator";
                    }
					return "No Hit";
                }                
            }
            //Ground Floors
            {
                if (_type == typeof(BlockMultiLevelElevatorGround))
                {
                    // A ground block needs both names, because it offers both the inside panel and
                    // a call button.
                    if (string.IsNullOrEmpty(CallButtonTransform(_block)) ||
                        string.IsNullOrEmpty(InsideButtonTransform(_block)))
                    {
                        Debug.Log("Error: Both buttons must be defined in xml for the control floor");
                        return "XML Error";
                    }
                    if (_hit.transform.name == InsideButtonTransform(_block))
                    {
                        return "Use";
                    }
                    if(_hit.transform.name == CallButtonTransform(_block))
                    {
                        return "Call Elevator";
                    }
					return "No Hit";
                }
            }
        }
        return "No Hit";
    }
    
    /// <summary>
    /// Equal heights count as up. Both callers cancel or reject equal-height trips before direction
    /// matters.
    /// </summary>
    public static bool GoingUp(float _startPosY, float _endPosY)
    {
        if(_startPosY <= _endPosY)
        {
            return true;
        }
        return false;

    }

    /// <summary>
    /// Builds a floor number of up to three keypad digits. The buffer clears when all three slots
    /// are full or when keyResetDelay (2) seconds have passed since the last press; then the new
    /// digit fills the first empty slot. For example, 1 then 2 within two seconds returns 12, a
    /// third key 5 returns 125, and a fourth key starts over with that digit alone. Three presses
    /// of 9 return 999, which GetActivationText shows as the ground floor.
    /// </summary>
    int SetNumbers(int _buttonNum)
    {
        // && binds tighter than ||, so this reads as all three slots set, or the timeout passed.
        // With the initial default keyResetTime, the very first press also clears the buffer.
        if (!string.IsNullOrEmpty(num1) && !string.IsNullOrEmpty(num2) && !string.IsNullOrEmpty(num3) || DateTime.Now > keyResetTime)
        {
            num1 = "";
            num2 = "";
            num3 = "";
            nums = "";
        }
        if (string.IsNullOrEmpty(num1))
        {
            num1 = _buttonNum.ToString();
        }
        else
        {
            if (string.IsNullOrEmpty(num2))
            {
                num2 = _buttonNum.ToString();
            }
            else
            {
                if (string.IsNullOrEmpty(num3))
                {
                    num3 = _buttonNum.ToString();
                }
            }
        }
        nums = num1 + num2 + num3;
        // A leading zero disappears in parsing: 0 then 7 gives 07, which returns 7.
        int result = 0;
        bool _parse = Int32.TryParse(nums, out result);
        keyResetTime = DateTime.Now.AddSeconds(keyResetDelay);
        return result;
    }

    /// <summary>
    /// Polled from GetActivationText while the inside panel is targeted. Input.GetKeyUp is true
    /// only in the frame a key is released, so each release adds one digit and writes the new
    /// number to the column's selection. R shows the count of registered floors in the column,
    /// which includes the ground block itself.
    /// </summary>
    public void GetKeyPress(BlockMultiLevelElevatorGround _groundBlock, Vector3i _blockPos)
    {
        if (Input.GetKeyUp(KeyCode.R))
        {
            ToolTipText("There are " + FloorCount(_blockPos) + " floors");
        }

        int targetFloorNumber;

        if (Input.GetKeyUp(KeyCode.Keypad1))
        {
            targetFloorNumber = SetNumbers(1);
            GetSetSelectedFloor(_blockPos,targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad2))
        {
            targetFloorNumber = SetNumbers(2);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad3))
        {
            targetFloorNumber = SetNumbers(3);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad4))
        {
            targetFloorNumber = SetNumbers(4);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad5))
        {
            targetFloorNumber = SetNumbers(5);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad6))
        {
            targetFloorNumber = SetNumbers(6);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad7))
        {
            targetFloorNumber = SetNumbers(7);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad8))
        {
            targetFloorNumber = SetNumbers(8);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad9))
        {
            targetFloorNumber = SetNumbers(9);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }

        if (Input.GetKeyUp(KeyCode.Keypad0))
        {
            targetFloorNumber = SetNumbers(0);
            GetSetSelectedFloor(_blockPos, targetFloorNumber, false);
        }
    }


    /// <summary>
    /// Handles a press on the ground block. It sets up the controller, checks power, then works out
    /// start and end positions for the panel (Use) or the call button (Call Elevator) and starts
    /// doors, motor and arrows. It returns false when the model isn't loaded or power is refused,
    /// and true otherwise, including when nothing moves.
    /// </summary>
    public override bool OnBlockActivated (int _indexInBlockActivationCommands, WorldBase _world, int _cIdx, Vector3i _blockPos, BlockValue _blockValue, EntityAlive _player)
    {
        // LookRay is run again at each check below, and each run casts a new ray.
        if (LookRay(this, _blockValue, _player) == "Call Elevator")
        {
            ButtonClick(_blockPos);
        }

        BlockEntityData _ebcd = _world.ChunkClusters[_cIdx].GetBlockEntity(_blockPos);
        if (_ebcd != null && _ebcd.bHasTransform)
        {
            Transform _liftBaseTransform = FindTransformNamed(_ebcd, PlatformBaseTransform(this));
            if (_liftBaseTransform != null)
            {
                // A controller is added to the platform base only when the field is null and the
                // base has none. The field is then read back from this block's base.
                if (elevatorController == null && !_liftBaseTransform.gameObject.GetComponent<MultiLevelElevatorController>())
                {
                    _liftBaseTransform.gameObject.AddComponent<MultiLevelElevatorController>();
                }
            }

            elevatorController = _liftBaseTransform != null ? _liftBaseTransform.gameObject.GetComponent<MultiLevelElevatorController>() : null;

        }
        else
        {
            return false;
        }
        if (elevatorController == null)
        {
            DebugMsg("OnBlockActivated: elevatorController NULL");
            return true;
        }
        else
        {
            DebugMsg("OnBlockActivated: elevatorController FOUND");

            DebugMsg("OnBlockActivated: Ground transform: " + _ebcd.transform.localPosition);

            // While a trip is in progress, new requests from this block are refused.
            if (elevatorController.moveElevator)
            {
                ToolTipText("Elevator in use");
                return true;
            }
            Transform _liftTransform = FindTransformNamed(_ebcd, TransformToMove(this));
            if (_liftTransform != null && elevatorController != null)
            {
                DebugMsg("OnBlockActivated: liftPlatform found"); 
                
                
                // Points the shared controller at this ground block, its lift and its entity data
                // before any trip values are written.
                elevatorController.liftPlatform = _liftTransform;
                elevatorController.blockMultiLevelElevatorGround = this;
                elevatorController.groundBlockPos = _blockPos;
                elevatorController.groundBlockValue = _blockValue;
                elevatorController.ebcd = _ebcd;

                bool _go = false;

                //Ground can get targetFloor simply with getting the selectedFloor value from the button helper 
                int targetFloorNumber = GetSetSelectedFloor(_blockPos, 0, true);
                bool _myLandProtected = _world.IsMyLandProtectedBlock(_blockPos, _world.GetGameManager().GetPersistentLocalPlayer(), false);

                // When power is required but missing, any selection other than 999 is refused. For
                // 999, the trip is allowed only if the position is inside the local player's own
                // land claim, and the player is told Using BackUp Power. For example,
                // RequiresPower true, no power and selection 3 show Ground Floor Needs power and
                // return false.
                if (RequiresPower(this) && !isBlockPoweredUp(_blockPos, _cIdx))
                {
                    if (targetFloorNumber != 999)
                    {
                        //Lift Requires Power and This Is a Call Lift Button (Not The Control Panel)

                        ToolTipText(GroundBlockName() + " Needs power");
                        return false;
                    }
                    else
                    {
                        if(!_myLandProtected)
                        {
                            //Lift Requires Power and This Is The Control Panel, But They Are Not On Their Own Land Claim

                            ToolTipText(GroundBlockName() + " Needs power");
                            return false;
                        }
                        else
                        {
                            //Lift Requires Power and This Is The Control Panel, and They Are On Their Land Claim And Can Use Backup Power

                            ToolTipText("Using BackUp Power");
                        }
                    }

                }

                if (LookRay(this, _blockValue, _player) == "Use")
                {
                    if (targetFloorNumber == 999)
                    {
                        // Compares the platform and block heights as exact floats. When they
                        // differ, the platform is sent back to this ground block's position.
                        if (!(elevatorController.liftPlatform.position.y == _ebcd.transform.position.y))
                        {
                            //Control Panel Button Used And Elevator Is Not At Control Panel Level
                            _go = true;                          

                            elevatorController.startPos = _liftTransform.position;
                            elevatorController.endPos = _ebcd.transform.position;
                            elevatorController.targetPos3i = _blockPos;

                            elevatorController.upDownSpeed = ElevatorUpSpeed(this);
                        }
                    }
                    else
                    {
                        // A numbered selection: TargetVector3i maps it to the n-th lowest
                        // registered floor in the column. For example, 2 with floors at y 20, 30
                        // and 40 gives the block at y 30.
                        _go = true;                        
                        elevatorController.startPos = _ebcd.transform.position;

                        Vector3 targetVector3 = new Vector3();

                        //targetVector3i stores the blockPosition of the target floor
                        Vector3i targetVector3i = TargetVector3i(targetFloorNumber, _blockPos.x, _blockPos.z, false);

                        // The zero Vector3i is TargetVector3i's not-found result. A target that
                        // isn't found or isn't loaded leaves targetVector3 at zero, which cancels
                        // the trip just below.
                        if (targetVector3i != new Vector3i())
                        {

                            BlockEntityData _targetEbcd = _world.ChunkClusters[_cIdx].GetBlockEntity(targetVector3i);
                            if (_targetEbcd != null && _targetEbcd.bHasTransform)
                            {
                                //FOUND TARGET FLOOR

                                targetVector3 = _targetEbcd.transform.position;
                                elevatorController.targetPos3i = targetVector3i;
                            }
                        }

                        if (targetVector3 == new Vector3())
                        {
                            _go = false;
                            DebugMsg("TargetVector3 for selectedFloor returned default");                            
                        }

                        // Overrides the startPos set above, so the trip starts where the platform
                        // actually is. The end keeps the platform's x and z and takes only the
                        // target's y.
                        elevatorController.startPos = _liftTransform.position;
                        elevatorController.endPos = new Vector3(elevatorController.liftPlatform.position.x, targetVector3.y, elevatorController.liftPlatform.position.z);

                        if (DebugSpeed(this))
                        {
                            elevatorController.upDownSpeed = speedTest;
                        }
                        else
                        {
                            elevatorController.upDownSpeed = ElevatorUpSpeed(this);
                        }
                    }
                    // After any panel press the selection and the digit buffer are cleared,
                    // whether or not a trip was set up.
                    GetSetSelectedFloor(_blockPos, 0, false);
                    num1 = "";
                    num2 = "";
                    num3 = "";
                    nums = "";
                }

                if (LookRay(this, _blockValue, _player) == "Call Elevator")
                {
                    // The call button brings the platform to this block's height unless it is
                    // already there.
                    if (!(elevatorController.liftPlatform.position.y == _ebcd.transform.position.y))
                    {
                        DebugMsg("Ground button _blockPos: " + _blockPos);
                        _go = true;
                        elevatorController.startPos = elevatorController.liftPlatform.position;
                        elevatorController.endPos = _ebcd.transform.position;
                        elevatorController.targetPos3i = _blockPos;
                        elevatorController.upDownSpeed = ElevatorUpSpeed(this);
                    }
                    else
                    ToolTipText("Elevator is already at this floor");
                }
                // Any request whose start and end are at the same height is cancelled here, with a
                // tooltip if a button was targeted.
                if (elevatorController.startPos.y == elevatorController.endPos.y)
                {
                    if (LookRay(this, _blockValue, _player) == "Use" || LookRay(this, _blockValue, _player) == "Call Elevator")
                    {
                        ToolTipText("Elevator is already at that floor");
                    }
                    _go = false;
                }

                // startPos3i records the floor block the platform is leaving. It is this block
                // when the heights match; otherwise it is the column floor whose y matches the
                // platform's y. It is kept unchanged while the controller is already moving.
                if (elevatorController.liftPlatform.position.y == _ebcd.transform.position.y)
                {
                    elevatorController.startPos3i = _blockPos;
                }
                else
                {
                    if (!elevatorController.moveElevator)
                    {
                        //If the elevator is still coming to the called floor dont jump to TargetVector3i because it will return nothing.
                        //(moveElevator is still false during the falling delay time of the elevator so if the player activates the button while the elevator is waiting it won't open the platform door)
                        elevatorController.startPos3i = TargetVector3i(elevatorController.liftPlatform.position.y, _blockPos.x, _blockPos.z, true);
                    }
                    else
                    {
                        DebugMsg("startPos3i was left untouched");
                    }
                }

                // _go is true only when a distinct end height was found in one of the branches
                // above.
                if (_go)
                {
                    bool _goingup = GoingUp(elevatorController.startPos.y, elevatorController.endPos.y);
                    if (_goingup)
                    {
                        ToolTipText("Going Up");
                    }
                    else
                    {
                        ToolTipText("Going Down");
                    }


                    // When the car door is found, only doorStartTime and closeDoors are set here,
                    // and this method does not start the movement. Without doors, the block below
                    // starts the motor, sets moveElevator and lights the arrows at once.
                    if (!string.IsNullOrEmpty(Door1Transform(this)))
                    {
                        Transform _liftDoorsTransform = FindTransformNamed(_ebcd, Door1Transform(this));
                        if (_liftDoorsTransform != null)
                        {
                            elevatorController.hasDoors = !string.IsNullOrEmpty(Door1Transform(this));
                            elevatorController.twoDoors = !string.IsNullOrEmpty(Door2Transform(this));

                            elevatorController.doorSpeed = DoorSpeed(this);
                            elevatorController.leftDoorTransform = _liftDoorsTransform;
                            if (!string.IsNullOrEmpty(Door2Transform(this)))
                            {
                                Transform _liftDoors2Transform = FindTransformNamed(_ebcd, Door2Transform(this));
                                if (_liftDoors2Transform != null)
                                {
                                    elevatorController.rightDoorTransform = _liftDoors2Transform;
                                } 
                            }
                            elevatorController.doorStartTime = Time.time;
                            elevatorController.closeDoors = true;
                        }
                    }

                    if (!elevatorController.closeDoors)
                    {
                        elevatorController.startTime = Time.time;
                        elevatorController.moveElevator = true;
                        StartMotorSound(_ebcd);
                        TriggerAllArrows(_world, _blockPos, _goingup, false);
                    }

                    // Passes the departure floor from startPos3i, together with false, to the
                    // controller. twoShaftDoors follows whether ShaftDoor2Transform is named.
                    if(!string.IsNullOrEmpty(ShaftDoor1Transform(this)) || !string.IsNullOrEmpty(ShaftDoor2Transform(this)))
                    {
                        elevatorController.twoShaftDoors = !string.IsNullOrEmpty(ShaftDoor2Transform(this));
                        elevatorController.SetShaftDoorTransforms(elevatorController.startPos3i, false);                        
                    }                    
                }


            }
        }
        return true;
    }

    /// <summary>
    /// Stores the motor AudioSource on the controller and plays it unless it is already playing.
    /// Nothing happens when the transform isn't found. It uses elevatorController without a null
    /// check, and both callers check it first.
    /// </summary>
    public void StartMotorSound(BlockEntityData _ebcd)
    {
        Transform motorSoundTransform = FindTransformNamed(_ebcd, MotorSoundTransform(this));
        if (motorSoundTransform == null)
        {
            return;
        }
        else
        {
            elevatorController.motorSound = motorSoundTransform.gameObject.GetComponent<AudioSource>();
            if (elevatorController.motorSound != null)
            {
                if (!elevatorController.motorSound.isPlaying)
                {
                    elevatorController.motorSound.Play();
                }
            }
        }
    }

    /// <summary>
    /// Searches the block model, root included, for the first GameObject whose name equals _name
    /// exactly. GetComponentsInChildren without an argument skips inactive objects. Returns null
    /// when nothing matches.
    /// </summary>
    public static Transform FindTransformNamed(BlockEntityData _ebcd, string _name)
    {
        Transform[] _componentsInChildren = _ebcd.transform.GetComponentsInChildren<Transform>();
        foreach (Transform _transform in _componentsInChildren)
        {
            if (_transform.gameObject.name == _name)
            {
                DebugMsg("FindTransformNamed match found: " + _transform.gameObject.name);
                return _transform;
            }
        }
        return null;
    }

    /// <summary>
    /// Destroys the column's cached helper component, if one is stored, using the same x_z key as
    /// GetSetSelectedFloor.
    /// </summary>
    public static void DestroyHelperScript(Vector3i _blockPos)
    {
        string _helperName = _blockPos.x + "_" + _blockPos.z + "_helperScript";

        if (helper.ContainsKey(_helperName))
        {
            BlockMultiLevelElevatorHelper _helper = null;
            if (helper.TryGetValue(_helperName, out _helper))
            {
                if (_helper != null)
                {
                    UnityEngine.Object.Destroy(_helper);
                }
            }
        }
    }

    public override void OnBlockUnloaded(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
        // Only the main block of a multiblock tears down the controller and helper; child cells
        // pass straight to the base class.
        if (!_blockValue.ischild)
        {
            // This block's own controller, not the elevatorController field, which holds whichever
            // elevator of this type was used last.
            BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
            Transform _liftBaseTransform = _ebcd != null && _ebcd.bHasTransform ? FindTransformNamed(_ebcd, PlatformBaseTransform(this)) : null;
            MultiLevelElevatorController _elevatorController = _liftBaseTransform != null ? _liftBaseTransform.gameObject.GetComponent<MultiLevelElevatorController>() : null;
            if (_elevatorController != null)
            {
                // The component is disabled first because Destroy takes effect only at the end of
                // the frame. Disabling stops its updates in the meantime.
                _elevatorController.enabled = false;
                UnityEngine.Object.Destroy(_elevatorController);
            }
            DestroyHelperScript(_blockPos);
        }
        base.OnBlockUnloaded(_world, _clrIdx, _blockPos, _blockValue);
    }

    /// <summary>
    /// Runs when the block's model is ready. It places the shaft doors, registers the block in its
    /// column's floor list, makes sure the platform base has a controller and gives that controller
    /// this block's door positions, and records the column's ground position.
    /// </summary>
    public override void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, int _cIdx, BlockValue _blockValue, BlockEntityData _ebcd)
    {
        base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _cIdx, _blockValue, _ebcd);

        if (!string.IsNullOrEmpty(ShaftDoor1Transform(this)))
        {           
            Transform leftShaftDoor = FindTransformNamed(_ebcd, ShaftDoor1Transform(this));
            if (leftShaftDoor != null)
            {
                // Start and end are taken from the model's current local position. If
                // MultiLevelElevatorController.IsAtThisFloor returns false for this block's meta,
                // the door is moved to the end position right away.
                leftShaftStartPos = leftShaftDoor.localPosition;
                leftShaftEndPos = leftShaftDoor.localPosition + GetShaftDoorOffSet(this, 1);

                if (!MultiLevelElevatorController.IsAtThisFloor(_blockValue.meta))
                {
                    leftShaftDoor.localPosition = leftShaftDoor.localPosition + GetShaftDoorOffSet(this, 1);
                }
            }
        }
        
        if (!string.IsNullOrEmpty(ShaftDoor2Transform(this)))
        {            
            Transform rightShaftDoor = FindTransformNamed(_ebcd, ShaftDoor2Transform(this));
            if (rightShaftDoor != null)
            {
                rightShaftStartPos = rightShaftDoor.localPosition;
                rightShaftEndPos = rightShaftDoor.localPosition + GetShaftDoorOffSet(this, 2);

                if (!MultiLevelElevatorController.IsAtThisFloor(_blockValue.meta))
                {
                    rightShaftDoor.localPosition = rightShaftDoor.localPosition + GetShaftDoorOffSet(this, 2);
                }

            }
        }

        //FLOORS
        string _floorsListKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";
        
        // A block is registered once per height: an existing entry with the same y blocks a new
        // one, so reloading a chunk does not duplicate the floor. For example, a column with
        // floors at y 20 and 40 gets 30 added, and reloading y 30 later adds nothing.
        if (!floors.ContainsKey(_floorsListKey))
        {
            floors.Add(_floorsListKey, new List<Vector3i>());
        }
        if (floors.ContainsKey(_floorsListKey))
        {
            List<Vector3i> _vector3iPositions = new List<Vector3i>();
            if (floors.TryGetValue(_floorsListKey, out _vector3iPositions))
            {                
                bool _noMatch = true;
                foreach (var vector3iBlockPos in _vector3iPositions.ToArray())
                {   
                    DebugMsg("new foreach");
                    if (vector3iBlockPos.y == _blockPos.y)
                    {                        
                        _noMatch = false;
                        break;
                    }

                }
                if(_noMatch)
                {                    
                    _vector3iPositions.Add(_blockPos);
                }
            }
        }

        //CONTROL PANELS
        if (_ebcd != null && _ebcd.bHasTransform)
        {
            Transform _liftBaseTransform = FindTransformNamed(_ebcd, PlatformBaseTransform(this));
            if (_liftBaseTransform != null)
            {
                // CheckForceBellow runs only when a controller is newly added to this base, not on
                // later loads where the component already exists.
                if (!_liftBaseTransform.gameObject.GetComponent<MultiLevelElevatorController>())
                {
                    _liftBaseTransform.gameObject.AddComponent<MultiLevelElevatorController>();
                    CheckForceBellow(_blockPos);
                }                
            }
            elevatorController = _liftBaseTransform != null ? _liftBaseTransform.gameObject.GetComponent<MultiLevelElevatorController>() : null;
        }
        else
        {
            base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _cIdx, _blockValue, _ebcd);
            return;
        }
        
        if (elevatorController != null)
        {
            elevatorController.blockMultiLevelElevatorGround = this;
            elevatorController.groundBlockPos = _blockPos;
            elevatorController.groundBlockValue = _blockValue;

            // The door start positions are the doors' current local positions, and the end
            // positions add the Door1OffSet and Door2OffSet properties. Door2 is only set when
            // Door1 is named.
            if (!string.IsNullOrEmpty(Door1Transform(this)))
            {
                Transform _liftdoorTransform = FindTransformNamed(_ebcd, Door1Transform(this));
                if (_liftdoorTransform != null)
                {
                    elevatorController.leftDoorTransform = _liftdoorTransform;
                    elevatorController.leftStartPos = new Vector3(_liftdoorTransform.localPosition.x, _liftdoorTransform.localPosition.y, _liftdoorTransform.localPosition.z);
                    elevatorController.leftEndPos = _liftdoorTransform.localPosition + GetDoorOffSet(this, 1);
                }

                if (!string.IsNullOrEmpty(Door2Transform(this)))
                {
                    Transform _liftdoor2Transform = FindTransformNamed(_ebcd, Door2Transform(this));
                    if (_liftdoor2Transform != null)
                    {
                        elevatorController.rightStartPos = new Vector3(_liftdoor2Transform.localPosition.x, _liftdoor2Transform.localPosition.y, _liftdoor2Transform.localPosition.z);
                        elevatorController.rightEndPos = _liftdoor2Transform.localPosition + GetDoorOffSet(this, 2);
                        elevatorController.rightDoorTransform = _liftdoor2Transform;
                    }
                }
            }       

            // Each column keeps one ground position. If the key is already present, the stored
            // position stays as is and only debug output follows.
            string _groundFloorKey = _blockPos.x + "_" + _blockPos.z + "_Ground";

            if (!groundFloors.ContainsKey(_groundFloorKey))
            {
                try
                {
                    groundFloors.Add(_groundFloorKey, _blockPos);
                }
                catch (ArgumentException)
                {
                    DebugMsg("An element with Key " + _groundFloorKey + " already exists.");
                }

                Vector3i _vector3iPosition = new Vector3i();
                if (groundFloors.TryGetValue(_groundFloorKey, out _vector3iPosition))
                {
                    DebugMsg("Ground Floor For: " + _groundFloorKey + " Saved Floor Vector3i: " + _vector3iPosition);
                    DebugMsg("Ground pos: " + _blockPos);
                }
            }
            else
            {
                DebugMsg("Key already in Dictionary");
                Vector3i _vector3iPosition = new Vector3i();
                if (groundFloors.TryGetValue(_groundFloorKey, out _vector3iPosition))
                {
                    DebugMsg("Key already in Dictionary For: " + _groundFloorKey + "Saved Floor Vector3i: " + _vector3iPosition);
                }
            }

        }
        else
        {
            base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _cIdx, _blockValue, _ebcd);
        }
    }

    /// <summary>
    /// End position is start plus the offset, for example start (0,0,0) with ShaftDoor1OffSet
    /// (1,0,0) gives (1,0,0).
    /// </summary>
    public static Vector3 ShaftDoorEndPos(Vector3 _startPos, Block _block, int doorNum)
    {
        return _startPos + GetShaftDoorOffSet(_block, doorNum);
    }

    /// <summary>
    /// Runs while the player focuses the block and builds the prompt from LookRay. On the panel it
    /// polls the debug speed keys and keypad digits, then describes the selection: 0 gives Select a
    /// Floor, 1 up to FloorCount gives Goto Floor n, 999 gives Goto plus the ground name, and
    /// anything else gives Floor n not found. For example, with 3 registered floors a selection of
    /// 5 shows Floor 5 not found.
    /// </summary>
    public override string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        string result = "";
        if (LookRay(this, _blockValue, _entityFocusing) == "XML Error")
        {
            return "Error: Missing button transform in xml";
        }
        if (LookRay(this, _blockValue, _entityFocusing) == "Use")
        {
            // Speed tuning is active only with DebugSpeed set and a controller known to this block
            // type; each key release changes speedTest by 0.1.
            if (DebugSpeed(this) && elevatorController != null)
            {
                if (Input.GetKeyUp(KeyCode.KeypadMinus))
                {
                    speedTest -= 0.1f;
                    Debug.Log("speed adjusted: " + speedTest);
                }
                if (Input.GetKeyUp(KeyCode.KeypadPlus))
                {
                    speedTest += 0.1f;
                    Debug.Log("speed adjusted: " + speedTest);
                }
                if (Input.GetKeyUp(KeyCode.KeypadEnter))
                {
                    Debug.Log("speedTest: " + speedTest);
                }
            }

            GetKeyPress(this, _blockPos);

            int targetFloorNumber = GetSetSelectedFloor(_blockPos, 0, true);
            if (targetFloorNumber == 0)
            {
                result = "Select a Floor";
            }
            else
            {
                // FloorCount includes the ground block, because it registers itself in the same
                // list.
                if (targetFloorNumber <= FloorCount(_blockPos))
                {
                    result = "Goto Floor " + targetFloorNumber;
                }
                else
                {
                    if (targetFloorNumber == 999)
                    {
                        result = "Goto " + GroundBlockName();
                    }
                    else
                        result = "Floor " + targetFloorNumber + " not found";
                }
            }
        }
        // On the call button the prompt is Floor n when the platform is at this block's height,
        // otherwise Call Elevator (n), with n from GetFloorNumber. The short form needs the shared
        // controller to have a platform.
        if (LookRay(this, _blockValue, _entityFocusing) == "Call Elevator")
        {
            if (elevatorController != null)
            {
                if (elevatorController.liftPlatform != null)
                {
                    BlockEntityData _ebcd = _world.ChunkClusters[_clrIdx].GetBlockEntity(_blockPos);
                    if (_ebcd != null && _ebcd.bHasTransform)
                    {
                        if (elevatorController.liftPlatform.position.y == _ebcd.transform.position.y)
                        {
                            result = "Floor " + GetFloorNumber(_blockPos);
                            return result;
                        }
                    }
                }
            }
            result = LookRay(this, _blockValue, _entityFocusing) + " (" + GetFloorNumber(_blockPos) + ")";
        }
        return result;
    }

    /// <summary>
    /// Returns the number of positions registered for the column, or 0 when the column has no list
    /// yet.
    /// </summary>
    public static int FloorCount(Vector3i _blockPos)
    {
        string _floorsListKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";
        if (floors.ContainsKey(_floorsListKey))
        {
            List<Vector3i> _floorBlockPositions = new List<Vector3i>();
            if (floors.TryGetValue(_floorsListKey, out _floorBlockPositions))
            {
                return _floorBlockPositions.Count;
            }
        }
        return 0;
    }

    /// <summary>
    /// Every block of this type offers the same single take command, whatever part of it is
    /// focused.
    /// </summary>
    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return activationCommands;
    }
    private BlockActivationCommand[] activationCommands = new BlockActivationCommand[]
    {
        new BlockActivationCommand("take", "hand", true)
    };

    /// <summary>
    /// Sets the meta bit with value 2 on the main block when placed and sends the change with
    /// SetBlockRPC. This is the bit SetAllFalseIsAtThisFloor clears. For example, meta 0 becomes 2
    /// and meta 1 becomes 3.
    /// </summary>
    public override void OnBlockAdded(WorldBase world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        base.OnBlockAdded(world, _chunk, _blockPos, _blockValue);

        if (_blockValue.ischild)
        {
            return;
        }
        

        _blockValue.meta = (byte)(_blockValue.meta | 2);
        world.SetBlockRPC(_blockPos, _blockValue);
    }

    /// <summary>
    /// Returns true only when a tile entity exists at the position and reports IsPowered. The tile
    /// entity is cast directly to TileEntityPowered.
    /// </summary>
    public static bool isBlockPoweredUp(Vector3i _blockPos, int _clrIdx)
    {
        World _world = GameManager.Instance.World;
        TileEntityPowered _tileEntityPowered = (TileEntityPowered)_world.GetTileEntity(_clrIdx, _blockPos);
        if (_tileEntityPowered != null)
        {
            if (_tileEntityPowered.IsPowered)
            {
                DebugMsg("Block Power Is On");
                return true;
            }
        }
        DebugMsg("Block Power Is Off");
        return false;
    }

/// <summary>
/// Applies when this ground block's meta says the platform is not at this floor, yet the platform
/// sits at ground height. It then moves the platform to a lower or equal floor in the column whose
/// meta says the platform is there. Only the y changes, and the first loaded match in list order
/// wins.
/// </summary>
private void CheckForceBellow(Vector3i _blockPos)
    {
        DebugMsg("CheckForceBellow");
        World _world = GameManager.Instance.World;
        if (!MultiLevelElevatorController.IsAtThisFloor(_world.GetBlock(_blockPos).meta))
        {
            DebugMsg("IsAtThisFloor false (ground)");
            BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
            if (_ebcd != null && _ebcd.bHasTransform)
            {
                DebugMsg("got ebcd (ground)");
                Transform _liftPlatform = FindTransformNamed(_ebcd, TransformToMove(this));
                if (_liftPlatform != null)
                {
                    DebugMsg("got liftPlatform (ground)");
                    if (_liftPlatform.position.y == _ebcd.transform.position.y)
                    {
                        string _floorsListKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";
                        if (floors.ContainsKey(_floorsListKey))
                        {
                            DebugMsg("floors.ContainsKey true");
                            List<Vector3i> _vector3iPositions = new List<Vector3i>();
                            if (floors.TryGetValue(_floorsListKey, out _vector3iPositions))
                            {
                                DebugMsg("got list, creating array");
                                Vector3i[] _vector3iPositionsArray = _vector3iPositions.ToArray();
                                // The list is copied to an array before looping. The comparison
                                // uses <=, so a floor registered at the ground's own height also
                                // qualifies.
                                foreach (var floorPos in _vector3iPositionsArray)
                                {
                                    DebugMsg("new foreach");
                                    //force going down
                                    if(floorPos.y <= _blockPos.y)
                                    {
                                        DebugMsg("floor is lower than ground (array)");

                                        BlockValue blockValue = _world.GetBlock(floorPos);

                                        if (MultiLevelElevatorController.IsAtThisFloor(blockValue.meta))
                                        {
                                            DebugMsg("Found Floor To Force Bellow Ground (array)");
                                            BlockEntityData _floorEbcd = _world.ChunkClusters[0].GetBlockEntity(floorPos);
                                            if (_floorEbcd != null && _floorEbcd.bHasTransform)
                                            {
                                                DebugMsg("Forcing position (array)");
                                                _liftPlatform.position = new Vector3(_liftPlatform.position.x, _floorEbcd.transform.position.y, _liftPlatform.position.z);
                                                return;
                                            }
                                        }
                                        

                                    }

                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the 1-based position of this block's height among the column's floors sorted by y.
    /// For example, floors at y 20, 30 and 40 make the block at 30 floor 2. Returns 0 when the
    /// model isn't loaded or the height isn't registered.
    /// </summary>
    public static int GetFloorNumber(Vector3i _blockPos)
    {
        World _world = GameManager.Instance.World;
        BlockValue _blockValue = _world.GetBlock(_blockPos);
        BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(_blockPos);
        if (_ebcd != null && _ebcd.bHasTransform)
        {
            string _floorsListKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";
            if (floors.ContainsKey(_floorsListKey))
            {
                List<Vector3i> _vector3iPositions = new List<Vector3i>();
                if (floors.TryGetValue(_floorsListKey, out _vector3iPositions))
                {
                    IOrderedEnumerable<Vector3i> orderedVector3i = _vector3iPositions.OrderBy(v => v.y);
                    var array = orderedVector3i.ToArray();
                    foreach (var _v3i in array)
                    {
                        if (_v3i.y == _blockPos.y)
                        {
                            return Array.IndexOf(array, _v3i) + 1;
                        }
                    }
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Clears the floor bit on every other floor in the column and sends each change. Floors of the
    /// floor type also have their shaft doors set to the stored end positions. Child cells are
    /// skipped, and the floor at _blockPos's own height is left untouched.
    /// </summary>
    public static void SetAllFalseIsAtThisFloor(Vector3i _blockPos)
    {
        World _world = GameManager.Instance.World;

        //loop thru this floors isAtFloorList positions and set false
        string _floorsListKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";
        if (floors.ContainsKey(_floorsListKey))
        {
            List<Vector3i> _vector3iPositions = new List<Vector3i>();
            if (floors.TryGetValue(_floorsListKey, out _vector3iPositions))
            {
                //loop results in list will be ordered with lowest at the first index 0, but lets order it to be sure
                IOrderedEnumerable<Vector3i> orderedVector3i = _vector3iPositions.OrderBy(v => v.y);
                var array = orderedVector3i.ToArray();
                foreach (var vector3IFloor in array)
                {
                    if (vector3IFloor.y != _blockPos.y)
                    {
                        BlockValue _blockValue = _world.GetBlock(vector3IFloor);
                        if (!_blockValue.ischild)
                        {
                            // & -3 clears only the bit with value 2, for example meta 3 becomes 1
                            // and meta 2 becomes 0.
                            _blockValue.meta = (byte)(_blockValue.meta & -3);
                            _world.SetBlockRPC(vector3IFloor, _blockValue);

                            Block _floorBlock = Block.list[_blockValue.type];
                            if (_floorBlock != null)
                            {
                                BlockMultiLevelElevatorFloor _multiLevelFloorBlock = _floorBlock as BlockMultiLevelElevatorFloor;
                                if (_multiLevelFloorBlock != null)
                                {
                                    BlockEntityData _ebcd = _world.ChunkClusters[0].GetBlockEntity(vector3IFloor);
                                    if (_ebcd != null && _ebcd.bHasTransform)
                                    {
                                        if (!string.IsNullOrEmpty(ShaftDoor1Transform(_floorBlock)))
                                        {
                                            Transform shaftDoor = FindTransformNamed(_ebcd, ShaftDoor1Transform(_floorBlock));
                                            if (shaftDoor != null)
                                            {
                                                // leftShaftEndPos and rightShaftEndPos are read from
                                                // the floor's Block instance, so all floors of one
                                                // type share the same stored end positions.
                                                shaftDoor.localPosition = _multiLevelFloorBlock.leftShaftEndPos;
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(ShaftDoor2Transform(_floorBlock)))
                                        {
                                            Transform shaftDoor = FindTransformNamed(_ebcd, ShaftDoor2Transform(_floorBlock));
                                            if (shaftDoor != null)
                                            {
                                                shaftDoor.localPosition = _multiLevelFloorBlock.rightShaftEndPos;
                                            }
                                        }
                                    }             
                                }
                            }               
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finds a floor block in the column among the floors sorted by y, either by 1-based floor
    /// number (useY false) or by height (useY true). Returns the zero Vector3i when nothing
    /// matches. A column seen for the first time gets an empty list added.
    /// </summary>
    public static Vector3i TargetVector3i(float targetFloorNumber, int _blockPosX, int _blockPosZ, bool useY)
    {
        Vector3i resultVector3i = new Vector3i();

        string _floorsListKey = _blockPosX + "_" + _blockPosZ + "_floorsList";
        if (!floors.ContainsKey(_floorsListKey))
        {
            floors.Add(_floorsListKey, new List<Vector3i>());
        }
        if (floors.ContainsKey(_floorsListKey))
        {
            List<Vector3i> _floorBlockPositions = new List<Vector3i>();
            if (floors.TryGetValue(_floorsListKey, out _floorBlockPositions))
            {
                IOrderedEnumerable<Vector3i> orderedVector3i = _floorBlockPositions.OrderBy(v => v.y);
                var array = orderedVector3i.ToArray();             
     
                foreach (var _v3i in array)
                {
                    // By number, the match is the index plus 1 in the sorted array. For example, 3
                    // with floors at y 20, 30 and 40 gives the one at 40, and 4 gives the zero
                    // result.
                    if(!useY)
                    {
                        int elementNumber;
                        elementNumber = Array.IndexOf(array, _v3i);
                        if (targetFloorNumber == elementNumber + 1)
                        {
                            resultVector3i = _v3i;
                        }
                    }
                    else
                    {
                        // By height, a floor matches if either its model's world y or its block y
                        // equals the value exactly. The loop does not stop at a match, so the
                        // highest matching floor wins.
                        BlockEntityData _ebcd = GameManager.Instance.World.ChunkClusters[0].GetBlockEntity(_v3i);
                        if (_ebcd != null && _ebcd.bHasTransform)
                        {
                            DebugMsg("targetFloorNumber: " + targetFloorNumber);
                            DebugMsg("targetYvalue: " + _ebcd.transform.position.y);
                            if (targetFloorNumber == _ebcd.transform.position.y)
                            {
                                resultVector3i = _v3i;
                                DebugMsg("FOUND TARGET BY Y VALUE");
                            }
                        }

                        if (targetFloorNumber == _v3i.y)
                        {
                            resultVector3i = _v3i;
                        }
                    }
                }
            }
        }
        return resultVector3i;
    }

    /// <summary>
    /// Enforces the placement rules: the floor limit for the column, one ground block per column,
    /// no trader areas, the height limits and no overlap with solid blocks.
    /// </summary>
    public override bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, bool _bOmitCollideCheck)
    {
        string _groundFloorKey = _blockPos.x + "_" + _blockPos.z + "_Ground";

        bool _posIsOpen = true;
        // MaxFloorCount 0 means no limit. Otherwise placement fails once the column already holds
        // that many entries, for example a maximum of 4 with 4 registered.
        if (BlockMultiLevelElevatorFloor.MaxFloorCount(this) != 0 && BlockMultiLevelElevatorFloor.MaxFloorCount(this) <= FloorCount(_blockPos))
        {
            _posIsOpen = false;
            ToolTipTextOnClick("Max Floor Count Reached");
        }
        if (groundFloors.ContainsKey(_groundFloorKey))
        {
            ToolTipTextOnClick("Only 1 " + GroundBlockName() + " Is Allowed For Each Elevator Position");              
        }
        // Because && binds tighter than ||, edit mode skips the floor-limit, one-ground and
        // trader-area checks but not the height limits. The block must be at y 253 or lower, and a
        // multiblock's top must stay below 254; for example, height 3 at y 251 gives 254 and is
        // refused.
        return _blockPos.y <= 253 && ((GameManager.Instance.IsEditMode() || (_posIsOpen == true && !groundFloors.ContainsKey(_groundFloorKey)) && !((World)_world).IsWithinTraderArea(_blockPos)) && (!Block.list[_blockValue.type].isMultiBlock || _blockPos.y + Block.list[_blockValue.type].multiBlockPos.dim.y < 254)) && (GameManager.Instance.IsEditMode() || _bOmitCollideCheck || !this.overlapsWithOtherBlock(_world, _clrIdx, _blockPos, _blockValue));
    }

    /// <summary>
    /// Checks the single cell, or each multiblock cell rotated by the placement rotation. Any
    /// non-zero block type that is neither ground cover nor liquid counts as an overlap.
    /// </summary>
    private bool overlapsWithOtherBlock(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
        if (!this.isMultiBlock)
        {
            int type = _world.GetBlock(_clrIdx, _blockPos).type;
            return type != 0 && !Block.list[type].blockMaterial.IsGroundCover && !Block.list[type].blockMaterial.IsLiquid;
        }
        byte rotation = _blockValue.rotation;
        for (int index = this.multiBlockPos.Length - 1; index >= 0; --index)
        {
            int type = _world.GetBlock(_clrIdx, _blockPos + this.multiBlockPos.Get(index, _blockValue.type, rotation)).type;
            if (type != 0 && !Block.list[type].blockMaterial.IsGroundCover && !Block.list[type].blockMaterial.IsLiquid)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Shows str to the primary local player as a tooltip.
    /// </summary>
    private void ToolTipText(string str)
    {
        EntityPlayerLocal primaryPlayer = GameManager.Instance.World.GetPrimaryPlayer();
        DateTime tooltipTimer = new DateTime();
        if (DateTime.Now > tooltipTimer)
        {
            GameManager.ShowTooltip(primaryPlayer, str);
            tooltipTimer = DateTime.Now.AddSeconds(3);
        }
    }

    /// <summary>
    /// Logs only while the local debug flag is true, which turns on the trace messages throughout
    /// this class.
    /// </summary>
    public static void DebugMsg(string msg)
    {
        bool debug = false;
        if(debug)
        {
            Debug.Log(msg);
        }
        
    }

    /// <summary>
    /// Digit slots for SetNumbers. As instance fields of the block type they are shared by every
    /// ground block of this type, and OnBlockActivated clears them after a panel press.
    /// </summary>
    public string num1 = "";
    public string num2 = "";
    public string num3 = "";

    public string nums = "";

    /// <summary>
    /// Time after which the next digit starts a new number. Each press pushes it keyResetDelay
    /// seconds ahead.
    /// </summary>
    private DateTime keyResetTime = new DateTime();
    private int keyResetDelay = 2;

    /// <summary>
    /// Maps a column key x_z_Ground to that column's ground block position. It is filled on model
    /// load, cleared on removal, and used by CanPlaceBlockAt to allow one ground block per column.
    /// </summary>
    public static Dictionary<string, Vector3i> groundFloors = new Dictionary<string, Vector3i>();
    /// <summary>
    /// Maps a column key x_z_floorsList to every registered floor position in that column,
    /// including the ground block. The list keeps insertion order, so readers that need floor order
    /// sort it by y.
    /// </summary>
    public static Dictionary<string, List<Vector3i>> floors = new Dictionary<string, List<Vector3i>>();
    /// <summary>
    /// Maps a column key x_z_helperScript to the component holding that column's keypad selection.
    /// </summary>
    public static Dictionary<string, BlockMultiLevelElevatorHelper> helper = new Dictionary<string, BlockMultiLevelElevatorHelper>();

    /// <summary>
    /// Sends the platform to callFloor_ebcd's height for a call from another floor, using this
    /// ground block's controller, lift and door settings. noPowerRequired bypasses the power check.
    /// Returns false when power is refused or the platform is already at that height, and true
    /// otherwise.
    /// </summary>
    public bool CallButtonActivated(WorldBase _world, int _cIdx, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData callFloor_ebcd, bool noPowerRequired)
    {
        BlockEntityData _ebcd = _world.ChunkClusters[_cIdx].GetBlockEntity(_blockPos);
        if (_ebcd != null && _ebcd.bHasTransform)
        {
            Transform _liftBaseTransform = FindTransformNamed(_ebcd, PlatformBaseTransform(this));
            if (_liftBaseTransform != null)
            {
                if (elevatorController == null && !_liftBaseTransform.gameObject.GetComponent<MultiLevelElevatorController>())
                {
                    _liftBaseTransform.gameObject.AddComponent<MultiLevelElevatorController>();
                }
            }

            elevatorController = _liftBaseTransform != null ? _liftBaseTransform.gameObject.GetComponent<MultiLevelElevatorController>() : null;

        }
        if (elevatorController == null)
        {
            DebugMsg("BlockActivated: elevatorController NULL");
            return true;
        }
        else
        {
            DebugMsg("BlockActivated: elevatorController FOUND");
            if (elevatorController.moveElevator)
            {
                ToolTipText("Elevator in use");
                return true;
            }
            Transform _liftTransform = FindTransformNamed(_ebcd, TransformToMove(this));
            if (_liftTransform != null && elevatorController != null)
            {
                elevatorController.liftPlatform = _liftTransform;
                elevatorController.blockMultiLevelElevatorGround = this;
                elevatorController.groundBlockPos = _blockPos;
                elevatorController.groundBlockValue = _blockValue;
                elevatorController.ebcd = _ebcd;

                bool _go = false;

                if (RequiresPower(this) && !isBlockPoweredUp(_blockPos, _cIdx) && !noPowerRequired)
                {
                    ToolTipText(GroundBlockName() + " Needs power");
                    return false;
                }
                // The heights are compared as exact floats. A match ends the call here, so the
                // branch below always runs when this check fails.
                if (elevatorController.liftPlatform.position.y == callFloor_ebcd.transform.position.y)
                {
                    ToolTipText("Elevator is already at that floor");
                    return false;
                }
                if (!(elevatorController.liftPlatform.position.y == callFloor_ebcd.transform.position.y))
                {
                    _go = true;
                    elevatorController.startPos = elevatorController.liftPlatform.position;
                    elevatorController.endPos = callFloor_ebcd.transform.position;
                    elevatorController.upDownSpeed = ElevatorUpSpeed(this);
                    // targetPos3i is the column floor found by the calling floor's world height.
                    elevatorController.targetPos3i = TargetVector3i(callFloor_ebcd.transform.position.y, _blockPos.x, _blockPos.z, true);


                    if (!elevatorController.moveElevator)
                    {
                        //If the elevator is still coming to the called floor dont jump to TargetVector3i because it will return nothing. 
                        //(moveElevator is still false during the falling delay time of the elevator so if the player activates the button while the elevator is waiting it won't open the platform door)
                        elevatorController.startPos3i = TargetVector3i(elevatorController.liftPlatform.position.y, _blockPos.x, _blockPos.z, true);
                        // When the platform's height matches no registered floor, the ground block
                        // is taken as the departure floor.
                        if (elevatorController.startPos3i == default(Vector3i))
                        {
                            elevatorController.startPos3i = _blockPos;
                        }
                    }
                    else
                    {
                        DebugMsg("startPos3i was left untouched");
                    }
                }
                if (elevatorController.startPos.y == elevatorController.endPos.y)
                {
                    ToolTipText("Elevator is already at that floor");
                }


                if (_go)
                {
                    bool _goingup = GoingUp(elevatorController.startPos.y, elevatorController.endPos.y);
                    if (_goingup)
                    {
                        ToolTipText("Going Up");
                    }
                    else
                    {
                        ToolTipText("Going Down");
                    }



                    // When the car door is found, the trip is left to the door sequence through
                    // closeDoors. Otherwise a vehicle riding the car gets its own start, end and
                    // start time, and then the motor, moveElevator and arrows start at once.
                    if (!string.IsNullOrEmpty(Door1Transform(this)))
                    {
                        Transform _liftDoorsTransform = FindTransformNamed(_ebcd, Door1Transform(this));
                        if (_liftDoorsTransform != null)
                        {
                            elevatorController.hasDoors = !string.IsNullOrEmpty(Door1Transform(this));
                            elevatorController.twoDoors = !string.IsNullOrEmpty(Door2Transform(this));

                            elevatorController.doorSpeed = DoorSpeed(this);
                            elevatorController.leftDoorTransform = _liftDoorsTransform;
                            if (!string.IsNullOrEmpty(Door2Transform(this)))
                            {
                                Transform _liftDoors2Transform = FindTransformNamed(_ebcd, Door2Transform(this));
                                if (_liftDoors2Transform != null)
                                {
                                    elevatorController.rightDoorTransform = _liftDoors2Transform;
                                }
                            }
                            elevatorController.doorStartTime = Time.time;
                            elevatorController.closeDoors = true;
                        }
                    }
                    else
                    {
                        //no doors transform defined in xml so send vehicle entity up and start elevator moving
                        if (elevatorController.vehicleEntity != null)
                        {
                            elevatorController.vehicleStartPos = elevatorController.vehicleEntity.transform.position;

                            // With no car doors, a vehicle riding the car is moved with it by the
                            // trip's height change plus 3.5 units upward. Example: a 12-unit trip
                            // lifts it 15.5, and a 12-unit trip down lowers it 8.5.
                            float distance = elevatorController.endPos.y - elevatorController.startPos.y;
                            elevatorController.vehicleEndPos = new Vector3(elevatorController.vehicleEntity.transform.position.x, elevatorController.vehicleEntity.transform.position.y + distance + 3.5f, elevatorController.vehicleEntity.transform.position.z);
                            elevatorController.vehicleStartTime = Time.time;
                        }

                        elevatorController.startTime = Time.time;
                        elevatorController.moveElevator = true;
                        StartMotorSound(_ebcd);
                        TriggerAllArrows(_world, _blockPos, _goingup, false);
                    }

                    if (!string.IsNullOrEmpty(ShaftDoor1Transform(this)) || !string.IsNullOrEmpty(ShaftDoor2Transform(this)))
                    {
                        elevatorController.twoShaftDoors = !string.IsNullOrEmpty(ShaftDoor2Transform(this));
                        elevatorController.SetShaftDoorTransforms(elevatorController.startPos3i, false);
                    }


                }
            }
        }
        return true;
    }

    /// <summary>
    /// For a main block, removes the column's ground entry and this position from the floor list.
    /// For child cells as well, it then clears the floor bit on every other floor in the column
    /// before the base removal runs.
    /// </summary>
    public override void OnBlockRemoved(WorldBase world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {

        if (!_blockValue.ischild)
        {
            string _groundFloorKey = _blockPos.x + "_" + _blockPos.z + "_Ground";
            if (groundFloors.ContainsKey(_groundFloorKey))
            {
                groundFloors.Remove(_groundFloorKey);
            }
            

            string _floorsListKey = _blockPos.x + "_" + _blockPos.z + "_floorsList";
            if (floors.ContainsKey(_floorsListKey))
            {
                List<Vector3i> _vector3iPositions = new List<Vector3i>();
                if (floors.TryGetValue(_floorsListKey, out _vector3iPositions))
                {
                    foreach (var vector3iBlockPos in _vector3iPositions.ToList())
                    {
                        if (vector3iBlockPos == _blockPos)
                        {
                            _vector3iPositions.Remove(vector3iBlockPos);
                        }
                    }                    
                }
            }
        }
        SetAllFalseIsAtThisFloor(_blockPos);
        base.OnBlockRemoved(world, _chunk, _blockPos, _blockValue);
    }
}
