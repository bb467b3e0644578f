/*
 * Tests how ServiceStatus and PointInfo are read from service JSON. The tests cover which fields
 * fall back to defaults when missing, which flags follow from the connection value, and which
 * inputs throw instead of defaulting.
 */
using System.Text.Json.Nodes;

namespace GalviTo.Tests;

public class ModelsTests
{
    [Fact]
    public void AnEmptyStatusFallsBackToNotEnrolled()
    {
        // An empty object is the smallest input. Every field must get a default rather than throw.
        var status = ServiceStatus.Parse(new JsonObject());

        Assert.Equal("not_enrolled", status.Connection);
        Assert.Equal("", status.Name);
        Assert.Null(status.PointId);
        Assert.Null(status.IncomingControllerId);
        Assert.False(status.IsEnrolled);
        Assert.False(status.IsConnected);
        Assert.False(status.HasPassword);
    }

    [Fact]
    public void AFullStatusIsRead()
    {
        // The incoming object carries the controller ID and name, which are read as nested fields.
        var status = ServiceStatus.Parse(JsonNode.Parse("""
            {"version":"26.344.3","connection":"connecting","server_host":"h","server_port":8443,
             "point_id":123456789,"name":"Desk","organization":"Org","is_admin":true,"has_password":true,
             "incoming":{"controller_id":987654321,"controller_name":"Boss"},"pending_update":"26.345.1",
             "caller_elevated":true}
            """)!);

        Assert.True(status.IsEnrolled);
        // A connection of connecting counts as enrolled but not yet connected.
        Assert.False(status.IsConnected);
        Assert.Equal(8443, status.ServerPort);
        Assert.Equal(123456789u, status.PointId);
        Assert.Equal(987654321u, status.IncomingControllerId);
        Assert.Equal("Boss", status.IncomingControllerName);
        Assert.Equal("26.345.1", status.PendingUpdate);
        Assert.True(status.IsAdmin && status.HasPassword && status.CallerElevated);
    }

    [Fact]
    public void AStatusValueOfTheWrongTypeThrows() =>
        Assert.ThrowsAny<InvalidOperationException>(() => ServiceStatus.Parse(JsonNode.Parse("""{"name":5}""")!));

    [Fact]
    public void APointWithOnlyAnIdGetsDefaults()
    {
        var point = PointInfo.Parse(JsonNode.Parse("""{"id":123456789}""")!);

        // A missing name becomes an empty string, both flags become false and the last field
        // becomes null.
        Assert.Equal(new PointInfo(123456789, "", false, false, null), point);
    }

    [Fact]
    public void APointWithoutAnIdThrows() =>
        Assert.ThrowsAny<Exception>(() => PointInfo.Parse(JsonNode.Parse("""{"name":"Desk","online":true}""")!));
}
