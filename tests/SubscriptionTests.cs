/*
 * Drives monitored items on the TestServer subscription. Tags are created and updated through the
 * host calls, and items are created with Monitor. Each Published call drains the notifications
 * queued since the last call, as "clientHandle:value" strings. Most tests call Published once
 * right after Monitor to throw away the initial values, so later assertions see only what the
 * following updates caused.
 */
using System.Threading;
using Opc.Ua;
using Xunit;
using static TestServer;

public class SubscriptionTests
{
    [Fact]
    public void MonitoredTags_ReportTheirInitialValueAndEachUpdate()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(1));
            test.CreateTag("Line1.Level", Variant(2.5));
            // A new item reports the tag's current value at once, so the first Published holds
            // both initial values in creation order.
            Assert.Equal(StatusCodes.Good, (uint)test.Monitor("Line1.Speed", 1).StatusCode.StatusCode);
            test.Monitor("Line1.Level", 2);
            Assert.Equal(new[] { "1:1", "2:2.5" }, test.Published());

            test.Update("Line1.Speed", Variant(3));
            test.Update("Line1.Level", Variant(4.5));
            Assert.Equal(new[] { "1:3", "2:4.5" }, test.Published());
            // Publishing drains the queue, so a second call with no update in between returns
            // nothing.
            Assert.Empty(test.Published());
        }
    }

    [Fact]
    public void FullQueue_DiscardsTheOldestOrTheNewestValue()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(0));
            // Two items watch one tag with room for two values each, so three updates overflow
            // both queues.
            test.Monitor("Line1.Speed", 1, queueSize: 2, discardOldest: true);
            test.Monitor("Line1.Speed", 2, queueSize: 2, discardOldest: false);
            test.Published();

            test.Update("Line1.Speed", Variant(1));
            test.Update("Line1.Speed", Variant(2));
            test.Update("Line1.Speed", Variant(3));
            // With discardOldest the first value 1 is dropped, leaving 2 and 3. Without it the
            // queue keeps 1, and the newest value 3 overwrites the last slot, so 2 is lost.
            Assert.Equal(new[] { "1:2", "1:3", "2:1", "2:3" }, test.Published());
        }
    }

    [Fact]
    public void DisabledItem_ReportsNothing_UntilReportingSendsTheCurrentValue()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(1));
            uint id = test.Monitor("Line1.Speed", 1).MonitoredItemId;
            test.Published();

            // A disabled item reports nothing, so the update to 2 is not queued.
            test.Subscription.SetMonitoringMode(MonitoringMode.Disabled, new[] { id });
            test.Update("Line1.Speed", Variant(2));
            Assert.Empty(test.Published());

            test.Subscription.SetMonitoringMode(MonitoringMode.Reporting, new[] { id });
            // Switching back to Reporting reports the tag's current value 2 without any new
            // update.
            Assert.Equal(new[] { "1:2" }, test.Published());
        }
    }

    [Fact]
    public void ModifiedItem_ReportsWithItsNewHandleAndTimestamps_AndADeletedOneReportsNothing()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(1));
            uint id = test.Monitor("Line1.Speed", 1).MonitoredItemId;
            test.Published();

            // Only the client handle is requested, and the notification shows that 7 replaced 1.
            MonitoredItemModifyRequest modify = new MonitoredItemModifyRequest { MonitoredItemId = id, RequestedParameters = new MonitoringParameters { ClientHandle = 7 } };
            // The modify call also sets which timestamps to return. Server leaves SourceTimestamp
            // at its default while ServerTimestamp is filled.
            Assert.False(ServiceResult.IsBad(test.Subscription.ModifyMonitoredItems(TimestampsToReturn.Server, new[] { modify })[0]));
            test.Update("Line1.Speed", Variant(2));
            MonitoredItemNotification notification = Assert.Single(test.Subscription.Publish());
            Assert.Equal(7u, notification.ClientHandle);
            Assert.Equal(default(System.DateTime), notification.Value.SourceTimestamp);
            Assert.NotEqual(default(System.DateTime), notification.Value.ServerTimestamp);

            // After deletion, updates to the tag produce no notification for the old item.
            Assert.False(ServiceResult.IsBad(test.Subscription.DeleteMonitoredItems(new[] { id })[0]));
            test.Update("Line1.Speed", Variant(3));
            Assert.Empty(test.Published());
        }
    }

    [Fact]
    public void AbsoluteDeadband_HoldsBackASmallChange_ButNotALargeOneOrAStatusChange()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Level", Variant(10.0));
            // With an absolute deadband of 1, a value change is reported only when it differs from
            // the last reported value by more than 1.
            test.Monitor("Line1.Level", 1, new DataChangeFilter { DeadbandType = (uint)DeadbandType.Absolute, DeadbandValue = 1 });
            test.Published();

            // 10.5 is only 0.5 away from the reported 10.0, so it is held back.
            test.Update("Line1.Level", Variant(10.5));
            Assert.Empty(test.Published());
            // 12.0 is 2.0 away from 10.0, beyond the deadband, and becomes the new reference
            // value.
            test.Update("Line1.Level", Variant(12.0));
            Assert.Equal(new[] { "1:12" }, test.Published());
            // The same value with quality 0x00 is still reported, because the status changed even
            // though the value did not.
            test.Update("Line1.Level", Variant(12.0), 0x00);
            Assert.Equal(new[] { "1:12" }, test.Published());
        }
    }

    [Fact]
    public void Monitor_RefusesAnUnknownTagAndADeadbandThatDoesNotFit()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Level", Variant(10.0));
            test.CreateTag("Line1.Name", Variant("Mixer"));
            DataChangeFilter percent = new DataChangeFilter { DeadbandType = (uint)DeadbandType.Percent, DeadbandValue = 10 };

            // An item on a tag that was never created fails in its own result with
            // BadNodeIdUnknown rather than throwing.
            Assert.Equal(StatusCodes.BadNodeIdUnknown, (uint)test.Monitor("Line1.Missing", 1).StatusCode.StatusCode);
            // A percent deadband is refused while the tag has no EU Units property, and a deadband
            // on a string tag is refused.
            Assert.Equal(StatusCodes.BadMonitoredItemFilterUnsupported, (uint)test.Monitor("Line1.Level", 1, percent).StatusCode.StatusCode);
            Assert.Equal(StatusCodes.BadMonitoredItemFilterUnsupported, (uint)test.Monitor("Line1.Name", 1, new DataChangeFilter { DeadbandType = (uint)DeadbandType.Absolute }).StatusCode.StatusCode);

            // Adding the EU Units property is enough for the same percent filter to be accepted.
            test.AddProperty("Line1.Level", "EU Units", Variant("m"));
            Assert.Equal(StatusCodes.Good, (uint)test.Monitor("Line1.Level", 1, percent).StatusCode.StatusCode);
        }
    }

    [Fact]
    public void SampledVariable_IsReportedByTheSamplingTimer()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(1));
            // The test reaches the node itself and gives it a 100 ms sampling interval, so the
            // item is sampled by a timer instead of waiting for host updates.
            BaseVariableState variable = test.Variable("Line1.Speed");
            variable.MinimumSamplingInterval = 100;
            test.Monitor("Line1.Speed", 1);
            test.Published();

            // Changed behind the node manager's back, so only a sample can see it.
            variable.Value = 5;
            // 500 ms spans several 100 ms sampling periods, enough for the timer to see the new
            // value 5 and queue it.
            Thread.Sleep(500);
            Assert.Equal(new[] { "1:5" }, test.Published());
        }
    }
}
