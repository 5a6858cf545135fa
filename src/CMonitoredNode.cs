using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

/// <summary>
/// The monitored items of one node of CAOPCUANodeMgr. It is kept in the node's Handle, so every
/// item on the node shares it.
/// </summary>
class CMonitoredNode
{
    private NodeState m_node;
    private List<CDataChangeMonitoredItem> m_dataChangeItems;

    public CMonitoredNode(IServerInternal server, CAOPCUANodeMgr nodeManager, NodeState node)
    {
        m_node = node;
        m_dataChangeItems = new List<CDataChangeMonitoredItem>();
    }

    public NodeState Node
    {
        get { return m_node; }
    }

    /// <summary>
    /// Creates a data change item on the node and keeps it.
    /// </summary>
    public CDataChangeMonitoredItem CreateDataChangeItem(
        ISystemContext context,
        uint monitoredItemId,
        uint attributeId,
        NumericRange indexRange,
        QualifiedName dataEncoding,
        DiagnosticsMasks diagnosticsMasks,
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
        CDataChangeMonitoredItem monitoredItem = new CDataChangeMonitoredItem(
            this,
            monitoredItemId,
            attributeId,
            timestampsToReturn,
            monitoringMode,
            clientHandle,
            samplingInterval,
            queueSize,
            discardOldest,
            filter,
            range,
            alwaysReportUpdates);

        m_dataChangeItems.Add(monitoredItem);
        return monitoredItem;
    }

    public void DeleteItem(CDataChangeMonitoredItem monitoredItem)
    {
        m_dataChangeItems.Remove(monitoredItem);
    }

    /// <summary>
    /// Tells every item on the node that its value, status or timestamp may have changed.
    /// </summary>
    public void ValueChanged(ISystemContext context)
    {
        for (int ii = 0; ii < m_dataChangeItems.Count; ii++)
        {
            m_dataChangeItems[ii].ValueChanged(context, m_node);
        }
    }
}
