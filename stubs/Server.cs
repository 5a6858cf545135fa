// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua.Server), which no package registry here
// serves: the server, its internals, the node managers and, in place of the wire protocol, the
// client calls (sessions, read, write, browse, subscriptions). Written from the callers in src/.
using System;
using System.Collections.Generic;

namespace Opc.Ua.Server
{
    public class ServerProperties
    {
        public string ManufacturerName { get; set; }
        public string ProductName { get; set; }
        public string ProductUri { get; set; }
        public string SoftwareVersion { get; set; }
        public string BuildNumber { get; set; }
        public DateTime BuildDate { get; set; }
    }

    public class OperationContext
    {
        public Session Session { get; set; }
        public DiagnosticsMasks DiagnosticsMask { get; set; }
    }

    public class ServerSystemContext : ISystemContext
    {
        public OperationContext OperationContext { get; private set; }
        public ServerSystemContext Copy(OperationContext context) => new ServerSystemContext { OperationContext = context };
    }

    public class Session
    {
        public UserIdentity Identity { get; set; }
    }

    public class ImpersonateEventArgs : EventArgs
    {
        public ImpersonateEventArgs(UserIdentityToken newIdentity) { NewIdentity = newIdentity; }
        public UserIdentityToken NewIdentity { get; }
        public UserIdentity Identity { get; set; }
    }

    public delegate void ImpersonateEventHandler(Session session, ImpersonateEventArgs args);

    public class SessionManager
    {
        public event ImpersonateEventHandler ImpersonateUser;
        internal void OnImpersonateUser(Session session, ImpersonateEventArgs args) => ImpersonateUser?.Invoke(session, args);
    }

    public class ServerDiagnosticsSummaryDataType
    {
        public uint CurrentSessionCount { get; set; }
    }

    public class NamespaceTable : List<string>
    {
        public ushort GetIndexOrAppend(string uri)
        {
            if (!Contains(uri)) Add(uri);
            return (ushort)IndexOf(uri);
        }
    }

    public interface IServerInternal
    {
        NamespaceTable NamespaceUris { get; }
        TypeTable TypeTree { get; }
        SessionManager SessionManager { get; }
        ServerDiagnosticsSummaryDataType ServerDiagnostics { get; }
        MasterNodeManager NodeManager { get; }
        DiagnosticsNodeManager DiagnosticsNodeManager { get; }
        ServerState CurrentState { get; }
    }

    public class ServerInternalData : IServerInternal
    {
        public ServerInternalData(ApplicationConfiguration configuration)
        {
            NamespaceUris = new NamespaceTable { "http://opcfoundation.org/UA/", configuration.ApplicationUri };
        }
        public NamespaceTable NamespaceUris { get; }
        public TypeTable TypeTree { get; } = new TypeTable();
        public SessionManager SessionManager { get; } = new SessionManager();
        public ServerDiagnosticsSummaryDataType ServerDiagnostics { get; } = new ServerDiagnosticsSummaryDataType();
        public MasterNodeManager NodeManager { get; set; }
        public DiagnosticsNodeManager DiagnosticsNodeManager => NodeManager.DiagnosticsNodeManager;
        public ServerState CurrentState { get; set; } = ServerState.Shutdown;
    }

    public class StandardServer
    {
        private ServerInternalData m_serverInternal;
        private readonly HashSet<Session> m_sessions = new HashSet<Session>();
        private uint m_lastSubscriptionId;

        protected IServerInternal ServerInternal => m_serverInternal;

        public void Start(ApplicationConfiguration configuration)
        {
            // The ServerProperties returned by LoadServerProperties are discarded in this stub.
            // The library keeps them as the server's properties.
            LoadServerProperties();
            OnServerStarting(configuration);
            m_serverInternal = new ServerInternalData(configuration);
            m_serverInternal.NodeManager = CreateMasterNodeManager(m_serverInternal, configuration);
            m_serverInternal.NodeManager.Startup();
            // Start leaves CurrentState at Shutdown, so ActivateSession throws BadServerHalted
            // until a subclass calls SetServerState(ServerState.Running). The library's Start sets
            // the state to Running itself.
            OnServerStarted(m_serverInternal);
        }

        public void Stop()
        {
            SetServerState(ServerState.Shutdown);
            m_serverInternal.NodeManager.Shutdown();
        }

        protected void SetServerState(ServerState state) => m_serverInternal.CurrentState = state;
        protected virtual ServerProperties LoadServerProperties() => new ServerProperties();
        protected virtual void OnServerStarting(ApplicationConfiguration configuration) { }
        protected virtual void OnServerStarted(IServerInternal server) { }

        protected virtual MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration) =>
            new MasterNodeManager(server, configuration, null);

        /// <summary>Opens a session for the token; the ImpersonateUser handlers may refuse it by throwing.</summary>
        public Session ActivateSession(UserIdentityToken identityToken)
        {
            if (m_serverInternal.CurrentState != ServerState.Running)
            {
                throw new ServiceResultException(StatusCodes.BadServerHalted);
            }
            Session session = new Session();
            ImpersonateEventArgs args = new ImpersonateEventArgs(identityToken) { Identity = new UserIdentity(identityToken) };
            m_serverInternal.SessionManager.OnImpersonateUser(session, args);
            session.Identity = args.Identity;
            m_sessions.Add(session);
            m_serverInternal.ServerDiagnostics.CurrentSessionCount = (uint)m_sessions.Count;
            return session;
        }

        public void CloseSession(Session session)
        {
            m_sessions.Remove(session);
            m_serverInternal.ServerDiagnostics.CurrentSessionCount = (uint)m_sessions.Count;
        }

        public DataValue Read(Session session, NodeId nodeId)
        {
            BaseVariableState variable = m_serverInternal.NodeManager.FindNode(nodeId) as BaseVariableState;
            if (variable == null) return new DataValue { StatusCode = StatusCodes.BadNodeIdUnknown };
            // Only the Value attribute is served, and only AccessLevel is checked in this stub.
            // The library also checks UserAccessLevel and answers BadUserAccessDenied when it
            // lacks the bit.
            if ((variable.AccessLevel & AccessLevels.CurrentRead) == 0) return new DataValue { StatusCode = StatusCodes.BadNotReadable };

            object value = variable.Value;
            ServiceResult result = variable.OnSimpleReadValue?.Invoke(Context(session), variable, ref value);
            if (ServiceResult.IsBad(result)) return new DataValue { StatusCode = result.StatusCode };
            return new DataValue { Value = value, StatusCode = variable.StatusCode, SourceTimestamp = variable.Timestamp, ServerTimestamp = DateTime.UtcNow };
        }

        public StatusCode Write(Session session, NodeId nodeId, object value)
        {
            BaseVariableState variable = m_serverInternal.NodeManager.FindNode(nodeId) as BaseVariableState;
            if (variable == null) return StatusCodes.BadNodeIdUnknown;
            if ((variable.AccessLevel & AccessLevels.CurrentWrite) == 0) return StatusCodes.BadNotWritable;
            // In this stub, a value passed to a handler is never stored in Value. With no handler,
            // the value is stored without a data type check. The library checks the type first
            // (BadTypeMismatch) and stores the value once the handler returns a good result.
            if (variable.OnSimpleWriteValue == null)
            {
                variable.Value = value;
                return StatusCodes.Good;
            }
            return variable.OnSimpleWriteValue(Context(session), variable, ref value).StatusCode;
        }

        /// <summary>The targets of the node's forward references, then its children that these don't name.</summary>
        public IList<ReferenceDescription> Browse(Session session, NodeId nodeId)
        {
            NodeState node = m_serverInternal.NodeManager.FindNode(nodeId);
            if (node == null) throw new ServiceResultException(StatusCodes.BadNodeIdUnknown);

            List<ReferenceDescription> results = new List<ReferenceDescription>();
            foreach (IReference reference in node.References)
            {
                NodeState target = m_serverInternal.NodeManager.FindNode(reference.TargetId);
                if (!reference.IsInverse && target != null)
                {
                    results.Add(new ReferenceDescription { ReferenceTypeId = reference.ReferenceTypeId, NodeId = target.NodeId, BrowseName = target.BrowseName });
                }
            }
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            node.GetChildren(null, children);
            foreach (BaseInstanceState child in children.FindAll(child => !results.Exists(result => result.NodeId.Equals(child.NodeId))))
            {
                results.Add(new ReferenceDescription { ReferenceTypeId = child.ReferenceTypeId, NodeId = child.NodeId, BrowseName = child.BrowseName });
            }
            return results;
        }

        public Subscription CreateSubscription(Session session, double publishingInterval) =>
            new Subscription(m_serverInternal.NodeManager, new OperationContext { Session = session }, ++m_lastSubscriptionId, publishingInterval);

        private static ServerSystemContext Context(Session session) => new ServerSystemContext().Copy(new OperationContext { Session = session });
    }

    public interface IMonitoredItem
    {
        uint Id { get; }
        object ManagerHandle { get; }
        void Publish(Queue<MonitoredItemNotification> notifications);
    }

    public interface INodeManager : IDisposable
    {
        void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences);
        void DeleteAddressSpace();
        NodeState FindPredefinedNode(NodeId nodeId, Type expectedType);

        void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn,
            IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors,
            IList<IMonitoredItem> monitoredItems, ref long globalIdCounter);
        void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems,
            IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors);
        void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems,
            IList<bool> processedItems, IList<ServiceResult> errors);
        void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors);
    }

    public class CustomNodeManager2 : INodeManager
    {
        private readonly Dictionary<NodeId, NodeState> m_predefinedNodes = new Dictionary<NodeId, NodeState>();
        private readonly ushort[] m_namespaceIndexes;

        protected CustomNodeManager2(IServerInternal server, ApplicationConfiguration configuration, params string[] namespaceUris)
        {
            Server = server;
            m_namespaceIndexes = Array.ConvertAll(namespaceUris, server.NamespaceUris.GetIndexOrAppend);
        }

        public IServerInternal Server { get; }
        public ServerSystemContext SystemContext { get; } = new ServerSystemContext();
        public ushort NamespaceIndex => m_namespaceIndexes[0];

        public virtual void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences) { }
        public virtual void DeleteAddressSpace() => m_predefinedNodes.Clear();

        /// <summary>Registers the node and its children.</summary>
        protected void AddPredefinedNode(ISystemContext context, NodeState node)
        {
            m_predefinedNodes[node.NodeId] = node;
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            node.GetChildren(context, children);
            children.ForEach(child => AddPredefinedNode(context, child));
        }

        /// <summary>Unregisters the node and its children.</summary>
        protected bool DeleteNode(ISystemContext context, NodeId nodeId)
        {
            NodeState node = FindPredefinedNode(nodeId, null);
            if (node == null) return false;
            m_predefinedNodes.Remove(nodeId);
            List<BaseInstanceState> children = new List<BaseInstanceState>();
            node.GetChildren(context, children);
            children.ForEach(child => DeleteNode(context, child.NodeId));
            return true;
        }

        public NodeState FindPredefinedNode(NodeId nodeId, Type expectedType)
        {
            NodeState node;
            m_predefinedNodes.TryGetValue(nodeId, out node);
            return expectedType == null || expectedType.IsInstanceOfType(node) ? node : null;
        }

        protected bool IsNodeIdInNamespace(NodeId nodeId) => Array.IndexOf(m_namespaceIndexes, nodeId.NamespaceIndex) >= 0;

        /// <summary>
        /// These monitored item methods do nothing in this stub, so items exist only where a
        /// subclass overrides them. Any request that no override marks Processed ends as
        /// BadNodeIdUnknown in MasterNodeManager. The library's CustomNodeManager2 handles
        /// monitored items for the nodes it owns.
        /// </summary>
        public virtual void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn,
            IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors,
            IList<IMonitoredItem> monitoredItems, ref long globalIdCounter) { }
        public virtual void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems,
            IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors, IList<MonitoringFilterResult> filterErrors) { }
        public virtual void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems,
            IList<bool> processedItems, IList<ServiceResult> errors) { }
        public virtual void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors) { }

        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }

        protected class ReadWriteOperationState
        {
            public NodeState Source;
            public int Index;
        }
    }

    /// <summary>Holds the standard nodes that src/ links to: the Objects folder and the Server object.</summary>
    public class DiagnosticsNodeManager : CustomNodeManager2
    {
        public DiagnosticsNodeManager(IServerInternal server, ApplicationConfiguration configuration)
            : base(server, configuration, "http://opcfoundation.org/UA/") { }

        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            // Only these two standard nodes exist in this stub, so other standard nodes such as
            // the server status variables give BadNodeIdUnknown. The library builds them.
            FolderState objects = new FolderState(null);
            objects.Create(SystemContext, ObjectIds.ObjectsFolder, new QualifiedName("Objects"), null, true);
            ServerObjectState server = new ServerObjectState(objects);
            server.Create(SystemContext, ObjectIds.Server, new QualifiedName("Server"), null, true);
            objects.AddReference(ReferenceTypeIds.Organizes, false, server.NodeId);
            AddPredefinedNode(SystemContext, objects);
            AddPredefinedNode(SystemContext, server);
        }
    }

    public class MasterNodeManager
    {
        private readonly List<INodeManager> m_nodeManagers = new List<INodeManager>();
        internal long m_lastMonitoredItemId;

        /// <summary>
        /// The dynamicNamespaceUri argument is ignored in this stub. The library adds that URI to
        /// the server's namespace table.
        /// </summary>
        public MasterNodeManager(IServerInternal server, ApplicationConfiguration configuration, string dynamicNamespaceUri, params INodeManager[] additionalManagers)
        {
            DiagnosticsNodeManager = new DiagnosticsNodeManager(server, configuration);
            m_nodeManagers.Add(DiagnosticsNodeManager);
            m_nodeManagers.AddRange(additionalManagers);
        }

        public DiagnosticsNodeManager DiagnosticsNodeManager { get; }

        /// <summary>Builds each address space, then joins the external references to their source nodes.</summary>
        public void Startup()
        {
            Dictionary<NodeId, IList<IReference>> externalReferences = new Dictionary<NodeId, IList<IReference>>();
            m_nodeManagers.ForEach(nodeManager => nodeManager.CreateAddressSpace(externalReferences));
            foreach (KeyValuePair<NodeId, IList<IReference>> entry in externalReferences)
            {
                foreach (IReference reference in entry.Value)
                {
                    FindNode(entry.Key)?.AddReference(reference.ReferenceTypeId, reference.IsInverse, reference.TargetId);
                }
            }
        }

        public void Shutdown()
        {
            foreach (INodeManager nodeManager in m_nodeManagers)
            {
                nodeManager.DeleteAddressSpace();
                nodeManager.Dispose();
            }
        }

        public NodeState FindNode(NodeId nodeId)
        {
            foreach (INodeManager nodeManager in m_nodeManagers)
            {
                NodeState node = nodeManager.FindPredefinedNode(nodeId, null);
                if (node != null) return node;
            }
            return null;
        }

        /// <summary>Passes the items to each node manager in turn; what none claims is an unknown node.</summary>
        public void CreateMonitoredItems(OperationContext context, uint subscriptionId, double publishingInterval, TimestampsToReturn timestampsToReturn,
            IList<MonitoredItemCreateRequest> itemsToCreate, IList<ServiceResult> errors, IList<IMonitoredItem> monitoredItems)
        {
            MonitoringFilterResult[] filterErrors = new MonitoringFilterResult[itemsToCreate.Count];
            foreach (INodeManager nodeManager in m_nodeManagers)
            {
                nodeManager.CreateMonitoredItems(context, subscriptionId, publishingInterval, timestampsToReturn, itemsToCreate, errors, filterErrors, monitoredItems, ref m_lastMonitoredItemId);
            }
            for (int ii = 0; ii < itemsToCreate.Count; ii++)
            {
                if (!itemsToCreate[ii].Processed) errors[ii] = StatusCodes.BadNodeIdUnknown;
            }
        }

        public void ModifyMonitoredItems(OperationContext context, TimestampsToReturn timestampsToReturn, IList<IMonitoredItem> monitoredItems,
            IList<MonitoredItemModifyRequest> itemsToModify, IList<ServiceResult> errors)
        {
            MonitoringFilterResult[] filterErrors = new MonitoringFilterResult[itemsToModify.Count];
            m_nodeManagers.ForEach(nodeManager => nodeManager.ModifyMonitoredItems(context, timestampsToReturn, monitoredItems, itemsToModify, errors, filterErrors));
        }

        public void SetMonitoringMode(OperationContext context, MonitoringMode monitoringMode, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors) =>
            m_nodeManagers.ForEach(nodeManager => nodeManager.SetMonitoringMode(context, monitoringMode, monitoredItems, processedItems, errors));

        public void DeleteMonitoredItems(OperationContext context, IList<IMonitoredItem> monitoredItems, IList<bool> processedItems, IList<ServiceResult> errors) =>
            m_nodeManagers.ForEach(nodeManager => nodeManager.DeleteMonitoredItems(context, monitoredItems, processedItems, errors));
    }

    /// <summary>A client's subscription: its monitored items by id, and Publish in place of the publish requests.</summary>
    public class Subscription
    {
        private readonly MasterNodeManager m_nodeManager;
        private readonly OperationContext m_context;
        private readonly Dictionary<uint, IMonitoredItem> m_monitoredItems = new Dictionary<uint, IMonitoredItem>();

        public Subscription(MasterNodeManager nodeManager, OperationContext context, uint id, double publishingInterval)
        {
            m_nodeManager = nodeManager;
            m_context = context;
            Id = id;
            PublishingInterval = publishingInterval;
        }

        public uint Id { get; }
        public double PublishingInterval { get; }

        public IList<MonitoredItemCreateResult> CreateMonitoredItems(TimestampsToReturn timestampsToReturn, IList<MonitoredItemCreateRequest> itemsToCreate)
        {
            ServiceResult[] errors = new ServiceResult[itemsToCreate.Count];
            IMonitoredItem[] monitoredItems = new IMonitoredItem[itemsToCreate.Count];
            m_nodeManager.CreateMonitoredItems(m_context, Id, PublishingInterval, timestampsToReturn, itemsToCreate, errors, monitoredItems);
            List<MonitoredItemCreateResult> results = new List<MonitoredItemCreateResult>();
            for (int ii = 0; ii < itemsToCreate.Count; ii++)
            {
                if (monitoredItems[ii] != null) m_monitoredItems[monitoredItems[ii].Id] = monitoredItems[ii];
                results.Add(new MonitoredItemCreateResult { StatusCode = errors[ii], MonitoredItemId = monitoredItems[ii]?.Id ?? 0 });
            }
            return results;
        }

        public IList<ServiceResult> ModifyMonitoredItems(TimestampsToReturn timestampsToReturn, IList<MonitoredItemModifyRequest> itemsToModify)
        {
            ServiceResult[] errors;
            bool[] processed;
            IMonitoredItem[] monitoredItems = Find(new List<MonitoredItemModifyRequest>(itemsToModify).ConvertAll(item => item.MonitoredItemId), out errors, out processed);
            for (int ii = 0; ii < itemsToModify.Count; ii++)
            {
                itemsToModify[ii].Processed = processed[ii];
            }
            m_nodeManager.ModifyMonitoredItems(m_context, timestampsToReturn, monitoredItems, itemsToModify, errors);
            return errors;
        }

        public IList<ServiceResult> SetMonitoringMode(MonitoringMode monitoringMode, IList<uint> monitoredItemIds)
        {
            ServiceResult[] errors;
            bool[] processed;
            IMonitoredItem[] monitoredItems = Find(monitoredItemIds, out errors, out processed);
            m_nodeManager.SetMonitoringMode(m_context, monitoringMode, monitoredItems, processed, errors);
            return errors;
        }

        public IList<ServiceResult> DeleteMonitoredItems(IList<uint> monitoredItemIds)
        {
            ServiceResult[] errors;
            bool[] processed;
            IMonitoredItem[] monitoredItems = Find(monitoredItemIds, out errors, out processed);
            m_nodeManager.DeleteMonitoredItems(m_context, monitoredItems, processed, errors);
            foreach (uint id in monitoredItemIds)
            {
                m_monitoredItems.Remove(id);
            }
            return errors;
        }

        /// <summary>The values that the monitored items have queued since the last call.</summary>
        public IList<MonitoredItemNotification> Publish()
        {
            Queue<MonitoredItemNotification> notifications = new Queue<MonitoredItemNotification>();
            foreach (IMonitoredItem monitoredItem in m_monitoredItems.Values)
            {
                monitoredItem.Publish(notifications);
            }
            return notifications.ToArray();
        }

        /// <summary>Looks the items up; an unknown id is answered here and marked processed.</summary>
        private IMonitoredItem[] Find(IList<uint> monitoredItemIds, out ServiceResult[] errors, out bool[] processed)
        {
            IMonitoredItem[] monitoredItems = new IMonitoredItem[monitoredItemIds.Count];
            errors = new ServiceResult[monitoredItemIds.Count];
            processed = new bool[monitoredItemIds.Count];
            for (int ii = 0; ii < monitoredItemIds.Count; ii++)
            {
                processed[ii] = !m_monitoredItems.TryGetValue(monitoredItemIds[ii], out monitoredItems[ii]);
                errors[ii] = processed[ii] ? StatusCodes.BadMonitoredItemIdInvalid : ServiceResult.Good;
            }
            return monitoredItems;
        }
    }
}
