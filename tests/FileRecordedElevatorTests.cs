/*
 * Drives the file-recorded elevator through a Play session in each test: blocks are placed,
 * removed and looked at by text command, then the tests check the chat and tooltip output, the
 * state of the model parts and the text records written under the save directory. Each test opens
 * its own Play in a using block, so the session is disposed after its asserts. TwoFloors builds
 * one column at x 10, z 20. ThreeFloors only extends that column, so it must run after TwoFloors.
 * The tests treat a null record read as a missing record.
 */
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>O1-O9: ground floor at y 40 (four tall), a small shaft at 44, floor levels above.</summary>
public class FileRecordedElevatorTests
{
    /// <summary>
    /// The ground floor at y 40 is four tall, so the small shaft sits at 44 and the floor level at
    /// 45. That floor level is then recorded as floor 2.
    /// </summary>
    static readonly string[] TwoFloors = { "place ElevatorBottomFloor 10 40 20", "place ElevatorShaftSmall 10 44 20", "place ElevatorFloor 10 45 20" };
    /// <summary>
    /// Adds a shaft at 49 and floor 3 at 50 on top of TwoFloors. Without TwoFloors, the shaft would
    /// have no elevator part under it and would be refused.
    /// </summary>
    static readonly string[] ThreeFloors = { "place ElevatorShaftSmall 10 49 20", "place ElevatorFloor 10 50 20" };
    /// <summary>
    /// Record names under CleanUp, CallFloorNumber and ForceFloor are keyed by the hash of the
    /// ground floor's position, so every test builds those names from this value.
    /// </summary>
    static readonly int GroundHash = new Vector3i(10, 40, 20).GetHashCode();

    /// <summary>
    /// The cab is the ground floor's Elevator part. Its world y is the height the tests compare: 40
    /// at the ground and 45 at floor 2.
    /// </summary>
    static float CabY(Play play) { return play.Part(10, 40, 20, "Elevator").position.y; }
    /// <summary>
    /// A roof counts as shown while its ShaftRoof part is active. A shaft placed on top hides the
    /// roof below it.
    /// </summary>
    static bool RoofShown(Play play, int y) { return play.Part(10, y, 20, "ElevatorFloor/ShaftRoof").gameObject.active; }

    [Fact]
    public void O1_PlacingTheGroundFloorWritesItsRecords()
    {
        using (var play = new Play())
        {
            string output = play.Run("place ElevatorBottomFloor 10 40 20");
            Assert.Contains("Chat: Created Floor 1", output);
            // The floor 1 record sits in a folder named from the column's z and then x, here "20
            // 10", and holds the floor's position as text.
            Assert.Equal("10, 40, 20", play.Record("20 10/1.txt"));
            // Both records keyed by the ground hash hold "1" right after placement.
            Assert.Equal("1", play.Record("CleanUp/" + GroundHash + ".txt"));
            Assert.Equal("1", play.Record("CallFloorNumber/" + GroundHash + ".txt"));
            Assert.True(play.Component<ElevatorController>(10, 40, 20, "Elevator").enabled);
        }
    }

    [Fact]
    public void O1_GroundFloorIsRefusedOnAnElevatorPartAndInAColumnWithOne()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            // Covers both refusals named by the test: y 49 directly over the column's floor level,
            // and y 80 in the same x, z column with empty space between.
            foreach (string place in new[] { "place ElevatorBottomFloor 10 49 20", "place ElevatorBottomFloor 10 80 20" })
            {
                string output = play.Run(place);
                Assert.Contains("Tooltip: You can only place 1 ground floor per elevator, place a floor level instead.", output);
                Assert.Contains("Refused", output);
            }
            // The floor 3 record stays absent, so a refused ground floor writes no record.
            Assert.Null(play.Record("20 10/3.txt"));
        }
    }

    [Fact]
    public void O2_ShaftsGoOnElevatorPartsAndHideTheRoofBelow()
    {
        using (var play = new Play())
        {
            play.Run("place ElevatorBottomFloor 10 40 20");
            // x 11 is off the column, so the shaft has no elevator part below it and the roof at
            // 40 stays shown.
            string refused = play.Run("place ElevatorShaft 11 44 20");
            Assert.Contains("Tooltip: Elevator shafts can only be placed on top of other elevator parts", refused);
            Assert.Contains("Refused", refused);
            Assert.True(RoofShown(play, 40));

            // With the small shaft at 44 and a full shaft at 45 stacked up, each roof that has a
            // shaft on top is hidden. Only the topmost roof, at 45, still shows.
            play.Run("place ElevatorShaftSmall 10 44 20", "place ElevatorShaft 10 45 20");
            Assert.False(RoofShown(play, 40));
            Assert.False(RoofShown(play, 44));
            Assert.True(RoofShown(play, 45));
        }
    }

    [Fact]
    public void O2_AConfiguredRoofPathThatTheModelLacksLeavesTheRoofsAlone()
    {
        using (var play = new Play())
        {
            // Points every block's RoofObject at a path that no model part has. Building still
            // succeeds, and the roof at 40 stays shown because there is nothing to hide.
            foreach (Block block in Block.list) block.Properties.Values["RoofObject"] = "ElevatorFloor/NoRoof";
            Assert.Contains("Chat: Created Floor 2", play.Run(TwoFloors));
            Assert.True(RoofShown(play, 40));
        }
    }

    [Fact]
    public void O3_FloorLevelsGoOnShaftsAndRecordTheNextFloor()
    {
        using (var play = new Play())
        {
            // A floor level placed straight on the ground floor is refused; it needs a shaft under
            // it.
            string refused = play.Run("place ElevatorBottomFloor 10 40 20", "place ElevatorFloor 10 44 20");
            Assert.Contains("Tooltip: Elevator floors must be placed on top of elevator shafts", refused);
            Assert.Contains("Refused", refused);

            string output = play.Run("place ElevatorShaftSmall 10 44 20", "place ElevatorFloor 10 45 20");
            Assert.Contains("Chat: Created Floor 2", output);
            Assert.Equal("10, 45, 20", play.Record("20 10/2.txt"));
            // Once floor 2 exists, the ground cab's controller reads 800 as floorBlockMaxDamage.
            Assert.Equal(800, play.Component<ElevatorController>(10, 40, 20, "Elevator").floorBlockMaxDamage);
        }
    }

    [Fact]
    public void O4_CallButtonBringsTheCab()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            // Looking at the floor block itself gives an empty prompt; only the CallBtnPanelBottom
            // part offers the call.
            Assert.Contains("Prompt: \n", play.Run("look 10 45 20"));
            Assert.Contains("Prompt: Call Elevator", play.Run("look 10 45 20 CallBtnPanelBottom"));

            // Two activations in a row: the first calls the cab, and the second finds it already
            // in use and is turned away.
            string called = play.Run("activate", "activate");
            Assert.Contains("Tooltip: Elevator called", called);
            Assert.Contains("Tooltip: Elevator already in use", called);
            Assert.True(play.Component<AudioSource>(10, 45, 20, "CallBtnPanel/ButtonClick").isPlaying);
            Animator doors = play.Component<Animator>(10, 40, 20, "Elevator/Doors");
            // The doors' last trigger shows they were told to close before the cab leaves.
            Assert.Equal("CloseTrigger", doors.triggers[doors.triggers.Count - 1]);

            // After 1.8 seconds the cab is between 40 and 45, with the up arrow on and the motor
            // playing.
            play.Run("wait 1.8");
            Assert.InRange(CabY(play), 40.01f, 44.99f);
            Assert.True(play.Component<Animator>(10, 45, 20, "Full_LED_PanelOutsideBottom/LEDPrefabs/ArrowUp").GetBool("goUp"));
            AudioSource motor = play.Component<AudioSource>(10, 40, 20, "Elevator/Crane/Winch/MotorSound");
            Assert.True(motor.isPlaying);

            // Two more seconds (3.8 in all) bring the cab to 45. The doors get the open trigger,
            // the arrow and motor stop, and ForceFloor records floor 2 as the last floor.
            play.Run("wait 2");
            Assert.Equal(45f, CabY(play));
            Assert.Equal("OpenDoorTrigger", doors.triggers[doors.triggers.Count - 1]);
            Assert.False(play.Component<Animator>(10, 45, 20, "Full_LED_PanelOutsideBottom/LEDPrefabs/ArrowUp").GetBool("goUp"));
            Assert.False(motor.isPlaying);
            Assert.Equal("2", play.Record("ForceFloor/" + GroundHash + "LastFloor.txt"));
            // Calling again from the floor the cab is already at gives the already-at-this-floor
            // tooltip.
            Assert.Contains("Tooltip: Elevator is already at this floor", play.Run("activate"));
        }
    }

    [Fact]
    public void O5_KeypadSendsTheCabOnlyWhileRidingIt()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            // Keypad input is ignored while the player is not standing in the cab.
            Assert.DoesNotContain("selected", play.Run("press Keypad2"));
            play.Run("stand 10 40 20 Elevator");
            // The pressed floor is checked against the floors that exist: 5 is not found, 2 is
            // selected.
            Assert.Contains("Tooltip: Floor 5 not found", play.Run("press Keypad5"));
            Assert.Contains("Tooltip: Floor 2 selected", play.Run("press Keypad2"));
            play.Run("wait 3.5");
            Assert.Equal(45f, CabY(play));
        }
    }

    [Fact]
    public void O6_ReloadBringsTheCabBackAtItsLastFloor()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            // After the cab reaches 45, a reload must bring it back there, with roof states
            // matching the column.
            play.Run("look 10 45 20 CallBtnPanelBottom", "activate", "wait 3.5", "reload");
            Assert.Equal(45f, CabY(play));
            Assert.False(RoofShown(play, 40));
            Assert.True(RoofShown(play, 45));
        }
    }

    [Fact]
    public void O7_RemovingAFloorLevelRemovesTheFloorsAboveAndReturnsACabAtOrAboveIt()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            play.Run(ThreeFloors);
            // 5.5 seconds takes the cab from 40 up to floor 3 at 50.
            play.Run("look 10 50 20 CallBtnPanelBottom", "activate", "wait 5.5");
            Assert.Equal(50f, CabY(play));

            // Removing floor 2 at 45 drops its record and the one above it, and turns the block at
            // 50 into air (type 0). The roof of the shaft at 44 shows again because nothing is on
            // top of it.
            play.Run("remove 10 45 20");
            Assert.Null(play.Record("20 10/2.txt"));
            Assert.Null(play.Record("20 10/3.txt"));
            Assert.Equal(0, play.Block(10, 50, 20).type);
            Assert.True(RoofShown(play, 44));
            // The cab was at 50, above the removed floor, so within 6.5 seconds it returns to the
            // ground at 40.
            play.Run("wait 6.5");
            Assert.Equal(40f, CabY(play));
        }
    }

    [Fact]
    public void O7_ACabAtTheRemovedFloorReturnsWhateverOrderTheFloorsAboveGoIn()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            play.Run(ThreeFloors);
            // Extends the column with floors at 55 and 60, so several floors above 45 are removed
            // together.
            play.Run("place ElevatorShaftSmall 10 54 20", "place ElevatorFloor 10 55 20", "place ElevatorShaftSmall 10 59 20", "place ElevatorFloor 10 60 20");
            play.Run("look 10 45 20 CallBtnPanelBottom", "activate", "wait 3.5");
            Assert.Equal(45f, CabY(play));

            // With the cab resting at the removed floor, it still returns to 40 and the last-floor
            // record goes back to 1, whatever order the higher floors are taken out in.
            play.Run("remove 10 45 20", "wait 3.5");
            Assert.Equal(0, play.Block(10, 60, 20).type);
            Assert.Equal(40f, CabY(play));
            Assert.Equal("1", play.Record("ForceFloor/" + GroundHash + "LastFloor.txt"));
        }
    }

    [Fact]
    public void O7_ACabBelowTheRemovedFloorStays()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            play.Run(ThreeFloors);
            // Removing floor 3 while the cab waits at the ground keeps floor 2's record and leaves
            // the cab at 40.
            play.Run("remove 10 50 20", "wait 1");
            Assert.Null(play.Record("20 10/3.txt"));
            Assert.Equal("10, 45, 20", play.Record("20 10/2.txt"));
            Assert.Equal(40f, CabY(play));
        }
    }

    [Fact]
    public void O8_RemovingTheGroundFloorRemovesItsRecordsAndFloorTwo()
    {
        using (var play = new Play())
        {
            play.Run(TwoFloors);
            // Removing the ground floor deletes the column folder and both folders keyed by the
            // ground hash, and the floor level at 45 becomes air.
            play.Run("remove 10 40 20");
            Assert.False(Directory.Exists(Path.Combine(play.saveDir, "Elevators", "20 10")));
            Assert.False(Directory.Exists(Path.Combine(play.saveDir, "Elevators", "CleanUp")));
            Assert.False(Directory.Exists(Path.Combine(play.saveDir, "Elevators", "CallFloorNumber")));
            Assert.Equal(0, play.Block(10, 45, 20).type);
        }
    }

    [Fact]
    public void O9_RemovingAShaftShowsTheRoofBelow()
    {
        using (var play = new Play())
        {
            play.Run("place ElevatorBottomFloor 10 40 20", "place ElevatorShaftSmall 10 44 20");
            Assert.False(RoofShown(play, 40));
            // Removing the only shaft leaves nothing on top of the ground floor, so its roof is
            // shown again.
            play.Run("remove 10 44 20");
            Assert.True(RoofShown(play, 40));
        }
    }
}
