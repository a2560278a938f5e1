/*
 * Drives one elevator's moving parts on each physics step: cage doors, the lift platform, and the
 * shaft doors on the floor it reaches. Other code sets the public positions, speeds and
 * transforms, then raises a flag; FixedUpdate runs the matching routine each step until that
 * routine clears its flag. The usual chain is closeDoors, then moveElevator once the left door is
 * shut, then openDoors on arrival, which in turn raises openShaftDoors when the floor block names
 * shaft door transforms. Every motion is a Lerp from a start time and a speed, and arrival also
 * moves the at-this-floor bit (value 2) in block metadata from the start block to the target
 * block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MultiLevelElevatorController : MonoBehaviour
{
    public BlockEntityData ebcd;
    /// <summary>
    /// Read once when the component is instantiated, so every method here works against whatever
    /// world was current at that moment.
    /// </summary>
    private WorldBase worldBase = GameManager.Instance.World;
    public BlockMultiLevelElevatorGround blockMultiLevelElevatorGround;
    /// <summary>
    /// World-space platform positions for the current trip; MoveToFloor lerps between them and
    /// CloseDoors compares their y values to decide the arrow direction.
    /// </summary>
    public Vector3 startPos;
    public Vector3 endPos;
    public bool moveElevator = false;
    float journeyLength;
    /// <summary>
    /// Set by CloseDoors when the cage doors finish shutting; MoveToFloor measures elapsed travel
    /// from it, and upDownSpeed is in world units per second.
    /// </summary>
    public float startTime;
    public float upDownSpeed;
    public Transform liftPlatform;
    public Vector3i groundBlockPos;
    public BlockValue groundBlockValue;
    public AudioSource motorSound;
    public int selectedFloor;
    public Vector3 vehicleStartPos;
    public Vector3 vehicleEndPos;
    float vehicleJourneyLength;
    public float vehicleStartTime;
    public float vehicleUpDownSpeed; 
    bool openDoors = false;
    float doorJourneyLength;
    public float doorStartTime;
    public float doorSpeed;
    public bool closeDoors = false;
    public bool hasDoors = false;
    public bool twoDoors = false;
    /// <summary>
    /// Block coordinates of the departure and destination floor blocks; UpdatePostionData clears
    /// the at-this-floor bit on the first and sets it on the second.
    /// </summary>
    public Vector3i targetPos3i;
    public Vector3i startPos3i;

    // Doors on the shaft 
    public bool hasShaftDoors = false;
    public bool twoShaftDoors = false;
    public bool closeShaftDoors = false;
    public bool openShaftDoors = false;
    public float shaftDoorSpeed;
    public float shaftDoorStartTime;
    float shaftDoorJourneyLength;
    public Transform leftShaftDoorTransform;
    public Transform rightShaftDoorTransform;
    /// <summary>
    /// Local positions for the shaft doors: Start is the open pose and End the closed pose, as
    /// OpenShaftDoors lerps End to Start; SetShaftDoorTransforms overwrites them from the floor
    /// block.
    /// </summary>
    public Vector3 leftShaftStartPos;
    public Vector3 leftShaftEndPos;
    public Vector3 rightShaftStartPos;
    public Vector3 rightShaftEndPos;
    float shaftDoorStartX;
    float shaftDoorStartZ;
    float shaftDoorEndX;
    float shaftDoorEndZ;

    // Doors on the lift 
    public Transform leftDoorTransform;
    public Transform rightDoorTransform;
    /// <summary>
    /// Same convention for the cage doors: Start is open, End is closed.
    /// </summary>
    public Vector3 leftStartPos;
    public Vector3 leftEndPos;
    public Vector3 rightStartPos;
    public Vector3 rightEndPos;
    private Transform vehicleParentTransform;
    private BlockMultiLevelElevatorFloor targetFloorBlock;
    public bool playerOnLift = false;
    public bool containsVehicle = false;
    public Entity vehicleEntity = null;

    public static List<Vector3> shaftDoorStartPositions = new List<Vector3>();
    public static List<Vector3> shaftDoorEndPositions = new List<Vector3>();

    /// <summary>
    /// Looks up the ground or floor block at _blockPos, copies its shaft door poses, finds its door
    /// transforms by name and, when the left door exists, starts an open or close slide from now. A
    /// default position, or a block without a transform, leaves the flags untouched.
    /// </summary>
    public void SetShaftDoorTransforms(Vector3i _blockPos, bool _openDoor)
    {
        
        bool found = false;
        if(_blockPos != default(Vector3i))
        {
            var targetBlock = worldBase.GetBlock(_blockPos);
            var targetBlockClass = Block.list[targetBlock.type];
            var testGround = Block.list[targetBlock.type].GetType();
            // GetType equality matches only these exact classes, not subclasses; a block of any
            // other class leaves the previous shaft poses in place.
            if(testGround == typeof(BlockMultiLevelElevatorGround))
            {
                var groundBlock = targetBlockClass as BlockMultiLevelElevatorGround;
                if(groundBlock != null)
                {
                    leftShaftStartPos = groundBlock.leftShaftStartPos;
                    leftShaftEndPos = groundBlock.leftShaftEndPos;
                    rightShaftStartPos = groundBlock.rightShaftStartPos;
                    rightShaftEndPos = groundBlock.rightShaftEndPos;
                }

            }
            var testFloor = Block.list[targetBlock.type].GetType();
            if(testFloor == typeof(BlockMultiLevelElevatorFloor))
            {
                var floorBlock = targetBlockClass as BlockMultiLevelElevatorFloor;
                if(floorBlock != null)
                {
                    leftShaftStartPos = floorBlock.leftShaftStartPos;
                    leftShaftEndPos = floorBlock.leftShaftEndPos;
                    rightShaftStartPos = floorBlock.rightShaftStartPos;
                    rightShaftEndPos = floorBlock.rightShaftEndPos;
                }
            }
            // Block entities are read from chunk cluster 0 only.
            BlockEntityData targetEntityData = worldBase.ChunkClusters[0].GetBlockEntity(_blockPos);
            if (targetEntityData != null && targetEntityData.bHasTransform)
            {
                // The transform name comes from the block class; finding the left door alone is
                // enough to start the slide.
                leftShaftDoorTransform = BlockMultiLevelElevatorGround.FindTransformNamed(targetEntityData, BlockMultiLevelElevatorGround.ShaftDoor1Transform(targetBlockClass));
                if (leftShaftDoorTransform != null)
                {
                    found = true;
                }
                rightShaftDoorTransform = BlockMultiLevelElevatorGround.FindTransformNamed(targetEntityData,BlockMultiLevelElevatorGround.ShaftDoor2Transform(targetBlockClass));
                // The slide is driven by the left door, so the right door counts only beside it.
                if (leftShaftDoorTransform != null && rightShaftDoorTransform != null)
                {
                    found = true;
                }
            }
        }

        if (found == true)
        {
            // Shaft doors reuse the cage door speed, and the start time is the current time so the
            // Lerp begins at fraction 0.
            shaftDoorSpeed = doorSpeed;
            shaftDoorStartTime = Time.time;
            if(_openDoor == true)
            {
                openShaftDoors = true;
            }
            else
            {
                closeShaftDoors = true;
            }
            
        }
    }

    /// <summary>
    /// Slides the shaft doors from open to closed pose, run once per physics step by FixedUpdate
    /// while closeShaftDoors is set.
    /// </summary>
    public void CloseShaftDoors()
    {
        shaftDoorJourneyLength = Vector3.Distance(leftShaftEndPos, leftShaftStartPos);
        // Example: a 1.2 unit slide at speed 0.6 gives fraction 0.5 after 1 s and reaches 1 after
        // 2 s; Lerp clamps anything beyond 1.
        float distCovered = (Time.time - shaftDoorStartTime) * shaftDoorSpeed;
        float fracJourney = distCovered / shaftDoorJourneyLength;

        leftShaftDoorTransform.localPosition = Vector3.Lerp(leftShaftStartPos, leftShaftEndPos, fracJourney); 
        if (twoShaftDoors == true)
        {
            rightShaftDoorTransform.localPosition = Vector3.Lerp(rightShaftStartPos, rightShaftEndPos, fracJourney);
        }
        // Completion is judged on the left door alone; Unity's Vector3 equality is approximate, so
        // the clamped Lerp result at fraction 1 matches the end pose.
        if (leftShaftDoorTransform.localPosition == leftShaftEndPos)
        {
            shaftDoorStartTime = Time.time;
            closeShaftDoors = false;
        }
    }

    /// <summary>
    /// Mirror of CloseShaftDoors, sliding from closed pose back to open pose; started by OpenDoors
    /// when the lift arrives.
    /// </summary>
    public void OpenShaftDoors()
    {
        shaftDoorJourneyLength = Vector3.Distance(leftShaftStartPos, leftShaftEndPos);
        float distCovered = (Time.time - shaftDoorStartTime) * shaftDoorSpeed;
        float fracJourney = distCovered / shaftDoorJourneyLength;
        leftShaftDoorTransform.localPosition = Vector3.Lerp(leftShaftEndPos, leftShaftStartPos, fracJourney);

        if (twoShaftDoors == true)
        {
            rightShaftDoorTransform.localPosition = Vector3.Lerp(rightShaftEndPos, rightShaftStartPos, fracJourney);
        }
        if (leftShaftDoorTransform.localPosition == leftShaftStartPos)
        {
            shaftDoorStartTime = Time.time;
            openShaftDoors = false;
        }
    }

    /// <summary>
    /// Tests the bit with value 2 in block metadata, which UpdatePostionData sets on the floor the
    /// lift has reached. Example: meta 6 gives true, meta 5 gives false.
    /// </summary>
    public static bool IsAtThisFloor(byte _metadata)
    {
        return (_metadata & 2) != 0;
    }
    
    /// <summary>
    /// Each physics step runs every routine whose flag is set, and each routine clears its own flag
    /// when its motion ends. MoveToFloor runs before CloseDoors, so a lift released by CloseDoors
    /// starts moving on the next step.
    /// </summary>
    private void FixedUpdate()
    {
        if (moveElevator == true)
        {
            MoveToFloor();
        }
        if (closeDoors == true)
        {
            CloseDoors();
        }
        if (openDoors == true)
        {
            OpenDoors();
        }
        if (closeShaftDoors == true)
        {
            CloseShaftDoors();
        }
        if (openShaftDoors == true)
        {
            OpenShaftDoors();
        }
    }

    /// <summary>
    /// Slides the cage doors shut, then hands over to MoveToFloor by setting moveElevator and a
    /// fresh startTime.
    /// </summary>
    public void CloseDoors()
    {
        doorJourneyLength = Vector3.Distance(leftEndPos, leftStartPos);
        float distCovered = (Time.time - doorStartTime) * doorSpeed;
        float fracJourney = distCovered / doorJourneyLength;
        // Runs only while the left door is still at its open pose, so the start-of-close sound and
        // direction arrows fire at the beginning of the slide rather than every step.
        if (leftDoorTransform.localPosition == leftStartPos)
        {
            BlockMultiLevelElevatorGround.PlayDoorSound(groundBlockPos, false);
            bool goingUp = BlockMultiLevelElevatorGround.GoingUp(startPos.y, endPos.y);
            BlockMultiLevelElevatorGround.TriggerAllArrows(worldBase, groundBlockPos, goingUp, false);
           
        }
        leftDoorTransform.localPosition = Vector3.Lerp(leftStartPos, leftEndPos, fracJourney);
        if (twoDoors == true)
        {
            rightDoorTransform.localPosition = Vector3.Lerp(rightStartPos, rightEndPos, fracJourney);
        }
        // Once shut, travel timing starts from this step, the motor sound starts if a ground block
        // is set, and closeDoors is cleared so MoveToFloor's guard lets the platform move.
        if (leftDoorTransform.localPosition == leftEndPos)
        {
            startTime = Time.time;
            moveElevator = true;    // lift can start moving now the doors are closed
            if (blockMultiLevelElevatorGround != null)
            {
                blockMultiLevelElevatorGround.StartMotorSound(ebcd);
            }
            BlockMultiLevelElevatorGround.PlayDoorSound(groundBlockPos, true);
            closeDoors = false;
        }
    }

    /// <summary>
    /// Slides the cage doors open after arrival; at the start of the slide it also looks for shaft
    /// doors on the floor the platform is at.
    /// </summary>
    public void OpenDoors()
    {
        doorJourneyLength = Vector3.Distance(leftStartPos, leftEndPos);
        float distCovered = (Time.time - doorStartTime) * doorSpeed;
        float fracJourney = distCovered / doorJourneyLength;
        if (leftDoorTransform.localPosition == leftEndPos)
        {
            BlockMultiLevelElevatorGround.PlayDoorSound(groundBlockPos, false);
            // The block position used here is derived from the platform's current y together with
            // the ground block's x and z.
            var targetPos = BlockMultiLevelElevatorGround.TargetVector3i(liftPlatform.position.y, groundBlockPos.x, groundBlockPos.z, true);
            var targetBlock = worldBase.GetBlock(targetPos);
            var targetBlockClass = Block.list[targetBlock.type];
            // Shaft doors are started only when the block class names at least one shaft door
            // transform.
            if (!string.IsNullOrEmpty(BlockMultiLevelElevatorGround.ShaftDoor1Transform(targetBlockClass)) || !string.IsNullOrEmpty(BlockMultiLevelElevatorGround.ShaftDoor2Transform(targetBlockClass)))
            {
                SetShaftDoorTransforms(targetPos, true);
            }
        }
        leftDoorTransform.localPosition = Vector3.Lerp(leftEndPos, leftStartPos, fracJourney);
        if (twoDoors == true)
        {
            rightDoorTransform.localPosition = Vector3.Lerp(rightEndPos, rightStartPos, fracJourney);
        }
        // Fully open: plays the door sound and the bell, then clears openDoors.
        if (leftDoorTransform.localPosition == leftStartPos)
        {
            BlockMultiLevelElevatorGround.PlayDoorSound(groundBlockPos, true);
            BlockMultiLevelElevatorGround.PlayBell(groundBlockPos);
            openDoors = false;
        }
    }

    /// <summary>
    /// Moves the platform along a straight world-space line from startPos to endPos at upDownSpeed,
    /// and on arrival stops the motor, opens the doors and updates the floor markers.
    /// </summary>
    public void MoveToFloor()
    {
        // While cage doors are still closing, the step is skipped so the platform never moves with
        // doors ajar.
        if (hasDoors == true && closeDoors == true)
        {
            // do not run lift
        }
        else
        {
            journeyLength = Vector3.Distance(endPos, startPos);
            float distCovered = (Time.time - startTime) * upDownSpeed;
            // Example: startPos y 10, endPos y 16, upDownSpeed 2 gives a 6 unit trip; after 1.5 s
            // the fraction is 0.5 and y is 13, and after 3 s the clamped fraction 1 puts y at 16.
            float fracJourney = distCovered / journeyLength;

            liftPlatform.position = Vector3.Lerp(startPos, endPos, fracJourney);

            if (vehicleEntity != null && containsVehicle == true)
            {
                 vehicleUpDownSpeed = upDownSpeed + .75f;
                vehicleJourneyLength = Vector3.Distance(vehicleEndPos, vehicleStartPos);
                float vehicleDistCovered = (Time.time - vehicleStartTime) * vehicleUpDownSpeed;
                float vehicleFracJourney = vehicleDistCovered / vehicleJourneyLength;
            }

            // TargetReached compares the y values within a small tolerance, since the platform's y
            // read back may differ from endPos by rounding. It also rewrites the floor metadata as a
            // side effect.
            if (TargetReached(endPos, liftPlatform.position) == true)
            {
                if (motorSound != null)
                {
                    if (motorSound.isPlaying == true)
                    {
                        motorSound.Stop();
                    }
                }
                // OpenDoors then runs later in this same FixedUpdate call, because its flag is
                // checked after moveElevator.
                if (hasDoors == true)
                {
                    doorStartTime = Time.time;
                    openDoors = true;
                }
                var targetPos = BlockMultiLevelElevatorGround.TargetVector3i(liftPlatform.position.y, groundBlockPos.x, groundBlockPos.z, true);
                if (targetPos != default(Vector3i))
                {
                    BlockEntityData blockEntity = worldBase.ChunkClusters[0].GetBlockEntity(targetPos);
                    if (blockEntity != null && blockEntity.bHasTransform)
                    {
                        var targetBlock = worldBase.GetBlock(targetPos);

                        var targetBlockClass = Block.list[targetBlock.type];

                    }
                }
                // On arrival the arrows at the ground block get both flags true, whereas
                // CloseDoors passes the travel direction and false.
                BlockMultiLevelElevatorGround.TriggerAllArrows(worldBase, groundBlockPos, true, true);
                // Clearing the flag stops further MoveToFloor calls, which keeps TargetReached,
                // and its metadata rewrite, to one call per arrival.
                moveElevator = false;
            }
        }
    }


    /// <summary>
    /// Moves the at-this-floor marker: clears bit value 2 on the start block and sets it on the
    /// target block, each only when the block is exactly a ground or floor elevator block, and each
    /// sent through SetBlockRPC.
    /// </summary>
    public void UpdatePostionData()
    {
        BlockMultiLevelElevatorGround.DebugMsg("UpdatePostionData"); 
        BlockMultiLevelElevatorGround.DebugMsg($"startPos3i: {startPos3i}");
        BlockMultiLevelElevatorGround.DebugMsg($"targetPos3i: {targetPos3i}");
        var startBlock = worldBase.GetBlock(startPos3i);
        var startBlockClass = Block.list[startBlock.type];
        var startType = Block.list[startBlock.type].GetType();
        BlockMultiLevelElevatorGround.DebugMsg("Start block name: " + startBlockClass.GetLocalizedBlockName());
        BlockMultiLevelElevatorGround.DebugMsg($"start block Type: {startType}");
        if (startType == typeof(BlockMultiLevelElevatorGround) || startType == typeof(BlockMultiLevelElevatorFloor))
        {
            // Masking with -3 clears only the bit with value 2; example: meta 7 becomes 5, meta 5
            // stays 5.
            startBlock.meta = (byte)(startBlock.meta & -3);
            worldBase.SetBlockRPC(startPos3i, startBlock);
            BlockMultiLevelElevatorGround.DebugMsg($"Start IsAtThisFloor: {IsAtThisFloor(startBlock.meta)}");
        }

        // The target is read and written after the start, so if both positions are the same block
        // the bit ends up set.
        var targetBlock = worldBase.GetBlock(targetPos3i);
        var targetBlockClass = Block.list[targetBlock.type];
        var targetType = Block.list[targetBlock.type].GetType();
        BlockMultiLevelElevatorGround.DebugMsg("Target block: " + targetBlockClass.GetLocalizedBlockName());
        BlockMultiLevelElevatorGround.DebugMsg($"targetType: {targetType}");
        if (targetType == typeof(BlockMultiLevelElevatorGround) || targetType == typeof(BlockMultiLevelElevatorFloor))
        {
            // Example: meta 1 becomes 3; a bit already set stays set.
            targetBlock.meta = (byte)(targetBlock.meta | 2);
            worldBase.SetBlockRPC(targetPos3i, targetBlock);
            BlockMultiLevelElevatorGround.DebugMsg($"Target IsAtThisFloor: {IsAtThisFloor(targetBlock.meta)}");
        }
               
    }


    /// <summary>
    /// Returns true once the y values are equal within rounding. On that frame it also updates the
    /// floor metadata, so it must be called once per arrival.
    /// </summary>
    public bool TargetReached(Vector3 targetPos, Vector3 liftPos)   // check that the elevator has reached the targetPos
    {
        if (Math.Abs(targetPos.y - liftPos.y) < 0.0001f)
        {
            UpdatePostionData();

            return true;
        }
        else
        {
            return false;
        }
    }

    private void ToolTipText(string str)
    {
        EntityPlayerLocal primaryPlayer = this.worldBase.GetPrimaryPlayer();
        DateTime t = new DateTime();
        {
            if (System.DateTime.Now > t)
            {
                GameManager.ShowTooltip(primaryPlayer, str);
                t = System.DateTime.Now.AddSeconds(3.0);
            }
        }
    }

    /// <summary>
    /// Looks for an Entity on the transform or its children first, then on the transform or its
    /// parents; returns null when neither has one.
    /// </summary>
    Entity FindEntity(Transform t)
    {
        Entity entity = t.GetComponentInChildren<Entity>();
        // Unity's bool conversion treats destroyed components as false, not only null references.
        if (entity)
        {
            return entity;
        }
        return t.GetComponentInParent<Entity>();
    }

    /// <summary>
    /// Registers a vehicle only when the collider belongs to an entity attached to a driveable; the
    /// vehicle's start and end positions keep its local x and z and take their heights from the
    /// platform's startPos and endPos.
    /// </summary>
    private void OnTriggerEnter(Collider collider)
    {
        Entity entity = this.FindEntity(collider.gameObject.transform);
        if (entity != null)
        {
            Entity attachedEntity = entity.AttachedToEntity;
            if (attachedEntity != null)
            {
                EntityDriveable entityDriveable = attachedEntity as EntityDriveable;
                if (entityDriveable != null)
                {
                    vehicleEntity = attachedEntity;                     
                    Rigidbody vehicleRigidBody = attachedEntity.transform.GetComponentInChildren<Rigidbody>();

                      vehicleStartPos = new Vector3(vehicleEntity.transform.localPosition.x, startPos.y, vehicleEntity.transform.localPosition.z);
                       vehicleEndPos = new Vector3(vehicleEntity.transform.localPosition.x, endPos.y, vehicleEntity.transform.localPosition.z);
                       vehicleStartTime = Time.time;
                    

                    if (vehicleRigidBody != null)
                    {
                    }
                    containsVehicle = true;


                }
            }
        }
    }

    /// <summary>
    /// Clears containsVehicle when a rider attached to a driveable leaves the trigger;
    /// vehicleEntity stays set, and MoveToFloor needs both to use it.
    /// </summary>
    private void OnTriggerExit(Collider collider)
    {
        Entity entity = this.FindEntity(collider.gameObject.transform);
        if (entity != null)
        {
            Entity attachedEntity = entity.AttachedToEntity;
            if (attachedEntity != null)
            {
                EntityDriveable entityDriveable = attachedEntity as EntityDriveable;
                if (entityDriveable != null)
                {
                    vehicleEntity = attachedEntity;
                    if (vehicleEntity != null)
                    {
                        containsVehicle = false;
                    }
                }
            }
        }
    }
}
