using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Opc.Ua;
using Opc.Ua.Server;

partial class CAOPCUANodeMgr : CustomNodeManager2
{
    private IServerInternal m_server;
    private ServerSystemContext m_systemContext;
    private IList<string> m_namespaceUris;
    private unsafe UInt16* m_pnamespaceIndexes;
    private List<NodeState> m_rootNotifiers;


    #region Constructors
    /// <summary>
    /// Registers this manager's own namespace, derived from the application URI.
    /// </summary>
    public CAOPCUANodeMgr(IServerInternal server, ApplicationConfiguration configuration)
        : base(server, configuration, configuration.ApplicationUri + "/Tags")
    {
        m_server = server;
        m_systemContext = SystemContext;
        m_cs = new object();
        m_sampledItems = new List<CDataChangeMonitoredItem>();
        m_NodeDictionary = new Dictionary<string, NodeId>();
        // The base sampling interval in ms; CalculateSamplingInterval divides by it.
        m_minimumSamplingInterval = 100;
    }
    #endregion

    #region IDisposable Members
    /// <summary>
    /// An overrideable version of the Dispose.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // The sampling timer stops with the manager, even while sampled items remain.
                lock (m_cs)
                {
                    if (m_samplingTimer != null)
                    {
                        m_samplingTimer.Dispose();
                        m_samplingTimer = null;
                    }
                }

                // base.Dispose still runs when NativeDispose throws, because of the finally block.
                NativeDispose();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else
        {
            // On the finalizer path only the base cleanup runs, and NativeDispose is skipped.
            base.Dispose(false);
        }
    }

    #endregion

    private unsafe void NativeDispose()
    {

    }

    #region INodeManager Members
    /// <summary>
    /// Does any initialization required before the address space can be used.
    /// </summary>
    /// <remarks>
    /// The externalReferences is an out parameter that allows the node manager to link to nodes
    /// in other node managers. For example, the 'Objects' node is managed by the CoreNodeManager and
    /// should have a reference to the root folder node(s) exposed by this node manager.  
    /// </remarks>
    public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
    {
        IList<IReference> references = null;

        // create the address space.

        Utils.Trace("CAOPCUANodeMgr::CreateAddressSpace begin");
        base.CreateAddressSpace(externalReferences);


        m_root = new FolderState(null);
        // The root takes the next numeric id from m_dwNextNodeId. Its browse name is the machine
        // name in this manager's namespace.
        m_root.NodeId = GenerateNodeId();
        m_root.BrowseName = new QualifiedName(System.Environment.MachineName, base.NamespaceIndex);
        m_root.DisplayName = m_root.BrowseName.Name;
        m_root.TypeDefinitionId = ObjectTypeIds.FolderType;

        // link references to the objects folder.
        references = null;

        // Other node managers may already have added references from the Objects folder, so an
        // existing list is appended to instead of replaced.
        if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out references))
        {
            externalReferences[ObjectIds.ObjectsFolder] = references = new List<IReference>();
        }

        // The root gets an inverse Organizes reference to Objects, and Objects gets the forward
        // one through externalReferences. Browsing works from both ends.
        m_root.AddReference(Opc.Ua.ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
        references.Add(new NodeStateReference(Opc.Ua.ReferenceTypeIds.Organizes, false, m_root.NodeId));


        AddPredefinedNode(SystemContext, m_root);
        // m_NodeDictionary is keyed by the formatted node id, so every node added here must have a
        // distinct id.
        m_NodeDictionary.Add(m_root.NodeId.Format(), m_root.NodeId);
        



        Utils.Trace("CAOPCUANodeMgr::CreateAddressSpace end");

        //Demo add Time Zone node
        CreateServerTimezoneNode();
    }



    /// <summary>
    /// Frees any resources allocated for the address space.
    /// </summary>
    public override void DeleteAddressSpace()
    {
        // do nothing - the memory will be released when the objects are collected.
        base.DeleteAddressSpace();
    }

    /// <summary>
    /// Called when a batch of monitored items has been created.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="subscriptionId">The subscription id.</param>
    /// <param name="publishingInterval"></param>
    /// <param name="timestampsToReturn"></param>
    /// <param name="itemsToCreate">The items to create.</param>
    /// <param name="errors">The errors.</param>
    /// <param name="filterErrors"></param>
    /// <param name="monitoredItems"></param>
    /// <param name="globalIdCounter"></param>
    public override void CreateMonitoredItems(
        OperationContext context,
        uint subscriptionId,
        double publishingInterval,
        TimestampsToReturn timestampsToReturn,
        IList<MonitoredItemCreateRequest> itemsToCreate,
        IList<ServiceResult> errors,
        IList<MonitoringFilterResult> filterErrors,
        IList<IMonitoredItem> monitoredItems,
        ref long globalIdCounter)
    {
        // validate node.
        ReadWriteOperationState state = null;
        MonitoringFilterResult filterResult = null;
        IMonitoredItem monitoredItem = null;
        MonitoredItemCreateRequest itemToCreate = null;
        NodeState source = null;
        // Each batch gets its own copy of the system context, carrying this operation's session
        // and locale.
        ServerSystemContext systemContext = m_systemContext.Copy(context);
        Dictionary<NodeId, NodeState> visitedNodes = new Dictionary<NodeId, NodeState>();
        List<ReadWriteOperationState> pendingValidation = new List<ReadWriteOperationState>();

        // m_cs serializes monitored-item changes with the sampling timer, which reads
        // m_sampledItems on another thread.
        lock (m_cs)
        {
            for (int ii = 0; ii < itemsToCreate.Count; ii++)
            {
                itemToCreate = itemsToCreate[ii];

                // skip items that have already been processed.
                if (itemToCreate.Processed)
                {
                    continue;
                }

                ReadValueId itemToMonitor = itemToCreate.ItemToMonitor;
                // GetManagerHandle takes m_cs again. This is allowed because C# locks are
                // reentrant on the same thread.
                source = GetManagerHandle( systemContext, itemToMonitor.NodeId, visitedNodes) as NodeState;

                // check if the node exists.
                 if (source == null)
                {
                    // The item stays unprocessed, so another node manager in the server may still
                    // claim it.
                    continue;
                }

                // mark node as processed.
                itemToCreate.Processed = true;

                // check if the node should be validated.
                if (source.ValidationRequired)
                {
                    // The item is preset to BadNodeIdUnknown. If ValidateNode fails later, it
                    // keeps this error and gets no monitored item.
                    errors[ii] = StatusCodes.BadNodeIdUnknown;
                    state = new ReadWriteOperationState();
                    state.Source = source;
                    state.Index = ii;

                    pendingValidation.Add(state);
                    continue;
                }

                // create the monitored item.
                filterResult = null;
                monitoredItem = null;

                errors[ii] = CreateMonitoredItem(
                    systemContext,
                    source,
                    subscriptionId,
                    publishingInterval,
                    context.DiagnosticsMask,
                    timestampsToReturn,
                    itemToCreate,
                    ref globalIdCounter,
                    out filterResult,
                    out monitoredItem);

                filterErrors[ii] = filterResult;

                if (ServiceResult.IsBad(errors[ii]))
                {
                    continue;
                }

                monitoredItems[ii] = monitoredItem;
            }

            // validate nodes.
            if (pendingValidation.Count > 0)
            {
                for (int ii = 0; ii < pendingValidation.Count; ii++)
                {
                    state = pendingValidation[ii];

                    if (!ValidateNode(systemContext, state.Source))
                    {
                        continue;
                    }


                    // create the monitored item.
                    itemToCreate = itemsToCreate[state.Index];

                    filterResult = null;
                    monitoredItem = null;

                    errors[state.Index] = CreateMonitoredItem(
                        systemContext,
                        state.Source,
                        subscriptionId,
                        publishingInterval,
                        context.DiagnosticsMask,
                        timestampsToReturn,
                        itemToCreate,
                        ref globalIdCounter,
                        out filterResult,
                        out monitoredItem);

                    filterErrors[state.Index] = filterResult;

                    if (ServiceResult.IsBad(errors[state.Index]))
                    {
                        continue;
                    }

                    monitoredItems[state.Index] = monitoredItem;
                }
            }
        }

    }
    /// <summary>
    /// Called when a batch of monitored items needs to be deleted.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="monitoredItems">The monitored items.</param>
    /// <param name="processedItems"></param>
    /// <param name="errors">The errors.</param>
    public override void DeleteMonitoredItems(
        OperationContext context,
        IList<IMonitoredItem> monitoredItems,
        IList<bool> processedItems,
        IList<ServiceResult> errors)
    {
        ServerSystemContext systemContext = m_systemContext.Copy(context);
        lock (m_cs)
        {
            // Items already handled by another manager are skipped. processed stays false for
            // items whose handle isn't a CMonitoredNode.
            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                if (processedItems[ii])
                {
                    continue;
                }

                bool processed = false;
                errors[ii] = DeleteMonitoredItem(systemContext, monitoredItems[ii], out processed);
                processedItems[ii] = processed;
            }
        }
    }

    /// <summary>
    /// Called when a batch of monitored items needs to be modified.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="monitoredItems">The monitored items.</param>
    /// <param name="timestampsToReturn"></param>
    /// <param name="itemsToModify">The items to modify.</param>
    /// <param name="errors">The errors.</param>
    /// <param name="filterErrors"></param>
    public override void ModifyMonitoredItems(
        OperationContext context,
        TimestampsToReturn timestampsToReturn,
        IList<IMonitoredItem> monitoredItems,
        IList<MonitoredItemModifyRequest> itemsToModify,
        IList<ServiceResult> errors,
        IList<MonitoringFilterResult> filterErrors)
    {
        MonitoringFilterResult filterResult = null;
        ServerSystemContext systemContext = m_systemContext.Copy(context);
        lock (m_cs)
        {
            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                MonitoredItemModifyRequest itemToModify = itemsToModify[ii];

                // This skip relies on the request's Processed flag, not on a separate list,
                // because ModifyMonitoredItem sets that flag itself.
                if (itemToModify.Processed)
                {
                    continue;
                }

                filterResult = null;

                errors[ii] = ModifyMonitoredItem(
                    systemContext,
                    context.DiagnosticsMask,
                    timestampsToReturn,
                    monitoredItems[ii],
                    itemToModify,
                    out filterResult);

                filterErrors[ii] = filterResult;
            }
        }
    }

    /// <summary>
    /// Sets the monitoring mode for a set of monitored items.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="monitoredItem">The monitored item.</param>
    /// <param name="monitoringMode">The monitoring mode.</param>
    /// <param name="processed"></param>
    protected virtual ServiceResult SetMonitoringMode(
        ISystemContext context,
        IMonitoredItem monitoredItem,
        MonitoringMode monitoringMode,
        out bool processed)
    {
        processed = false;
        
        // check if the monitored node exists in the external system.
        CMonitoredNode monitoredNode = monitoredItem.ManagerHandle as CMonitoredNode;
       

        // Returning Good with processed false leaves items owned by other managers untouched.
        if (monitoredNode == null)
        {
            return ServiceResult.Good;
        }

        NodeState node = FindPredefinedNode(monitoredNode.Node.NodeId, null);

        if (node == null)
        {
            return ServiceResult.Good;
        }

        processed = true;

        CDataChangeMonitoredItem dataChangeItem = monitoredItem as CDataChangeMonitoredItem;

    
            // The mode is switched before the variable check below, so a Bad return still leaves
            // the new mode in place.
            MonitoringMode previousMode = dataChangeItem.SetMonitoringMode(monitoringMode);

            // if enabling for the first time send an initial data change.
            if (previousMode == MonitoringMode.Disabled && monitoringMode != MonitoringMode.Disabled)
            {
                DataValue initialValue = new DataValue();
                initialValue.Value = null;
                initialValue.ServerTimestamp = DateTime.UtcNow;
                initialValue.SourceTimestamp = DateTime.MinValue;
                initialValue.StatusCode = StatusCodes.Good;

                ServiceResult error = ServiceResult.Good;

                BaseVariableState variable = node as BaseVariableState;

                if (variable == null)
                {
                    return StatusCodes.Bad;
                }

                // check access level.
                if ((variable.AccessLevel & AccessLevels.CurrentRead) == 0)
                {
                    // Without CurrentRead the value is still queued, but together with
                    // BadNotReadable.
                    error = StatusCodes.BadNotReadable;
                }

                // An unset timestamp is replaced with the current time and stored on the variable,
                // so later reads see the same timestamp.
                if (variable.Timestamp == DateTime.MinValue)
                {
                    variable.Timestamp = DateTime.UtcNow;
                }
                initialValue.Value = variable.Value;
                initialValue.SourceTimestamp = variable.Timestamp;
                initialValue.StatusCode = variable.StatusCode;

                dataChangeItem.QueueValue(initialValue, error);
            }



        return ServiceResult.Good;
    }

    /// <summary>
    /// Changes the monitoring mode for a set of monitored items.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="monitoringMode">The monitoring mode.</param>
    /// <param name="monitoredItems">The monitored items.</param>
    /// <param name="processedItems"></param>
    /// <param name="errors">The errors.</param>
    public override void SetMonitoringMode(
        OperationContext context,
        MonitoringMode monitoringMode,
        IList<IMonitoredItem> monitoredItems,
        IList<bool> processedItems,
        IList<ServiceResult> errors)
    {
        Utils.Trace("[CAOPCUANodeMgr::SetMonitoringMode] begin");

        ServerSystemContext systemContext = m_systemContext.Copy(context);
        lock (m_cs)
        {
            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {

                if (processedItems[ii])
                {
                    continue;
                }

                bool processed = false;
                errors[ii] = SetMonitoringMode(systemContext, monitoredItems[ii], monitoringMode, out processed);
                processedItems[ii] = processed;
            }

            Utils.Trace("[CAOPCUANodeMgr::SetMonitoringMode] end");
        }
    }

    #endregion


    #region Custom Node Functions

    public unsafe int CreateTagWithNodeId(char* sFullTagName,tagVARIANT Value, UInt16 InitialQuality, int IsWritable, Dictionary<string, string> mapNameNodeId)
    { 

 	    BaseVariableState dataVariable = null;
        string sCurrentTagName;
        NodeId currentNodeId;       
        int level = 0;
        // "A.B.C" yields folders "A" and "A.B" and the tag "A.B.C". mapNameNodeId needs an entry
        // for every prefix and for the full name, or the indexer throws KeyNotFoundException.
        string[] split = new string(sFullTagName).Split(new Char[] { '.' });
        string sFullTagNameString = new string(sFullTagName);

        BaseObjectState CurrentFolderNode = m_root;

        //Create folders
        if (split.Length > 1)
        {
            for (level = 0; level < split.Length - 1; level++)
            {
                //Get Cuurent tag/folder name
                sCurrentTagName = "";
                for (int idx = 0; idx <= level; idx++)
                {
                    sCurrentTagName = sCurrentTagName + split[idx];
                    if (idx < level)
                    {
                        sCurrentTagName = sCurrentTagName + ".";
                    }
                }

                QualifiedName qname = new QualifiedName(sCurrentTagName, base.NamespaceIndex);

                // Children are matched by the full dotted prefix as qualified name. The cast
                // throws if a non-object child already uses that name.
                BaseObjectState existNode=(BaseObjectState)CurrentFolderNode.FindChild(SystemContext, qname);

                if (null == existNode)
                {
                    //Folder node not exists
                    //Get full tag name
                    string sCurrentTagNodeID  = mapNameNodeId[sCurrentTagName];

                    existNode = CreateObjNode(CurrentFolderNode, split[level], sCurrentTagName, sCurrentTagNodeID);
                }

                CurrentFolderNode = existNode;

            }
        }

        //Check if tag node is exist
        var sCurrentTagNodeIdentifierText = mapNameNodeId[sFullTagNameString];
        // The mapped text is appended after "ns=<index>;", so it must use NodeId identifier
        // syntax, for example "i=5" or "s=Name".
        currentNodeId = NodeId.Parse(string.Format("ns={0};{1}",base.NamespaceIndex,sCurrentTagNodeIdentifierText));

        // Folders created above stay in place when the tag turns out to be a duplicate. Callers
        // treat any nonzero return as failure.
        if (FindPredefinedNode(currentNodeId, null) != null)
        {
            System.Diagnostics.Debug.WriteLine(
                String.Format("[CAOPCUANodeMgr::CreateTagWithNodeId] Tag {0} NodeId {1} is already exist.", sFullTagNameString, currentNodeId.Format()));

            return -2147467259;
        }

        //If Reserve namespace tags are eaten, this means that the Server must reassign the Node to increment all nextIds.
        if(currentNodeId.IdType == IdType.Numeric)
            m_dwNextNodeId = m_dwNextNodeId + 1;
 
  
        //Create tag node
        dataVariable = null;

        // Dictionary.Add throws ArgumentException if this formatted id is already present.
        m_NodeDictionary.Add(currentNodeId.Format(), currentNodeId);


        
 

        DataItemState CurrentTagNode = new DataItemState(CurrentFolderNode);
        dataVariable = CurrentTagNode;
        CurrentTagNode.SymbolicName = sFullTagNameString;
        dataVariable.DisplayName = split[split.Length - 1];
        dataVariable.ReferenceTypeId = Opc.Ua.ReferenceTypeIds.HasComponent;
        dataVariable.ValueRank = ValueRanks.Scalar;
        dataVariable.Create(SystemContext, currentNodeId, new QualifiedName(sFullTagNameString, base.NamespaceIndex), null, true);

        CurrentTagNode.Definition = null;
        CurrentTagNode.ValuePrecision = null;
        // The node is registered before UpdateVariable sets its value, quality and writability.
        // The read and write callbacks are attached after that.
        AddPredefinedNode(SystemContext, dataVariable);

        UpdateVariable(base.SystemContext, Value, InitialQuality, IsWritable, ref dataVariable);
       
        dataVariable.OnSimpleWriteValue = OnWrite;
        dataVariable.OnSimpleReadValue = OnRead;

        // The tag is linked to its folder both by an Organizes reference and as a child.
        CurrentFolderNode.AddReference(Opc.Ua.ReferenceTypeIds.Organizes, false, dataVariable.NodeId);
        CurrentFolderNode.AddChild(dataVariable);

        return 0;
    }

    /// <summary>
    /// Adds a read-only property such as "EU Units" to a tag, with good quality.
    /// </summary>
    public unsafe int CreateTagPropertyWithNodeId(char* sPropertyNodeId, char* sTagNodeId, char* sPropertyName, tagVARIANT* Value)
    {
        NodeId propertyNodeId = ParseHostNodeId(sPropertyNodeId);
        NodeState tagNode = FindPredefinedNode(ParseHostNodeId(sTagNodeId), null);

        if (tagNode == null || FindPredefinedNode(propertyNodeId, null) != null)
        {
            return -2147467259;
        }

        BaseVariableState property = new PropertyState(tagNode);
        property.ReferenceTypeId = Opc.Ua.ReferenceTypeIds.HasProperty;
        property.TypeDefinitionId = VariableTypeIds.PropertyType;
        property.ValueRank = ValueRanks.Scalar;
        property.Create(SystemContext, propertyNodeId, new QualifiedName(new string(sPropertyName), base.NamespaceIndex), null, true);

        UpdateVariable(base.SystemContext, *Value, 0xC0, 0, ref property);

        tagNode.AddChild(property);
        m_NodeDictionary.Add(propertyNodeId.Format(), propertyNodeId);
        AddPredefinedNode(SystemContext, property);

        return 0;
    }

    /// <summary>
    /// Sets a tag's value and quality, keeping its writability, and tells its monitored items.
    /// </summary>
    public unsafe int UpdateTag(char* sNodeId, tagVARIANT Value, UInt16 Quality)
    {
        BaseVariableState variable = FindPredefinedNode(ParseHostNodeId(sNodeId), null) as BaseVariableState;

        if (variable == null)
        {
            return -2147467259;
        }

        UpdateVariable(base.SystemContext, Value, Quality, variable.AccessLevel & AccessLevels.CurrentWrite, ref variable);
        ReportValueChange(variable);

        return 0;
    }

    /// <summary>
    /// Takes a tag out of its folder, the predefined nodes and m_NodeDictionary, together with its
    /// properties, so the same name and id can be created again.
    /// </summary>
    public unsafe int RemoveTag(char* sNodeId)
    {
        NodeId nodeId = ParseHostNodeId(sNodeId);
        BaseVariableState variable = FindPredefinedNode(nodeId, null) as BaseVariableState;

        if (variable == null)
        {
            return -2147467259;
        }

        variable.Parent.RemoveChild(variable);
        variable.Parent.RemoveReference(Opc.Ua.ReferenceTypeIds.Organizes, false, nodeId);

        List<BaseInstanceState> properties = new List<BaseInstanceState>();
        variable.GetChildren(SystemContext, properties);

        foreach (BaseInstanceState property in properties)
        {
            m_NodeDictionary.Remove(property.NodeId.Format());
        }

        m_NodeDictionary.Remove(nodeId.Format());
        DeleteNode(SystemContext, nodeId);

        return 0;
    }

    /// <summary>
    /// Answers a client's read with the tag's stored value.
    /// </summary>
    private ServiceResult OnRead(ISystemContext context, NodeState node, ref object value)
    {
        value = ((BaseVariableState)node).Value;
        return ServiceResult.Good;
    }

    /// <summary>
    /// Stores a client's write to a writable tag, stamps it and tells the tag's monitored items.
    /// </summary>
    private ServiceResult OnWrite(ISystemContext context, NodeState node, ref object value)
    {
        BaseVariableState variable = (BaseVariableState)node;
        variable.Value = value;
        variable.Timestamp = DateTime.UtcNow;
        ReportValueChange(variable);
        return ServiceResult.Good;
    }

    /// <summary>
    /// Does a sample on behalf of monitored items.
    /// </summary>
    public void DoSample(object state)
    {
        lock (m_cs)
        {
            try
            {
                for (int ii = 0; ii < m_sampledItems.Count; ii++)
                {
                    CDataChangeMonitoredItem monitoredItem = m_sampledItems[ii];
                    // One timer ticks at the base interval for all items. An item is due when its
                    // remaining time is less than one tick.
                    double timeToNextSample = monitoredItem.GetTimeToNextSample();
                    if (timeToNextSample < m_minimumSamplingInterval)
                    {
                        monitoredItem.ValueChanged(base.SystemContext, (NodeState)state);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.Trace(e, "Unexpected error during diagnostics scan.");
            }
        }
    }

    #endregion

    #region Private Methods
    /// <summary>
    /// Generates a unique node id.
    /// </summary>
    private NodeId GenerateNodeId()
    {
        // The counter is pre-incremented, so the first id issued is one above the counter's
        // starting value.
        return new NodeId(++m_dwNextNodeId, base.NamespaceIndex);
    }



    /// <summary>
    /// Reads a node id text of the host in this manager's namespace, as CreateTagWithNodeId does.
    /// </summary>
    private unsafe NodeId ParseHostNodeId(char* sNodeIdIdentifierText)
    {
        return NodeId.Parse(string.Format("ns={0};{1}", base.NamespaceIndex, new string(sNodeIdIdentifierText)));
    }

    /// <summary>
    /// Sets the variable's value and data type from the VARIANT, its status from the OPC DA
    /// quality word, its timestamp, and read or read-write access.
    /// </summary>
    private unsafe void UpdateVariable(ISystemContext context, tagVARIANT Value, UInt16 Quality, int IsWritable, ref BaseVariableState variable)
    {
        switch ((VarEnum)Value.vt)
        {
            case VarEnum.VT_I2: variable.Value = Value.iVal; variable.DataType = DataTypeIds.Int16; break;
            case VarEnum.VT_I4: variable.Value = Value.lVal; variable.DataType = DataTypeIds.Int32; break;
            case VarEnum.VT_R4: variable.Value = Value.fltVal; variable.DataType = DataTypeIds.Float; break;
            case VarEnum.VT_R8: variable.Value = Value.dblVal; variable.DataType = DataTypeIds.Double; break;
            case VarEnum.VT_DATE: variable.Value = DateTime.FromOADate(Value.date); variable.DataType = DataTypeIds.DateTime; break;
            case VarEnum.VT_BSTR: variable.Value = new string(Value.bstrVal); variable.DataType = DataTypeIds.String; break;
            case VarEnum.VT_BOOL: variable.Value = Value.boolVal != 0; variable.DataType = DataTypeIds.Boolean; break;
            case VarEnum.VT_I1: variable.Value = Value.cVal; variable.DataType = DataTypeIds.SByte; break;
            case VarEnum.VT_UI1: variable.Value = Value.bVal; variable.DataType = DataTypeIds.Byte; break;
            case VarEnum.VT_UI2: variable.Value = Value.uiVal; variable.DataType = DataTypeIds.UInt16; break;
            case VarEnum.VT_UI4: variable.Value = Value.ulVal; variable.DataType = DataTypeIds.UInt32; break;
            case VarEnum.VT_I8: variable.Value = Value.llVal; variable.DataType = DataTypeIds.Int64; break;
            case VarEnum.VT_UI8: variable.Value = Value.ullVal; variable.DataType = DataTypeIds.UInt64; break;
            case VarEnum.VT_INT: variable.Value = Value.intVal; variable.DataType = DataTypeIds.Int32; break;
            case VarEnum.VT_UINT: variable.Value = Value.uintVal; variable.DataType = DataTypeIds.UInt32; break;
        }

        // The top two bits of the OPC DA quality tell good (0xC0), uncertain (0x40) or bad.
        switch (Quality & 0xC0)
        {
            case 0xC0: variable.StatusCode = StatusCodes.Good; break;
            case 0x40: variable.StatusCode = StatusCodes.Uncertain; break;
            default: variable.StatusCode = StatusCodes.Bad; break;
        }

        variable.Timestamp = DateTime.UtcNow;
        variable.AccessLevel = (IsWritable != 0) ? (byte)(AccessLevels.CurrentRead | AccessLevels.CurrentWrite) : AccessLevels.CurrentRead;
        variable.UserAccessLevel = variable.AccessLevel;
    }

    /// <summary>
    /// Tells the monitored items of the node, if any, that its value changed.
    /// </summary>
    private void ReportValueChange(NodeState node)
    {
        CMonitoredNode monitoredNode = node.Handle as CMonitoredNode;

        if (monitoredNode != null)
        {
            lock (m_cs)
            {
                monitoredNode.ValueChanged(base.SystemContext);
            }
        }
    }

    private BaseObjectState CreateObjNode(BaseObjectState nodeParent, 
        string sDisplayName,  string sQualifiedName, string sNodeIdIdentifierText)
    {

        BaseObjectState FolderNode;

        // The qualified name is the full dotted path, which keeps folders unique across branches.
        // The display name is only the last segment.
        QualifiedName qname = new QualifiedName(sQualifiedName, base.NamespaceIndex);
        FolderNode = new BaseObjectState(nodeParent);

        //Create Node
        var nodeId = NodeId.Parse(string.Format("ns={0};{1}", base.NamespaceIndex, sNodeIdIdentifierText));
        FolderNode.Create(SystemContext, nodeId, qname, null, true);



        FolderNode.BrowseName = qname;
        FolderNode.DisplayName = sDisplayName;
        FolderNode.TypeDefinitionId = ObjectTypeIds.BaseObjectType;

        nodeParent.AddChild(FolderNode);
        nodeParent.AddReference(Opc.Ua.ReferenceTypeIds.Organizes, false, FolderNode.NodeId);

        // Dictionary.Add throws if another node already uses this identifier text.
        m_NodeDictionary.Add(FolderNode.NodeId.Format(), FolderNode.NodeId);

        AddPredefinedNode(SystemContext, FolderNode);
        return FolderNode;
    }


    /// <summary>
    /// Calculates the sampling interval for a monitored item.
    /// </summary>
    private double CalculateSamplingInterval(BaseVariableState variable, double samplingInterval)
    {
        // Requests below the variable's own minimum are raised to it before rounding up to a
        // multiple of the base interval.
        if (samplingInterval < variable.MinimumSamplingInterval)
        {
            samplingInterval = variable.MinimumSamplingInterval;
        }

        // check if sampling interval to a multiple of the minimum sampling rate.
        if (((int)samplingInterval % (int)m_minimumSamplingInterval) != 0)
        {
            samplingInterval = (int)(samplingInterval / m_minimumSamplingInterval) + 1;
            samplingInterval = m_minimumSamplingInterval * samplingInterval;
        }

        return samplingInterval;
    }


    /// <summary>
    /// Called when a monitored node is created.
    /// </summary>
    private void CreateSampledItem(double samplingInterval, CDataChangeMonitoredItem monitoredItem)
    {
        m_sampledItems.Add(monitoredItem);

        // The timer is created only when none is running. DeleteSampledItem disposes it once the
        // list empties, so the next sampled item starts a fresh one.
        if (m_samplingTimer == null)
        {
            int milliseconds = (int)m_minimumSamplingInterval;
            m_samplingTimer = new Timer(DoSample, null, milliseconds, milliseconds);
        }
    }

    /// <summary>
    /// Called when a monitored node is deleted.
    /// </summary>
    private void DeleteSampledItem(CDataChangeMonitoredItem monitoredItem)
    {
        // remove the sampled item.
        for (int ii = 0; ii < m_sampledItems.Count; ii++)
        {
            // Items are matched by reference, and only the first match is removed.
            if (Object.ReferenceEquals(monitoredItem, m_sampledItems[ii]))
            {
                m_sampledItems.RemoveAt(ii);
                break;
            }
        }

        // stop the sampling timer when the list becomes empty.
        if (m_sampledItems.Count == 0)
        {
            Timer timer = m_samplingTimer;

            if (timer != null)
            {
                timer.Dispose();
                m_samplingTimer = null;
            }
        }
    }
 


    /// <summary>
    /// Updates the monitored item with the latest values.
    /// </summary>
    protected virtual ServiceResult CreateMonitoredItem(ISystemContext context,
        NodeState source,
        uint subscriptionId,
        double publishingInterval,
        DiagnosticsMasks diagnosticsMasks,
        TimestampsToReturn timestampsToReturn,
        MonitoredItemCreateRequest itemToCreate,
        ref long globalIdCounter,
        out MonitoringFilterResult filterError,
        out IMonitoredItem monitoredItem)
    {
        ServiceResult result = null;
        DataChangeFilter filter = null;
        Range range = null;
        filterError = null;
        monitoredItem = null;

        //-------------------Fill Current Value into DataValue----------------------------//

        // create an initial value.
        DataValue initialValue = new DataValue();
        initialValue.Value = null;
        initialValue.ServerTimestamp = DateTime.UtcNow;
        initialValue.SourceTimestamp = DateTime.MinValue;
        initialValue.StatusCode = StatusCodes.Good;

        BaseVariableState foundVariable = FindPredefinedNode(source.NodeId, null) as BaseVariableState;
        
        // return Bad if the node does not exist.
        if (foundVariable == null)
        {
            result = StatusCodes.Bad;

            System.Diagnostics.Debug.WriteLine(
                String.Format("[CAOPCUANodeMgr::CreateMonitoredItem] Can not find predefined node {0}; {1}", source.DisplayName, source.NodeId));


            return result;
        }


        initialValue.StatusCode = foundVariable.StatusCode;

        // An unset timestamp is stamped with the current time on the variable itself, so later
        // samples carry it as well.
        if (foundVariable.Timestamp == DateTime.MinValue)
        {
            foundVariable.Timestamp = DateTime.UtcNow;
        }

        initialValue.Value = foundVariable.Value;
        initialValue.SourceTimestamp = foundVariable.Timestamp;

        result = StatusCodes.Good;


        // check for access error.
        if (ServiceResult.IsBad(result))
        {

            // return results if the initial value cannot be read.
            if (result.StatusCode == StatusCodes.BadAttributeIdInvalid)
            {
                return result;
            }

            initialValue.StatusCode = result.StatusCode;

            // ignore any read error.
            result = ServiceResult.Good;
        }
        //-------------------End Fill Current Value into DataValue----------------------------//


        // validate requested filter.
        MonitoringParameters parameters = itemToCreate.RequestedParameters;
        filter = null;
        range = null;

        if (!ExtensionObject.IsNull(parameters.Filter))
        {
            result = ValidateDataChangeFilter(context, source, itemToCreate.ItemToMonitor.AttributeId, parameters.Filter, out filter, out range);

            if (ServiceResult.IsBad(result))
            {
                return result;
            }
        }


        // get the manager item handle.
        CMonitoredNode monitoredNode = source.Handle as CMonitoredNode;

        // One CMonitoredNode is created per node and stored in its Handle. Every monitored item on
        // that node shares it.
        if (monitoredNode == null)
        {
            monitoredNode = new CMonitoredNode(m_server, this, source);
            source.Handle = monitoredNode;
        }

        // create the item.
        uint id = Utils.IncrementIdentifier(ref globalIdCounter);

        double samplingInterval = itemToCreate.RequestedParameters.SamplingInterval;

        // A negative sampling interval means the item samples at the subscription's publishing
        // interval.
        if (samplingInterval < 0)
        {
            samplingInterval = publishingInterval;
        }

        // if sampling is required insert sampled items sorted by interval.
        bool sampling = false;

        // Only the Value attribute of variables with a positive MinimumSamplingInterval joins the
        // sampled list. All other items are driven only by ValueChanged calls.
        if (itemToCreate.ItemToMonitor.AttributeId == Attributes.Value)
        {
            BaseVariableState variable = source as BaseVariableState;

            if (variable != null && variable.MinimumSamplingInterval > 0)
            {
                samplingInterval = CalculateSamplingInterval(variable, samplingInterval);
                sampling = true;
            }
        }
        
        
        NumericRange indexRange = itemToCreate.ItemToMonitor.ParsedIndexRange;

         // create the item.          
        CDataChangeMonitoredItem datachangeItem = monitoredNode.CreateDataChangeItem(
            context,
            id,
            itemToCreate.ItemToMonitor.AttributeId,
            indexRange,
            itemToCreate.ItemToMonitor.DataEncoding,
            diagnosticsMasks,
            timestampsToReturn,
            itemToCreate.MonitoringMode,
            itemToCreate.RequestedParameters.ClientHandle,
            samplingInterval,
            itemToCreate.RequestedParameters.QueueSize,
            itemToCreate.RequestedParameters.DiscardOldest,
            filter,
            range,
            true);


        // update sampling interval.
        if (sampling)
        {
            CreateSampledItem(samplingInterval, datachangeItem);
        }


        // report the initial value.
        datachangeItem.QueueValue(initialValue, null);

        monitoredItem = datachangeItem;

        return ServiceResult.Good;
    }


    /// <summary>
    /// Deletes a monitored item.
    /// </summary>
    protected virtual ServiceResult DeleteMonitoredItem(
        ISystemContext context,
        IMonitoredItem monitoredItem, out bool processed)
    {
        processed = false;
        // check if the monitored node exists in the external system.
        CMonitoredNode monitoredNode = monitoredItem.ManagerHandle as CMonitoredNode;

        if (monitoredNode == null)
        {
            return ServiceResult.Good;
        }

        NodeState node = FindPredefinedNode(monitoredNode.Node.NodeId, null);

        if (node == null)
        {
            return ServiceResult.Good;
        }
        
        processed = true;
        CDataChangeMonitoredItem dataChangeItem = monitoredItem as CDataChangeMonitoredItem;

        BaseVariableState variable = monitoredNode.Node as BaseVariableState;

          if (dataChangeItem.AttributeId == Attributes.Value &&
                variable.MinimumSamplingInterval > 0)
            {
                DeleteSampledItem(dataChangeItem);
            }

        monitoredNode.DeleteItem(dataChangeItem);
        return ServiceResult.Good;
    }

    /// <summary>
    /// Modifies an item being monitored.
    /// </summary>
    protected virtual ServiceResult ModifyMonitoredItem(
        ISystemContext context,
        DiagnosticsMasks diagnosticsMasks,
        TimestampsToReturn timestampsToReturn,
        IMonitoredItem monitoredItem,
        MonitoredItemModifyRequest itemToModify,
        out MonitoringFilterResult filterError)
    {
        Utils.Trace("[CAOPCUANodeMgr::ModifyMonitoredItem] begin");

        DataChangeFilter filter = null;
        Range range = null;
        filterError = null;

        // check if the monitored node exists in the external system.
        CMonitoredNode monitoredNode = monitoredItem.ManagerHandle as CMonitoredNode;

        if (monitoredNode == null)
        {
            return ServiceResult.Good;
        }

        NodeState node = FindPredefinedNode(monitoredNode.Node.NodeId, null);

        if (node == null)
        {
             return ServiceResult.Good;
        }
        

        // The request is marked processed before the filter is validated, so a filter error is
        // final for this item and no other manager retries it.
        itemToModify.Processed = true;


        // check for a value update.
        CDataChangeMonitoredItem dataChangeItem = monitoredItem as CDataChangeMonitoredItem;


        // validate requested filter.
        MonitoringParameters parameters = itemToModify.RequestedParameters;
        filter = null;
        range = null;

        if (!ExtensionObject.IsNull(parameters.Filter))
        {
            ServiceResult result = ValidateDataChangeFilter(context, monitoredNode.Node, dataChangeItem.AttributeId, parameters.Filter, out filter, out range);

            if (ServiceResult.IsBad(result))
            {
                return result;
            }
        }



        double samplingInterval = itemToModify.RequestedParameters.SamplingInterval;

        // Sampling-list membership is decided at creation. A modify only re-rounds the interval
        // and never adds or removes the item from the timer's list.
        if (dataChangeItem.AttributeId == Attributes.Value)
        {
            BaseVariableState variable = monitoredNode.Node as BaseVariableState;

            if (variable.MinimumSamplingInterval > 0)
            {
                samplingInterval = CalculateSamplingInterval(variable, samplingInterval);
            }
        }


        // update the monitored item.
        dataChangeItem.Modify(
            diagnosticsMasks,
            timestampsToReturn,
            itemToModify.RequestedParameters.ClientHandle,
            samplingInterval,
            itemToModify.RequestedParameters.QueueSize,
            itemToModify.RequestedParameters.DiscardOldest,
            filter,
            range);

        Utils.Trace("[CAOPCUANodeMgr::ModifyMonitoredItem] end");

        return ServiceResult.Good;
    }


    /// <summary>
    /// Validates a node before it can be used to create/modify a monitored item.
    /// </summary>
    protected virtual bool ValidateNode(ServerSystemContext context, NodeState node)
    {
        // check if the node requires validation.
        if (!node.ValidationRequired)
        {
            return true;
        }

        // use the normal validation logic.
        return node.Validate(context);
    }



    /// <summary>
    /// Validates a requested data change filter.
    /// </summary>
    protected ServiceResult ValidateDataChangeFilter(
        ISystemContext context,
        NodeState source,
        uint attributeId,
        ExtensionObject requestedFilter,
        out DataChangeFilter filter,
        out Range range)
    {
        filter = null;
        range = null;

        // check for valid filter type.
        filter = requestedFilter.Body as DataChangeFilter;

        // Any filter body other than DataChangeFilter, such as an event or aggregate filter, is
        // rejected.
        if (filter == null)
        {
            return StatusCodes.BadMonitoredItemFilterUnsupported;
        }

        // check for invalid attribute.
        if (attributeId != Attributes.Value)
        {
            return StatusCodes.BadMonitoredItemFilterUnsupported;
        }

        // check for a variable.
        BaseVariableState variable = source as BaseVariableState;

        if (variable == null)
        {
            return StatusCodes.BadMonitoredItemFilterUnsupported;
        }

        // check datatype.
        if (filter.DeadbandType != (uint)DeadbandType.None)
        {
            if (!TypeInfo.IsNumericType(TypeInfo.GetBuiltInType(variable.DataType, base.Server.TypeTree)))
            {
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }
        }

        // validate filter.
        ServiceResult result = filter.Validate();

        if (ServiceResult.IsBad(result))
        {
            return result;
        }

        // check if percent deadband is supported.
        if (filter.DeadbandType == (uint)DeadbandType.Percent)
        {
            // must have engineering units
            BaseVariableState euInformation = variable.FindChild(context, new QualifiedName("EU Units", base.NamespaceIndex)) as BaseVariableState;

            if (euInformation == null)
            {
                return StatusCodes.BadMonitoredItemFilterUnsupported;
            }

            // return the range.
            range = new Range(0, 0);
        }

        // Callers get a null filter and range when no filter was requested, so the item then
        // reports every change.
        return ServiceResult.Good;
    }











    protected object GetManagerHandle(ISystemContext context, NodeId nodeId, IDictionary<NodeId, NodeState> cache)
    {
        lock (m_cs)
        {
            // Returning null for foreign namespaces makes CreateMonitoredItems skip the item
            // without marking it processed.
            if (!IsNodeIdInNamespace(nodeId))
            {
                return null;
            }

            return FindPredefinedNode(nodeId, null);

        }
    }


    #endregion

    #region Private Fields


    private Opc.Ua.FolderState m_root;
    private Opc.Ua.BaseObjectState m_ioLogik;
    private List<Opc.Ua.BaseInstanceState> m_ModuleList;

    private List<CDataChangeMonitoredItem> m_sampledItems;
    private double m_minimumSamplingInterval;
    private object m_cs;

    private uint m_dwNextNodeId;
    private Dictionary<string, NodeId> m_NodeDictionary;
    private Timer m_samplingTimer;


    #endregion

    #region Demo Server CreateServerTimezoneNode
    protected void CreateServerTimezoneNode()
    {
        // The property hangs under the Server object, which the diagnostics node manager owns, but
        // the property itself is registered in this manager's namespace.
        ServerObjectState server = (ServerObjectState)m_server.DiagnosticsNodeManager.FindPredefinedNode(ObjectIds.Server, null);

        PropertyState<Int16> serverTimezone = new PropertyState<Int16>(server);
        serverTimezone.TypeDefinitionId = VariableTypeIds.PropertyType;
        serverTimezone.MinimumSamplingInterval = 0;
        serverTimezone.Historizing = false;
        serverTimezone.ReferenceTypeId = Opc.Ua.ReferenceTypeIds.HasProperty;
        // The identifier is a fixed string, so clients find the property at the same node id after
        // every restart.
        serverTimezone.Create(
                    base.SystemContext,
                    new NodeId("{9322EC99-5937-4d53-864F-6E1FFE00FA5A}", base.NamespaceIndex),
                    new QualifiedName("Server Time Bias", base.NamespaceIndex),
                    null,
                    true);


        serverTimezone.ValueRank = ValueRanks.Scalar;
        serverTimezone.DisplayName = serverTimezone.BrowseName.Name;
        serverTimezone.AccessLevel = AccessLevels.CurrentRead;
        serverTimezone.UserAccessLevel = AccessLevels.CurrentRead;
        // The stack's time-zone offset is in minutes and is negated here into a bias. A zone at
        // UTC+1 has offset 60 and is stored as -60.
        serverTimezone.Value = (short)-Utils.GetTimeZoneInfo().Offset;
        server.AddChild(serverTimezone);
        AddPredefinedNode(base.SystemContext, serverTimezone);

       
    }
    #endregion



}
