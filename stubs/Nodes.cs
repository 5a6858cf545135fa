// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua), which no package registry here serves:
// the nodes of the address space, with their children and references. Written from the callers
// in src/; only what they use.
using System;
using System.Collections.Generic;

namespace Opc.Ua
{
    public interface ISystemContext { }

    public interface IReference
    {
        NodeId ReferenceTypeId { get; }
        bool IsInverse { get; }
        NodeId TargetId { get; }
    }

    public class NodeStateReference : IReference
    {
        public NodeStateReference(NodeId referenceTypeId, bool isInverse, NodeId targetId)
        {
            ReferenceTypeId = referenceTypeId;
            IsInverse = isInverse;
            TargetId = targetId;
        }
        public NodeId ReferenceTypeId { get; }
        public bool IsInverse { get; }
        public NodeId TargetId { get; }
    }

    public delegate ServiceResult NodeValueSimpleEventHandler(ISystemContext context, NodeState node, ref object value);

    public class NodeState
    {
        private readonly List<BaseInstanceState> m_children = new List<BaseInstanceState>();
        private readonly List<IReference> m_references = new List<IReference>();

        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public string SymbolicName { get; set; }
        public object Handle { get; set; }
        public bool ValidationRequired { get; set; }
        public IList<IReference> References => m_references.AsReadOnly();

        public virtual bool Validate(ISystemContext context) => true;

        /// <summary>Sets the ids and names; a null display name keeps the one already set.</summary>
        public void Create(ISystemContext context, NodeId nodeId, QualifiedName browseName, LocalizedText displayName, bool assignNodeIds)
        {
            // The assignNodeIds argument is ignored in this stub, so children keep whatever NodeId
            // they were given. In the library, true makes Create assign node ids to the children
            // as well.
            NodeId = nodeId;
            BrowseName = browseName;
            DisplayName = displayName ?? DisplayName ?? browseName.Name;
        }

        public void AddChild(BaseInstanceState child)
        {
            child.Parent = this;
            m_children.Add(child);
        }

        public void RemoveChild(BaseInstanceState child) => m_children.Remove(child);
        public void GetChildren(ISystemContext context, IList<BaseInstanceState> children) => m_children.ForEach(children.Add);

        public BaseInstanceState FindChild(ISystemContext context, QualifiedName browseName) =>
            m_children.Find(child => child.BrowseName.Name == browseName.Name && child.BrowseName.NamespaceIndex == browseName.NamespaceIndex);

        public void AddReference(NodeId referenceTypeId, bool isInverse, NodeId targetId) =>
            m_references.Add(new NodeStateReference(referenceTypeId, isInverse, targetId));

        public bool RemoveReference(NodeId referenceTypeId, bool isInverse, NodeId targetId) =>
            m_references.RemoveAll(r => r.ReferenceTypeId.Equals(referenceTypeId) && r.IsInverse == isInverse && r.TargetId.Equals(targetId)) > 0;
    }

    public class BaseInstanceState : NodeState
    {
        public BaseInstanceState(NodeState parent) { Parent = parent; }
        public NodeState Parent { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId TypeDefinitionId { get; set; }
    }

    public class BaseObjectState : BaseInstanceState
    {
        public BaseObjectState(NodeState parent) : base(parent) { TypeDefinitionId = ObjectTypeIds.BaseObjectType; }
    }

    public class FolderState : BaseObjectState
    {
        public FolderState(NodeState parent) : base(parent) { TypeDefinitionId = ObjectTypeIds.FolderType; }
    }

    public class ServerObjectState : BaseObjectState
    {
        public ServerObjectState(NodeState parent) : base(parent) { }
    }

    public class BaseVariableState : BaseInstanceState
    {
        public BaseVariableState(NodeState parent) : base(parent) { }
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime Timestamp { get; set; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public byte AccessLevel { get; set; }
        public byte UserAccessLevel { get; set; }
        public double MinimumSamplingInterval { get; set; }
        public bool Historizing { get; set; }
        public NodeValueSimpleEventHandler OnSimpleReadValue { get; set; }
        public NodeValueSimpleEventHandler OnSimpleWriteValue { get; set; }
    }

    public class DataItemState : BaseVariableState
    {
        public DataItemState(NodeState parent) : base(parent) { }
        public PropertyState<string> Definition { get; set; }
        public PropertyState<double> ValuePrecision { get; set; }
    }

    public class PropertyState : BaseVariableState
    {
        public PropertyState(NodeState parent) : base(parent) { }
    }

    public class PropertyState<T> : PropertyState
    {
        public PropertyState(NodeState parent) : base(parent) { }
    }
}
