/*
 * Tests parsing and display of nine-digit point IDs, and the part-by-part numeric comparison of
 * dotted version strings.
 */
namespace GalviTo.Tests;

public class FormatTests
{
    [Fact]
    public void TypedIdsParseWithSpacesOrDashes()
    {
        // Spaces around the text and dashes between the groups are ignored.
        Assert.True(Format.TryParsePointId(" 123-456-789 ", out var id));
        Assert.Equal(123456789u, id);
        // What the main window shows for it parses back to the same ID.
        Assert.True(Format.TryParsePointId(Format.PointId(id), out var again));
        Assert.Equal(id, again);
    }

    /// <summary>
    /// Empty text, an ID starting with 0 and a ten-digit ID are all refused.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("012 345 678")]
    [InlineData("1234 567 890")]
    public void WrongIdsAreRefused(string typed) => Assert.False(Format.TryParsePointId(typed, out _));

    [Fact]
    public void IdsDisplayAsThreeGroupsWithLeadingZeros() =>
        Assert.Equal("100 002 030", Format.PointId(100002030));

    /// <summary>
    /// Parts compare as numbers, so 10 beats 3, and a missing part counts as 0.
    /// </summary>
    [Theory]
    [InlineData("26.344.3", "26.344.3", true)]
    [InlineData("26.344.10", "26.344.3", true)]
    [InlineData("26.344", "26.344.0", true)]
    [InlineData("26.343.22", "26.344.3", false)]
    public void VersionsCompareNumericallyPartByPart(string version, string minimum, bool expected) =>
        Assert.Equal(expected, Format.VersionAtLeast(version, minimum));

    /// <summary>
    /// A null version, a text suffix or a negative part all make the check false, even against a
    /// minimum of 1.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("26.344.3-beta")]
    [InlineData("26.-1.3")]
    public void AMissingOrMalformedVersionIsNeverNewEnough(string? version) =>
        Assert.False(Format.VersionAtLeast(version!, "1"));
}
