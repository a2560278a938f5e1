using Xunit;

public class FileRecordedElevatorTests
{
    [Fact]
    public void O1_PlacingTheGroundFloorWritesItsRecord()
    {
        using (var play = new Play())
        {
            string output = play.Run("place ElevatorBottomFloor 10 40 20");
            Assert.Contains("Chat: Created Floor 1", output);
            Assert.Equal("10, 40, 20", play.Record("20 10/1.txt"));
        }
    }
}
