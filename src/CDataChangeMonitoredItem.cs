using System;
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

/// <summary>
/// A monitored item on the value of a node of CAOPCUANodeMgr. It queues the values that pass its
/// filter and hands them to the subscription when it publishes in Reporting mode.
/// </summary>
class CDataChangeMonitoredItem : IMonitoredItem
{
    private CMonitoredNode m_source;
    private uint m_id;
    private uint m_attributeId;
    private TimestampsToReturn m_timestampsToReturn;
    private MonitoringMode m_monitoringMode;
    private uint m_clientHandle;
    private double m_samplingInterval;
    private uint m_queueSize;
    private bool m_discardOldest;
    private DataChangeFilter m_filter;
    private Range m_range;
    private bool m_alwaysReportUpdates;
    private DateTime m_lastSampleTime;
    private DataValue m_lastValue;
    private List<DataValue> m_queue;

    public CDataChangeMonitoredItem(
        CMonitoredNode source,
        uint id,
        uint attributeId,
        TimestampsToReturn timestampsToReturn,
        MonitoringMode monitoringMode,
        uint clientHandle,
        double samplingInterval,
        uint queueSize,
        bool discardOldest,
        DataChangeFilter filter,
        Range range,
        bool alwaysReportUpdates)
    {
        m_source = source;
        m_id = id;
        m_attributeId = attributeId;
        m_monitoringMode = monitoringMode;
        m_alwaysReportUpdates = alwaysReportUpdates;
        m_lastSampleTime = DateTime.UtcNow;
        m_queue = new List<DataValue>();

        Modify(DiagnosticsMasks.None, timestampsToReturn, clientHandle, samplingInterval, queueSize, discardOldest, filter, range);
    }

    public uint Id
    {
        get { return m_id; }
    }

    public uint AttributeId
    {
        get { return m_attributeId; }
    }

    public object ManagerHandle
    {
        get { return m_source; }
    }

    /// <summary>
    /// Sets the monitoring mode and returns the previous one.
    /// </summary>
    public MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode)
    {
        MonitoringMode previousMode = m_monitoringMode;
        m_monitoringMode = monitoringMode;
        return previousMode;
    }

    /// <summary>
    /// Takes new parameters; a null filter removes the one in force.
    /// </summary>
    public void Modify(
        DiagnosticsMasks diagnosticsMasks,
        TimestampsToReturn timestampsToReturn,
        uint clientHandle,
        double samplingInterval,
        uint queueSize,
        bool discardOldest,
        DataChangeFilter filter,
        Range range)
    {
        m_timestampsToReturn = timestampsToReturn;
        m_clientHandle = clientHandle;
        m_samplingInterval = samplingInterval;
        m_queueSize = Math.Max(queueSize, 1);
        m_discardOldest = discardOldest;
        m_filter = filter;
        m_range = range;
    }

    /// <summary>
    /// The milliseconds until the next sample is due: one sampling interval after the last one.
    /// </summary>
    public double GetTimeToNextSample()
    {
        return (m_lastSampleTime.AddMilliseconds(m_samplingInterval) - DateTime.UtcNow).TotalMilliseconds;
    }

    /// <summary>
    /// Queues a value unless the item is disabled. A bad error becomes the value's status; when
    /// the queue is full, DiscardOldest decides whether the oldest or the newest value goes.
    /// </summary>
    public void QueueValue(DataValue value, ServiceResult error)
    {
        if (m_monitoringMode == MonitoringMode.Disabled)
        {
            return;
        }

        if (ServiceResult.IsBad(error))
        {
            value.StatusCode = error.StatusCode;
        }

        lock (m_queue)
        {
            while (m_queue.Count >= m_queueSize)
            {
                m_queue.RemoveAt(m_discardOldest ? 0 : m_queue.Count - 1);
            }

            m_queue.Add(value);
            m_lastValue = value;
        }
    }

    /// <summary>
    /// Samples the node, or the item's own node when node is null (the sampling timer passes its
    /// null state), and queues the value when the filter lets it through.
    /// </summary>
    public void ValueChanged(ISystemContext context, NodeState node)
    {
        BaseVariableState variable = (BaseVariableState)(node ?? m_source.Node);

        DataValue value = new DataValue();
        value.Value = variable.Value;
        value.StatusCode = variable.StatusCode;
        value.SourceTimestamp = variable.Timestamp;
        value.ServerTimestamp = DateTime.UtcNow;
        m_lastSampleTime = value.ServerTimestamp;

        if (PassesFilter(value))
        {
            QueueValue(value, null);
        }
    }

    /// <summary>
    /// Hands the queued values over as notifications, in Reporting mode only.
    /// </summary>
    public void Publish(Queue<MonitoredItemNotification> notifications)
    {
        if (m_monitoringMode != MonitoringMode.Reporting)
        {
            return;
        }

        lock (m_queue)
        {
            foreach (DataValue value in m_queue)
            {
                DataValue published = new DataValue();
                published.Value = value.Value;
                published.StatusCode = value.StatusCode;

                if (m_timestampsToReturn == TimestampsToReturn.Source || m_timestampsToReturn == TimestampsToReturn.Both)
                {
                    published.SourceTimestamp = value.SourceTimestamp;
                }

                if (m_timestampsToReturn == TimestampsToReturn.Server || m_timestampsToReturn == TimestampsToReturn.Both)
                {
                    published.ServerTimestamp = value.ServerTimestamp;
                }

                MonitoredItemNotification notification = new MonitoredItemNotification();
                notification.ClientHandle = m_clientHandle;
                notification.Value = published;
                notifications.Enqueue(notification);
            }

            m_queue.Clear();
        }
    }

    /// <summary>
    /// Without a filter every update passes when alwaysReportUpdates is set, else a changed value
    /// or status. A DataChangeFilter passes by its trigger and its absolute or percent deadband.
    /// </summary>
    private bool PassesFilter(DataValue value)
    {
        if (m_lastValue == null || value.StatusCode != m_lastValue.StatusCode)
        {
            return true;
        }

        if (m_filter == null)
        {
            return m_alwaysReportUpdates || !Object.Equals(value.Value, m_lastValue.Value);
        }

        if (m_filter.Trigger == DataChangeTrigger.Status)
        {
            return false;
        }

        if (m_filter.Trigger == DataChangeTrigger.StatusValueTimestamp && value.SourceTimestamp != m_lastValue.SourceTimestamp)
        {
            return true;
        }

        if (m_filter.DeadbandType == (uint)DeadbandType.None)
        {
            return !Object.Equals(value.Value, m_lastValue.Value);
        }

        double deadband = m_filter.DeadbandValue;

        if (m_filter.DeadbandType == (uint)DeadbandType.Percent)
        {
            deadband = deadband / 100 * (m_range.High - m_range.Low);
        }

        return Math.Abs(Convert.ToDouble(value.Value) - Convert.ToDouble(m_lastValue.Value)) > deadband;
    }
}
