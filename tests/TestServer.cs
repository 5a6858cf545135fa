/*
 * Wraps CAOPCUAServer for tests. The constructor starts it with user-name and certificate token
 * policies added. Unless open is false, it then opens the server to clients, activates one
 * anonymous session and creates a subscription that Monitor and Published use. The host-facing
 * helpers pin strings and pass pointers, addressing tags as "s=" plus the dotted name, while Id,
 * Read, Browse and Variable reach the same nodes from the session side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Opc.Ua;
using Opc.Ua.Server;

/// <summary>
/// A started server, opened with one anonymous session and a subscription unless told otherwise,
/// and the host's calls as the native host makes them.
/// </summary>
unsafe class TestServer : IDisposable
{
    public readonly CAOPCUAServer Server = new CAOPCUAServer();
    /// <summary>
    /// Taken as the last registered namespace, which is where the tags created through the host are
    /// looked up.
    /// </summary>
    public readonly ushort NamespaceIndex;
    /// <summary>
    /// Session and Subscription stay null when constructed with open false, so helpers that use
    /// them need an opened server.
    /// </summary>
    public readonly Session Session;
    public readonly Subscription Subscription;

    public TestServer(bool open = true)
    {
        ApplicationConfiguration configuration = new ApplicationConfiguration { ApplicationUri = "urn:localhost:Tests" };
        configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy(UserTokenType.UserName));
        configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy(UserTokenType.Certificate));
        Server.Start(configuration);
        NamespaceIndex = (ushort)(Server.GetServerInstance().NamespaceUris.Count - 1);
        if (open)
        {
            Server.StartReceiveClientConnection();
            Session = Server.ActivateSession(new AnonymousIdentityToken());
            Subscription = Server.CreateSubscription(Session, 100);
        }
    }

    public static tagVARIANT Variant(object value)
    {
        tagVARIANT variant = new tagVARIANT();
        // Picks the variant type from the CLR type: int, double and bool map to I4, R8 and BOOL,
        // with true stored as -1. Anything else is cast to string and stored as a BSTR, so any
        // other type fails the cast.
        if (value is int) { variant.vt = (ushort)VarEnum.VT_I4; variant.lVal = (int)value; }
        else if (value is double) { variant.vt = (ushort)VarEnum.VT_R8; variant.dblVal = (double)value; }
        else if (value is bool) { variant.vt = (ushort)VarEnum.VT_BOOL; variant.boolVal = (short)((bool)value ? -1 : 0); }
        else { variant.vt = (ushort)VarEnum.VT_BSTR; variant.bstrVal = (char*)Marshal.StringToBSTR((string)value); }
        return variant;
    }

    /// <summary>Creates a tag; every folder prefix and the tag get the node id "s=prefix".</summary>
    public int CreateTag(string name, tagVARIANT value, ushort quality = 0xC0, bool writable = true)
    {
        // For "Line1.Motor.Speed" the map is Line1 → s=Line1, Line1.Motor → s=Line1.Motor and
        // Line1.Motor.Speed → s=Line1.Motor.Speed, one entry per prefix including the full name.
        string[] parts = name.Split('.');
        Dictionary<string, string> mapNameNodeId = Enumerable.Range(1, parts.Length).Select(n => string.Join(".", parts, 0, n)).ToDictionary(prefix => prefix, prefix => "s=" + prefix);
        // fixed pins the string so its characters can be passed as a pointer for the whole call.
        // value is a local copy, so its address is stable as well.
        fixed (char* tagName = name)
        {
            return Server.CreateTagWithNodeId(tagName, &value, quality, writable ? 1 : 0, mapNameNodeId);
        }
    }

    public int AddProperty(string tag, string propertyName, tagVARIANT value)
    {
        // The property gets the id s=tag.propertyName and is attached to the tag named by s=tag.
        fixed (char* propertyId = "s=" + tag + "." + propertyName, tagId = "s=" + tag, name = propertyName)
        {
            return Server.CreateTagPropertyWithNodeId(propertyId, tagId, name, &value);
        }
    }

    public int Update(string tag, tagVARIANT value, ushort quality = 0xC0)
    {
        // Update and Remove address the tag by the same "s=" form that CreateTag assigned.
        fixed (char* tagId = "s=" + tag)
        {
            return Server.UpdateTag(tagId, &value, quality);
        }
    }

    public int Remove(string tag)
    {
        fixed (char* tagId = "s=" + tag)
        {
            return Server.RemoveTag(tagId);
        }
    }

    /// <summary>
    /// Builds the session-side id: the tag name as a string identifier in NamespaceIndex, the same
    /// node the host addressed as "s=" plus the tag.
    /// </summary>
    public NodeId Id(string tag) => new NodeId(tag, NamespaceIndex);
    public DataValue Read(string tag) => Server.Read(Session, Id(tag));
    public IList<ReferenceDescription> Browse(NodeId nodeId) => Server.Browse(Session, nodeId);
    /// <summary>
    /// Returns the live node object, so changes made to it bypass the host calls. The cast fails if
    /// the node is not a variable.
    /// </summary>
    public BaseVariableState Variable(string tag) => (BaseVariableState)Server.GetServerInstance().NodeManager.FindNode(Id(tag));

    public MonitoredItemCreateResult Monitor(string tag, uint clientHandle, DataChangeFilter filter = null, uint queueSize = 1, bool discardOldest = true)
    {
        MonitoredItemCreateRequest request = new MonitoredItemCreateRequest
        {
            ItemToMonitor = new ReadValueId { NodeId = Id(tag) },
            MonitoringMode = MonitoringMode.Reporting,
            RequestedParameters = new MonitoringParameters { ClientHandle = clientHandle, QueueSize = queueSize, DiscardOldest = discardOldest, Filter = new ExtensionObject(filter) }
        };
        // Both timestamps are requested, and the single result is returned so callers can check
        // its status and item id.
        return Subscription.CreateMonitoredItems(TimestampsToReturn.Both, new[] { request })[0];
    }

    /// <summary>The subscription's notifications as "clientHandle:value".</summary>
    public string[] Published() => Subscription.Publish().Select(n => FormattableString.Invariant($"{n.ClientHandle}:{n.Value.Value}")).ToArray();

    /// <summary>
    /// Only stops the server; the session and the subscription are not closed separately.
    /// </summary>
    public void Dispose() => Server.Stop();
}
