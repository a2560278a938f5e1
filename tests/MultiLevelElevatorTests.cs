/*
 * Exercises the powered multi-level lift: a ground block that holds the platform and controller,
 * floor blocks above and below it, and block metadata that marks which floor currently holds the
 * lift. The checked prompts show Column numbering its floors 1 at y 34, 2 at 40 and 3 at 46.
 * Registries such as groundFloors and helper are static on BlockMultiLevelElevatorGround and keyed
 * by x_z strings like "30_30_Ground". SetProperty edits the shared Block.list entries, and the
 * tests call it before building the column.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>M1-M9: ground control panel at y 40, floors at 46 and below ground at 34, all powered.</summary>
public class MultiLevelElevatorTests
{
    /// <summary>
    /// Every block is powered here; the power tests later switch single blocks off.
    /// </summary>
    static readonly string[] Column =
    {
        "place MultiLevelElevatorGround 30 40 30", "place MultiLevelElevatorFloor 30 46 30", "place MultiLevelElevatorFloor 30 34 30",
        "power 30 40 30 on", "power 30 46 30 on", "power 30 34 30 on"
    };

    /// <summary>
    /// The lift's position is the ground block's Platform part. Its world y equals the floor height
    /// it stopped at, for example 46.
    /// </summary>
    static float PlatformY(Play play) { return play.Part(30, 40, 30, "Platform").position.y; }
    static void SetProperty(string blockName, string property, string value) { Block.list.First(b => b.blockName == blockName).Properties.Values[property] = value; }
    /// <summary>
    /// A floor holds the lift when IsAtThisFloor is true for its block meta, so these checks read
    /// world data, not the platform position.
    /// </summary>
    static bool HoldsLift(Play play, int y) { return MultiLevelElevatorController.IsAtThisFloor(play.Block(30, y, 30).meta); }
    static float ShaftDoorX(Play play, int y) { return play.Part(30, y, 30, "ShaftDoor1").localPosition.x; }
    /// <summary>
    /// Shaft doors are judged by the local x of ShaftDoor1, compared to three decimals: -0.9 when
    /// open, -0.5 when shut.
    /// </summary>
    const float ShaftDoorOpen = -0.9f, ShaftDoorShut = -0.5f;

    [Fact]
    public void M1_GroundControlPanelHoldsTheLiftAndIsOnePerColumn()
    {
        using (var play = new Play())
        {
            play.Run("place MultiLevelElevatorGround 30 40 30");
            Assert.True(HoldsLift(play, 40));
            Assert.NotNull(play.Component<MultiLevelElevatorController>(30, 40, 30, "PlatformBase"));
            // groundFloors maps the key built from x and z, 30_30_Ground, to the ground block's
            // position.
            Assert.Equal(new Vector3i(30, 40, 30), BlockMultiLevelElevatorGround.groundFloors["30_30_Ground"]);

            // A second ground in the same x, z column at y 50 is refused, while a different column
            // at 50, 50 is accepted.
            string output = play.Run("place MultiLevelElevatorGround 30 50 30");
            Assert.Contains("Tooltip: Only 1 Lobby Is Allowed For Each Elevator Position", output);
            Assert.Contains("Refused", output);

            play.Run("place MultiLevelElevatorGround 50 40 50");
            Assert.NotNull(play.Component<MultiLevelElevatorController>(50, 40, 50, "PlatformBase"));
        }
    }

    [Fact]
    public void M1_AGroundWhoseModelLacksThePlatformBaseLoadsAndIgnoresCalls()
    {
        using (var play = new Play())
        {
            // Names a platform base part the model lacks. The column then stays unregistered, and
            // looking, pressing 3 and activating produce no Going message.
            SetProperty("MultiLevelElevatorGround", "PlatformBaseTransform", "NoPlatformBase");
            play.Run(Column);
            Assert.False(BlockMultiLevelElevatorGround.groundFloors.ContainsKey("30_30_Ground"));
            Assert.DoesNotContain("Going", play.Run("look 30 40 30 InsideButton", "press Keypad3", "activate", "wait 0.5"));
        }
    }

    [Fact]
    public void M1_PlacementIsRefusedPastMaxFloorCountInTraderAreasAndAtTheHeightLimit()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            // With floors at 52 and 58 the column holds five floors, and a sixth at 64 is refused
            // as over the maximum.
            play.Run("place MultiLevelElevatorFloor 30 52 30", "place MultiLevelElevatorFloor 30 58 30");
            string full = play.Run("place MultiLevelElevatorFloor 30 64 30");
            Assert.Contains("Tooltip: Max Floor Count Reached", full);
            Assert.Contains("Refused", full);

            // The trader command covers 55, 40, 55, so a ground there is refused. At 70, 70 the
            // height limit refuses y 252 but accepts 250.
            play.Run("trader 50 0 50 60 255 60");
            Assert.Contains("Refused", play.Run("place MultiLevelElevatorGround 55 40 55"));
            Assert.Contains("Refused", play.Run("place MultiLevelElevatorGround 70 252 70"));
            Assert.Contains("Placed", play.Run("place MultiLevelElevatorGround 70 250 70"));
        }
    }

    [Fact]
    public void M2_FloorsJoinTheColumnWithTheirShaftDoorsShut()
    {
        using (var play = new Play())
        {
            // A floor with no ground in its column reports the missing ground on its call button.
            Assert.Contains("Prompt: Ground Floor Not Found", play.Run("place MultiLevelElevatorFloor 80 40 80", "look 80 40 80 CallButton"));
            play.Run(Column);
            Assert.False(HoldsLift(play, 46));
            // New floors start with their shaft doors shut, while the ground, which holds the
            // lift, has them open.
            Assert.Equal(ShaftDoorShut, ShaftDoorX(play, 46), 3);
            Assert.Equal(ShaftDoorOpen, ShaftDoorX(play, 40), 3);
            Assert.Contains("Prompt: Call Elevator (3)", play.Run("look 30 46 30 CallButton"));
            Assert.Contains("Prompt: Call Elevator (1)", play.Run("look 30 34 30 CallButton"));
            // After a call at the ground, where the lift already waits, the ground's call button
            // prompts Floor 2, its number in this column.
            play.Run("look 30 40 30 CallButton", "activate");
            Assert.Contains("Prompt: Floor 2", play.Run("look 30 34 30", "look 30 40 30 CallButton"));
        }
    }

    [Fact]
    public void M3_ControlPanelSendsTheLiftToTheSelectedFloor()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            Assert.Contains("Prompt: Select a Floor", play.Run("look 30 40 30 InsideButton"));
            Assert.Contains("Prompt: Goto Floor 3", play.Run("press Keypad3"));
            // R reports the floor count, 3, while the selection of floor 3 is kept for the
            // following activate.
            Assert.Contains("Tooltip: There are 3 floors", play.Run("press R"));
            // Activating starts the trip and resets the inside prompt to Select a Floor.
            string go = play.Run("activate");
            Assert.Contains("Tooltip: Going Up", go);
            Assert.Contains("Prompt: Select a Floor", go);
            // 0.2 seconds in, the door sound plays and the up arrow is on.
            play.Run("wait 0.2");
            Assert.True(play.Component<AudioSource>(30, 40, 30, "DoorSound").isPlaying);
            Assert.True(play.Component<Animator>(30, 40, 30, "ArrowUp").GetBool("arrowOn"));

            // After 3 more seconds the platform is at 46 and the hold flag has moved from 40 to
            // 46. The shaft doors have swapped, the cab's Door1 is back at -0.9, the bell rings
            // and the arrow is off.
            play.Run("wait 3");
            Assert.Equal(46f, PlatformY(play));
            Assert.False(HoldsLift(play, 40));
            Assert.True(HoldsLift(play, 46));
            Assert.Equal(ShaftDoorShut, ShaftDoorX(play, 40), 3);
            Assert.Equal(ShaftDoorOpen, ShaftDoorX(play, 46), 3);
            Assert.Equal(-0.9f, play.Part(30, 40, 30, "Door1").localPosition.x, 3);
            Assert.True(play.Component<AudioSource>(30, 40, 30, "Bell").isPlaying);
            Assert.False(play.Component<Animator>(30, 40, 30, "ArrowUp").GetBool("arrowOn"));
        }
    }

    [Fact]
    public void M3_KeypadBuildsUpToThreeDigitsAndStartsAnewAfterTwoSeconds()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            play.Run("look 30 40 30 InsideButton");
            // Digits build up: 9, then 99, then 999, which is shown as the lobby. A fourth press
            // starts over at 1, then 12. After 2.2 idle seconds, pressing 3 starts a new entry.
            Assert.Contains("Prompt: Floor 9 not found", play.Run("press Keypad9"));
            Assert.Contains("Prompt: Floor 99 not found", play.Run("press Keypad9"));
            Assert.Contains("Prompt: Goto Lobby", play.Run("press Keypad9"));
            Assert.Contains("Prompt: Goto Floor 1", play.Run("press Keypad1"));
            Assert.Contains("Prompt: Floor 12 not found", play.Run("press Keypad2"));
            Assert.Contains("Prompt: Goto Floor 3", play.Run("wait 2.2", "press Keypad3"));
        }
    }

    [Fact]
    public void M4_CallButtonsBringTheLift()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            Assert.Contains("Tooltip: Going Up", play.Run("look 30 46 30 CallButton", "activate"));
            // 1.2 seconds into the trip, a second call is turned away as in use.
            Assert.Contains("Tooltip: Elevator in use", play.Run("wait 1.2", "activate"));
            play.Run("wait 2.5");
            Assert.Equal(46f, PlatformY(play));
            Assert.True(HoldsLift(play, 46));
            // Calling the floor that already holds the lift gives the already-at-that-floor
            // tooltip.
            Assert.Contains("Tooltip: Elevator is already at that floor", play.Run("activate"));

            Assert.Contains("Tooltip: Going Down", play.Run("look 30 40 30 CallButton", "activate"));
            play.Run("wait 3");
            Assert.Equal(40f, PlatformY(play));
            Assert.True(HoldsLift(play, 40));
            Assert.False(HoldsLift(play, 46));
        }
    }

    [Fact]
    public void M4_AFloorWithOnlyItsSecondShaftDoorTakesTheLift()
    {
        using (var play = new Play())
        {
            // Blanks the first shaft door's part name, so floors have only their second shaft
            // door. The lift must still arrive and take the hold.
            SetProperty("MultiLevelElevatorFloor", "ShaftDoor1Transform", "");
            play.Run(Column);
            play.Run("look 30 46 30 CallButton", "activate", "wait 3.5");
            Assert.Equal(46f, PlatformY(play));
            Assert.True(HoldsLift(play, 46));
        }
    }

    [Fact]
    public void M5_UnpoweredLiftRunsOnlyOnBackUpPowerOnThePlayersOwnClaim()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            // With the lift at 46 and the ground unpowered, a call is refused for the lobby. Once
            // floor 34 is off too, the same call reports that the floor needs power.
            play.Run("look 30 46 30 CallButton", "activate", "wait 3.5", "power 30 40 30 off");
            Assert.Contains("Tooltip: Lobby Needs power", play.Run("look 30 34 30 CallButton", "activate"));
            Assert.Contains("Tooltip: Floor Needs power", play.Run("power 30 34 30 off", "activate"));

            // Pressing 999 selects the lobby from inside the lift.
            string[] toGround = { "look 30 40 30 InsideButton", "press Keypad9", "press Keypad9", "press Keypad9", "activate" };
            Assert.Contains("Tooltip: Lobby Needs power", play.Run(toGround));
            // A claim at 100, 40, 100 does not help this lift. Only the claim at 30, 40, 30 lets
            // the trip run on backup power.
            play.Run("claim 100 40 100");
            Assert.Contains("Tooltip: Lobby Needs power", play.Run(toGround));
            play.Run("claim 30 40 30");
            string backup = play.Run(toGround);
            Assert.Contains("Tooltip: Using BackUp Power", backup);
            Assert.Contains("Tooltip: Going Down", backup);
            play.Run("wait 3");
            Assert.Equal(40f, PlatformY(play));
            Assert.True(HoldsLift(play, 40));
        }
    }

    [Fact]
    public void M6_RemovingTheFloorThatHoldsTheLiftSendsItOneFloorDown()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            // Adds powered floor 52 and sends the lift there, 4 seconds up from 40.
            play.Run("place MultiLevelElevatorFloor 30 52 30", "power 30 52 30 on", "look 30 52 30 CallButton", "activate", "wait 4");
            Assert.Equal(52f, PlatformY(play));
            // Removing the floor that holds the lift sends it one floor down to 46, which then
            // takes the hold.
            Assert.Contains("Tooltip: Going Down", play.Run("remove 30 52 30"));
            play.Run("wait 3");
            Assert.Equal(46f, PlatformY(play));
            Assert.True(HoldsLift(play, 46));

            // With 34 gone, 46 becomes floor 2, and its call button says so.
            play.Run("remove 30 34 30");
            Assert.Contains("Prompt: Floor 2", play.Run("look 30 46 30 CallButton"));
        }
    }

    [Fact]
    public void M6_RemovingAFloorTheLiftHeadsForStopsThatShaftsLiftNotAnothers()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            play.Run("place MultiLevelElevatorGround 50 40 50", "place MultiLevelElevatorFloor 50 46 50", "power 50 40 50 on", "power 50 46 50 on");
            // Both lifts are sent up. 1.5 seconds in, removing 30, 46, 30 turns only the first
            // lift back to 40, while the lift at 50, 50 still reaches 46.
            play.Run("look 30 46 30 CallButton", "activate", "look 50 46 50 CallButton", "activate", "wait 1.5");
            Assert.Contains("Tooltip: Going Down", play.Run("remove 30 46 30"));
            play.Run("wait 3.5");
            Assert.Equal(40f, PlatformY(play));
            Assert.True(HoldsLift(play, 40));
            Assert.Equal(46f, play.Part(50, 40, 50, "Platform").position.y);
        }
    }

    [Fact]
    public void M7_RemovingTheGroundUnregistersTheColumnAndShutsTheShaftDoors()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            play.Run("look 30 46 30 CallButton", "activate", "wait 3.5");
            Assert.Equal(ShaftDoorOpen, ShaftDoorX(play, 46), 3);
            // Removing the ground drops its registry entry, clears the hold flag on every floor
            // and shuts the open shaft door at 46.
            play.Run("remove 30 40 30");
            Assert.False(BlockMultiLevelElevatorGround.groundFloors.ContainsKey("30_30_Ground"));
            Assert.False(HoldsLift(play, 46));
            Assert.False(HoldsLift(play, 34));
            Assert.Equal(ShaftDoorShut, ShaftDoorX(play, 46), 3);
        }
    }

    [Fact]
    public void M8_ReloadPutsThePlatformAtTheFloorHoldingTheLift()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            // Keypad 1 sends the lift down to the lowest floor, at 34.
            play.Run("look 30 40 30 InsideButton", "press Keypad1", "activate", "wait 3.5");
            Assert.Equal(34f, PlatformY(play));
            var controller = play.Component<MultiLevelElevatorController>(30, 40, 30, "PlatformBase");
            BlockMultiLevelElevatorHelper helper = BlockMultiLevelElevatorGround.helper["30_30_helperScript"];

            // Reload destroys the old controller and helper. The test relies on Unity's overloaded
            // == reporting destroyed objects as null. The new platform is placed at 34 from the
            // hold flag, with shaft doors open there and shut at the ground.
            play.Run("reload");
            Assert.True(controller == null);
            Assert.True(helper == null);
            Assert.Equal(34f, PlatformY(play));
            Assert.Equal(ShaftDoorOpen, ShaftDoorX(play, 34), 3);
            Assert.Equal(ShaftDoorShut, ShaftDoorX(play, 40), 3);
        }
    }

    [Fact]
    public void M9_AVehiclesRiderIsTrackedOnThePlatform()
    {
        using (var play = new Play())
        {
            play.Run(Column);
            // Riding a vehicle and standing on PlatformBase makes the controller track it as a
            // driveable entity; leaving clears that.
            play.Run("ride", "stand 30 40 30 PlatformBase");
            var controller = play.Component<MultiLevelElevatorController>(30, 40, 30, "PlatformBase");
            Assert.True(controller.containsVehicle);
            Assert.IsType<EntityDriveable>(controller.vehicleEntity);
            play.Run("leave");
            Assert.False(controller.containsVehicle);
        }
    }

    [Fact]
    public void M9_ADoorlessLiftTakesItsVehicleDownWithIt()
    {
        using (var play = new Play())
        {
            // With Door1 unset the lift has no cab door. A call down to 34 plans the vehicle's end
            // y as start y minus 6 (the 40 to 34 drop) plus 3.5, so a start at 41 gives 38.5.
            SetProperty("MultiLevelElevatorGround", "Door1Transform", "");
            play.Run(Column);
            play.Run("ride", "stand 30 40 30 PlatformBase");
            Assert.Contains("Tooltip: Going Down", play.Run("look 30 34 30 CallButton", "activate"));
            var controller = play.Component<MultiLevelElevatorController>(30, 40, 30, "PlatformBase");
            Assert.Equal(controller.vehicleStartPos.y - 6f + 3.5f, controller.vehicleEndPos.y);
        }
    }
}
