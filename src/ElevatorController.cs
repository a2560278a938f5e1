/*
 * Moves one elevator cab as a Unity component, working with a BlockElevator that holds settings
 * and shared flags. MoveElevator prepares a trip toward the height of callButtonVector3i. On the
 * trip's first physics step, FixedUpdate loads the motor sound, writes the last-floor record and
 * updates the LED panel. It then moves the cab each step until it arrives, opening the doors and
 * resetting state. Update lets a player standing in the trigger pick floors 1 to 9 on the numeric
 * keypad. forceFloor, floorDeleted, goingUp, speedXML and dontTriggerClose live on blockElevator
 * and are read and cleared here, so the order in which callers set them matters.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

public class ElevatorController : MonoBehaviour
{
  public Vector3 pos;

  public Vector3 towards;

  public BlockEntityData _ebcd;

  public BlockEntityData Ground_ebcd;

  public Vector3i Ground_blockPos;

  public float speed = 2f;

  public GameObject mainObject;

  public BlockElevator blockElevator;

  public Vector3i _blockPos;

  public Animator doorAnimator;

  public Transform elevatorTransform;

  /// <summary>
  /// Wall-clock time before which the cab may not move; MoveElevator sets it doorCloseTime seconds
  /// ahead so the doors close first.
  /// </summary>
  public DateTime moveTime = new DateTime();

  /// <summary>
  /// Game time the interpolation counts from, also pushed doorCloseTime seconds into the future by
  /// MoveElevator.
  /// </summary>
  public float startTime;

  public float journeyLength;

  public bool moveElevator;

  public AudioSource motorSound;

  public int floorNumber;

  /// <summary>
  /// Marks that the one-time setup for the current trip has run; it is cleared again on arrival.
  /// </summary>
  public bool speedChecked;

  /// <summary>
  /// When set, the next MoveElevator skips the busy check, the same-floor check and the called
  /// tooltip, then clears the flag.
  /// </summary>
  public bool floorWasRemoved;

  public Vector3i callButtonVector3i;

  public bool showDebugLog = false;

  public GameObject ScriptOBJ;

  public int floorBlockMaxDamage;

  public bool goingUp;

  public AudioSource buttonClickSound;

  public string buttonSoundPath;

  public bool playerInElevator;

  public Animator shaftDoors;

  #region Debug Helpers


  public void DebugMsg(string msg)
  {
    if (showDebugLog)
    {
      Debug.Log(msg);
    }
  }

  private void DisplayToolTipText(string str)
  {
    EntityPlayerLocal entityPlayerLocal = GameManager.Instance.World.GetLocalPlayer();
    DateTime dteNextToolTipDisplayTime = new DateTime();
    if (DateTime.Now > dteNextToolTipDisplayTime)
    {
      GameManager.ShowTooltip(entityPlayerLocal, str);
      dteNextToolTipDisplayTime = DateTime.Now.AddSeconds(3);
    }
  }
  #endregion

  // Check to see if keyboard keys are pressed while player is inside elevator
  private void Update()
  {
    if (playerInElevator)
    {
      // Each keypad digit sets the selected floor, has blockElevator compute the target for it and
      // starts the move. GetKeyUp fires once, on the frame the key is released.
      if (Input.GetKeyUp(KeyCode.Keypad1))
      {
        blockElevator.selectedFloor = 1;
        blockElevator.GetTargetPos(_blockPos, 1);
        blockElevator.MoveElevator(_ebcd);
      }

      if (Input.GetKeyUp(KeyCode.Keypad2))
      {
        blockElevator.selectedFloor = 2;
        blockElevator.GetTargetPos(_blockPos, 2);
        blockElevator.MoveElevator(_ebcd);
      }

      if (Input.GetKeyUp(KeyCode.Keypad3))
      {
        blockElevator.selectedFloor = 3;
        blockElevator.GetTargetPos(_blockPos, 3);
        blockElevator.MoveElevator(_ebcd);
        DebugMsg("Floor 3 has been selected from keypad");
      }

      if (Input.GetKeyUp(KeyCode.Keypad4))
      {
        blockElevator.selectedFloor = 4;
        blockElevator.GetTargetPos(_blockPos, 4);
        blockElevator.MoveElevator(_ebcd);
      }

      if (Input.GetKeyUp(KeyCode.Keypad5))
      {
        blockElevator.selectedFloor = 5;
        blockElevator.GetTargetPos(_blockPos, 5);
        blockElevator.MoveElevator(_ebcd);
      }

      if (Input.GetKeyUp(KeyCode.Keypad6))
      {
        blockElevator.selectedFloor = 6;
        blockElevator.GetTargetPos(_blockPos, 6);
        blockElevator.MoveElevator(_ebcd);
      }

      if (Input.GetKeyUp(KeyCode.Keypad7))
      {
        blockElevator.selectedFloor = 7;
        blockElevator.GetTargetPos(_blockPos, 7);
        blockElevator.MoveElevator(_ebcd);
      }

      if (Input.GetKeyUp(KeyCode.Keypad8))
      {
        blockElevator.selectedFloor = 8;
        blockElevator.GetTargetPos(_blockPos, 8);
        blockElevator.MoveElevator(_ebcd);
      }

      if (Input.GetKeyUp(KeyCode.Keypad9))
      {
        blockElevator.selectedFloor = 9;
        blockElevator.GetTargetPos(_blockPos, 9);
        blockElevator.MoveElevator(_ebcd);
      }
    }

  }

  #region OnFixedUpdate
  void FixedUpdate()
  {
    if (moveElevator)
    {

      // Runs once per trip. If _blockPos is still unset, the method returns before speedChecked is
      // set, so setup is retried on the next step and the cab does not move in the meantime.
      if (!speedChecked)
      {
        DebugMsg("Start speedChecked stuff (ElevatorController)");
        // play motor sound
        if (blockElevator.hasMotorSound)
        {
          blockElevator.GetSettingFromXML();
          if (Ground_ebcd != null)
          {
            DebugMsg("Getting motor sound");
            // The motor sound object is found on the ground-floor entity by the path taken from
            // the XML settings.
            GameObject motorSoundGameObject = Ground_ebcd.transform.Find(blockElevator.motorSoundObject).gameObject;
            if (motorSoundGameObject == null)
              DebugMsg("motorSoundGameObject null");
            motorSound = motorSoundGameObject.GetComponent<AudioSource>();
            if (motorSound == null)
              DebugMsg("motorSound null (AudioSource)");
            else DebugMsg("Found motorSound (AudioSource)");
          }
        }

        speed = blockElevator.speedXML;
        DebugMsg("Elevator speed is set to " + speed);
        if (_blockPos == default(Vector3i))
        {
          return;
        }
        else
        {
          DebugMsg("LastFloor is set to " + floorNumber);
          if (blockElevator == null)
            DebugMsg("blockElevator NULL");
          else DebugMsg("got blockElevator");

          // floorDeleted skips both the record write and the sound, while forceFloor skips only
          // the sound. floorDeleted is cleared just below, so it affects a single trip.
          if (!blockElevator.floorDeleted)
            WriteLastFloorRecord(_blockPos);

          // don't play sounds if called from delete floor after moving
          if (!blockElevator.floorDeleted && !blockElevator.forceFloor)
          {
            if (blockElevator.hasMotorSound)
            {
              blockElevator.GetSettingFromXML();
              if (motorSound != null)
              {
                DebugMsg("Playing motor sound");
                motorSound.enabled = true;
                DebugMsg("motorSound enabled");
                if (blockElevator.hasDoors)
                {
                  // With doors, the motor starts after doorCloseTime seconds to match the delayed
                  // start of movement.
                  StartCoroutine(PlaySoundAfterDelay(motorSound, blockElevator.doorCloseTime));
                  DebugMsg("Started Coroutine");
                }
                else
                {
                  DebugMsg("Playing motorSound with no delay");
                  motorSound.Play();
                }
              }
              else
              {
                DebugMsg("motorSound null");
              }
            }
          }
          blockElevator.floorDeleted = false;
          blockElevator.LEDPanel(Ground_blockPos, false, blockElevator.goingUp);
          speedChecked = true;
        }
        DebugMsg("End speedChecked stuff (ElevatorController)");
      }
      // Distance covered is the time since startTime multiplied by speed, expressed as a fraction
      // of the trip. During the door delay startTime is still ahead, so frac is negative and Lerp
      // clamps it to the start. Example: with journeyLength 8 and speed 2, frac is 0.5 two seconds
      // after startTime and 1 after four.
      float dist = (Time.time - startTime) * this.speed;
      float frac = dist / this.journeyLength;
      if (this.pos == default(Vector3))
      {
        DebugMsg("pos NULL");
      }
      else
      {
        if (this.towards == default(Vector3))
        {
          DebugMsg("towards NULL");
        }
        else
        {
          if (DateTime.Now >= moveTime)
          {
            this.elevatorTransform.position = Vector3.Lerp(this.pos, this.towards, frac);
          }
          if (this.elevatorTransform.position == default(Vector3))
          {
            DebugMsg("elevatorTransform.position is default Vector3");
          }
          // Lerp clamps frac at 1, so once the trip time has passed the position equals towards
          // and this arrival branch runs on that step.
          if (this.elevatorTransform.position == this.towards)
          {
            DebugMsg("Floor Reached");
            // A forced floor move arrives with the doors left shut.
            if (!blockElevator.forceFloor)
            {
              if (blockElevator.hasDoors)
              {
                if (doorAnimator != null)
                {
                  doorAnimator.SetTrigger("OpenDoorTrigger");
                  DebugMsg("Door Trigger Sent");
                }
                else DebugMsg("doorAnimator null");
              }
            }
            DebugMsg("Calling LEDPanel");
            blockElevator.LEDPanel(Ground_blockPos, true, blockElevator.goingUp);
            DebugMsg("Called LEDPanel");
            if (blockElevator.hasMotorSound)
            {
              if (motorSound != null)
              {
                if (motorSound.enabled == true)
                {
                  motorSound.Stop();
                }
              }
            }
            blockElevator.forceFloor = false;
            moveElevator = false;
            speedChecked = false;
            DebugMsg("Bools set");
            DebugMsg("Last floor record saved");
            // Reset speed to default after each use
            blockElevator.speedXML = blockElevator.speedDownXML;
            blockElevator.goingUp = false;
            DebugMsg("Speed reset to " + blockElevator.speedXML + " at end of travel");
          }
        }
      }
    }
  }
  #endregion




  // Close elevator cab door
  public void TriggerDoorClose()
  {
    DebugMsg("Start controllerScript.TriggerDoorClose()");
    // dontTriggerClose suppresses one close and is cleared afterwards in every case. doorAnimator
    // must already be set; MoveElevator sets it when the elevator has doors.
    if (!blockElevator.dontTriggerClose)
    {
      DebugMsg("Sending CloseTrigger");
      doorAnimator.SetTrigger("CloseTrigger");
      DebugMsg("CloseTrigger Sent");
    }
    blockElevator.dontTriggerClose = false;
    DebugMsg("Finished controllerScript.TriggerDoorClose()");
  }

  /// <summary>
  /// Stores floorNumber in ForceFloor/&lt;hash&gt;LastFloor.txt under the save folder, keyed by the
  /// hash code of the block position, creating the folder if needed. The file is first created
  /// empty and then written. Afterwards, blockElevator recomputes its target for that floor.
  /// </summary>
  public void WriteLastFloorRecord(Vector3i _blockPos)
  {
    string FolderPath = GameUtils.GetSaveGameDir() + "/Elevators/ForceFloor/";
    int blockHash = _blockPos.GetHashCode();

    if (!Directory.Exists(FolderPath))
    {
      Directory.CreateDirectory(FolderPath);
      DebugMsg("ForceFloor Directory Created");
    }
    FolderPath = FolderPath + blockHash + "LastFloor.txt";
    //use using so file is closed after use
    File.Create(FolderPath).Dispose();
    using (StreamWriter streamWriter = new StreamWriter(FolderPath))
    {
      streamWriter.WriteLine(floorNumber);
      blockElevator.GetTargetPos(_blockPos, floorNumber);
    }
  }

  /// <summary>
  /// A zero floorNumber is first replaced by blockElevator.selectedFloor, and a missing file is
  /// written with floor 1. The recorded floor is returned and the file is deleted, so each record
  /// is read only once: a file holding 3 returns 3 and is removed. A line that does not parse
  /// leaves floorNumber at 0, since int.TryParse writes 0 on failure.
  /// </summary>
  public int ReadLastFloorRecord(Vector3i _blockPos)
  {
    if (floorNumber == 0)
    {
      floorNumber = blockElevator.selectedFloor;
    }
    string numberString;
    string FolderPath = GameUtils.GetSaveGameDir() + "/Elevators/ForceFloor/";
    int blockHash = _blockPos.GetHashCode();

    if (!Directory.Exists(FolderPath))
    {
      Directory.CreateDirectory(FolderPath);
      DebugMsg("ForceFloor Directory Created");
    }
    FolderPath = FolderPath + blockHash + "LastFloor.txt";
    if (!File.Exists(FolderPath))
    {
      floorNumber = 1;
      WriteLastFloorRecord(_blockPos);
    }

    //use using so file is closed after use
    using (StreamReader streamReader = new StreamReader(FolderPath))
    {
      numberString = BlockElevator.GetLine(FolderPath, 1);
      DebugMsg("numberString read from file = " + numberString);
      bool success = int.TryParse(numberString, out floorNumber);
      DebugMsg("floorNumber read from string = " + floorNumber);
    }

    File.Delete(FolderPath);
    return floorNumber;

  }

  /// <summary>
  /// Any collider leaving the trigger clears the flag, while only a Player-tagged collider sets it
  /// again on the next stay.
  /// </summary>
  private void OnTriggerExit(Collider collider)
  {
    playerInElevator = false;
  }

  // Check to see if player is close to elevator
  private void OnTriggerStay(Collider collider)
  {
    if (collider.gameObject.tag == "Player")
    {
      playerInElevator = true;
    }
  }

  /// <summary>
  /// Posts the text to chat with no sender entity, and does nothing without a GameManager instance.
  /// </summary>
  private static void DisplayChatAreaText(string str)
  {
    EntityAlive entityAlive = null;
    if (GameManager.Instance != null)
    {
      GameManager.Instance.GameMessage(EnumGameMessages.Chat, str, entityAlive);
    }
  }

  #region MoveElevator Method
  /// <summary>
  /// Starts a trip of the cab toward the height of callButtonVector3i; that field and blockElevator
  /// must be set before the call. The ground entity's position, rounded, becomes Ground_blockPos
  /// for the LED panel.
  /// </summary>
  public void MoveElevator(BlockEntityData _ebcd)
  {
    DebugMsg("Start move elevator to call button vector");
    Ground_ebcd = _ebcd;
    Vector3 blockToMatch = Ground_ebcd.transform.position;

    Ground_blockPos = Vector3i.FromVector3Rounded(blockToMatch);
    DebugMsg("Ground_blockPos: " + Ground_blockPos);
    // A trip that is already running blocks a new call, unless floorWasRemoved is set.
    if (moveElevator && !floorWasRemoved)
    {
      DebugMsg("Elevator already in use");
      DisplayToolTipText("Elevator already in use");
      return;
    }
    else
    {
      blockElevator.GetSettingFromXML();

      ScriptOBJ = _ebcd.transform.Find(blockElevator.elevatorObject).gameObject;
      float elevatorFloorHeight = ScriptOBJ.transform.position.y;
      if (!floorWasRemoved)
      {
        // Compares the cab object's world height exactly with the button's block height; equal
        // values mean no trip is started.
        if (elevatorFloorHeight == callButtonVector3i.y)
        {
          DebugMsg("Elevator is already at this floor");
          DisplayToolTipText("Elevator is already at this floor");
          return;
        }
      }
      blockElevator.forceFloor = false;
      if (!floorWasRemoved)
        DisplayToolTipText("Elevator called");
      floorWasRemoved = false;

      if (blockElevator.hasDoors)
      {
        GameObject doorAnimatorGameObject = _ebcd.transform.Find(BlockElevator.doorAnimatorPath).gameObject;
        doorAnimator = doorAnimatorGameObject.GetComponent<Animator>();
        TriggerDoorClose();
      }

      blockElevator.xpos = callButtonVector3i.x;
      blockElevator.zpos = callButtonVector3i.z;
      DebugMsg("Target Floor Found: " + callButtonVector3i);
      // blockElevator turns the current and target heights into pos and towards; their distance is
      // the journey length FixedUpdate divides by.
      blockElevator.SetVector3iToVector3(elevatorFloorHeight, callButtonVector3i.y);
      pos = blockElevator.pos;
      towards = blockElevator.towards;

      journeyLength = Vector3.Distance(this.pos, this.towards);
      // Both clocks are offset by doorCloseTime, so the cab waits for the doors before it moves.
      moveTime = DateTime.Now.AddSeconds(blockElevator.doorCloseTime);
      startTime = Time.time + blockElevator.doorCloseTime;
      this.moveElevator = true;
      elevatorTransform = ScriptOBJ.transform;
      DebugMsg("End move elevator to call button vector");
    }
  }
  #endregion

  // Play Sounds after custom delay
  public IEnumerator PlaySoundAfterDelay(AudioSource audioSource, float delay)
  {
    // Wait for X seconds
    if (audioSource != null)
    {
      // Only a non-null source waits and then plays; with a null source the coroutine ends at
      // once.
      yield return new WaitForSeconds(delay);
      audioSource.Play();
      DebugMsg("Finished Coroutine");
    }

  }

}
