/*
 * Tests byte-size text and how a TransferItem turns progress JSON into the display properties of a
 * transfer. Each Update takes one progress object with a state, byte and file counts, the current
 * name and an error. The tests feed these objects in sequence to check what carries over between
 * calls, such as a pending cancel or the last known state.
 */
using System.Text.Json.Nodes;

namespace GalviTo.Tests;

public class FilesTests
{
    /// <summary>
    /// Sizes under 1024 stay in bytes. 1536 / 1024 shows as 1.5 KB, while 153600 / 1024 shows as
    /// 150 KB with no decimal. TB is the top unit, so 2048 TB does not roll over.
    /// </summary>
    [Theory]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(153600, "150 KB")]
    [InlineData(2048L * 1024 * 1024 * 1024 * 1024, "2048 TB")]
    public void SizesAreDescribedInTheLargestFittingUnit(long bytes, string expected) =>
        Assert.Equal(expected, FileSizes.Describe(bytes));

    private static JsonNode Progress(string json) => JsonNode.Parse(json)!;

    [Fact]
    public void ATransferShowsItsProgressUntilDone()
    {
        var item = new TransferItem(1, "photos", upload: true);
        var changes = 0;
        // Counts PropertyChanged raises. The final check expects one raise per Update, not one per
        // changed property.
        item.PropertyChanged += (_, _) => changes++;

        // 750 of 1000 bytes gives 75 percent. The name goes into Details because it differs from
        // the item's own name.
        item.Update(Progress("""{"state":"running","done":750,"total":1000,"files_done":3,"files_total":4,"name":"b.jpg"}"""));
        Assert.Equal(75, item.Percent);
        Assert.Equal("Running", item.State);
        Assert.Equal("750 B of 1000 B", item.ProgressText);
        Assert.Equal("3/4", item.FilesText);
        Assert.Equal("b.jpg", item.Details);
        Assert.False(item.Finished);

        // In the done state, zero totals still give 100 percent, the text shrinks to 100%, and the
        // file name is cleared from Details.
        item.Update(Progress("""{"state":"done","done":0,"total":0,"name":"b.jpg"}"""));
        Assert.Equal(100, item.Percent);
        Assert.Equal("Done", item.State);
        Assert.Equal("100%", item.ProgressText);
        Assert.Equal("", item.Details);
        Assert.True(item.Finished);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void ProgressBeyondTheTotalIsClampedAndTheOwnNameIsNotRepeated()
    {
        var item = new TransferItem(1, "a.txt", upload: false);
        // 1500 of 1000 would be 150 percent, so it is held at 100. The name equals the item's own,
        // so Details stays empty.
        item.Update(Progress("""{"state":"running","done":1500,"total":1000,"name":"a.txt"}"""));

        Assert.Equal(100, item.Percent);
        Assert.Equal("", item.Details);
    }

    [Fact]
    public void CancellingIsKeptWhileRunningUntilTheFinalState()
    {
        var item = new TransferItem(2, "big.iso", upload: false);
        item.Update(Progress("""{"state":"running","done":10,"total":100}"""));
        item.MarkCancelling();
        // A running update after MarkCancelling does not overwrite Cancelling; only a final state
        // replaces it.
        item.Update(Progress("""{"state":"running","done":20,"total":100}"""));
        Assert.Equal("Cancelling", item.State);

        item.Update(Progress("""{"state":"cancelled","done":20,"total":100}"""));
        Assert.Equal("Cancelled", item.State);
        Assert.True(item.Finished);

        // A finished transfer keeps its final state.
        item.MarkCancelling();
        Assert.Equal("Cancelled", item.State);
    }

    [Fact]
    public void AnErrorIsShownBeforeTheCurrentFile()
    {
        var item = new TransferItem(3, "docs", upload: true);
        // When both error and name are given, the error is what Details shows.
        item.Update(Progress("""{"state":"failed","error":"Disk full","name":"x.doc"}"""));

        Assert.Equal("Failed", item.State);
        Assert.Equal("Disk full", item.Details);
        Assert.True(item.Finished);
    }

    [Fact]
    public void AnUnknownStateKeepsThePreviousOne()
    {
        var item = new TransferItem(4, "f", upload: true);
        // An object with no state leaves the starting Queued state and zero percent.
        item.Update(Progress("""{}"""));

        Assert.Equal("Queued", item.State);
        Assert.Equal(0, item.Percent);
    }
}
