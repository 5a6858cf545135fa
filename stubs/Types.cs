// Stand-in for the OPC Foundation UA .NET stack (Opc.Ua), which no package registry here serves:
// the values, ids, status codes, requests and settings that src/ uses, with the numbers of the
// OPC UA specification. Written from its callers; only what they use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Opc.Ua
{
    public enum IdType { Numeric, String }
    public enum BuiltInType { Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime }
    public enum ServerState { Running, Failed, NoConfiguration, Suspended, Shutdown }
    public enum MonitoringMode { Disabled, Sampling, Reporting }
    public enum TimestampsToReturn { Source, Server, Both, Neither }
    public enum DeadbandType { None, Absolute, Percent }
    public enum DataChangeTrigger { Status, StatusValue, StatusValueTimestamp }
    public enum UserTokenType { Anonymous, UserName, Certificate }
    public enum DiagnosticsMasks { None }

    public class NodeId
    {
        public NodeId(uint value, ushort namespaceIndex = 0) { Identifier = value; NamespaceIndex = namespaceIndex; }
        public NodeId(string value, ushort namespaceIndex) { Identifier = value; NamespaceIndex = namespaceIndex; }
        public static implicit operator NodeId(uint value) => new NodeId(value);

        public object Identifier { get; }
        public ushort NamespaceIndex { get; }
        public IdType IdType => Identifier is string ? IdType.String : IdType.Numeric;

        /// <summary>Reads "ns=2;i=5", "ns=2;s=A.B" or "i=85".</summary>
        public static NodeId Parse(string text)
        {
            // Only the i= and s= forms are read in this stub, so a g= or b= identifier throws
            // BadNodeIdInvalid. The library also parses GUID and opaque ids.
            ushort namespaceIndex = 0;
            int end = text.IndexOf(';');
            if (text.StartsWith("ns=") && end > 0)
            {
                namespaceIndex = ushort.Parse(text.Substring(3, end - 3));
                text = text.Substring(end + 1);
            }
            if (text.StartsWith("i=")) return new NodeId(uint.Parse(text.Substring(2)), namespaceIndex);
            if (text.StartsWith("s=")) return new NodeId(text.Substring(2), namespaceIndex);
            throw new ServiceResultException(StatusCodes.BadNodeIdInvalid);
        }

        public string Format() => (NamespaceIndex != 0 ? "ns=" + NamespaceIndex + ";" : "") + (IdType == IdType.String ? "s=" : "i=") + Identifier;
        public override string ToString() => Format();
        public override bool Equals(object obj) => obj is NodeId other && other.Format() == Format();
        public override int GetHashCode() => Format().GetHashCode();
    }

    public class QualifiedName
    {
        /// <summary>
        /// Equals is not overridden in this stub, so two names with the same text and index are
        /// unequal unless they are the same object. The library compares the name and namespace
        /// index. ToString here also drops the index, where the library writes "2:Name" for a
        /// nonzero one.
        /// </summary>
        public QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }
        public string Name { get; }
        public ushort NamespaceIndex { get; }
        public override string ToString() => Name;
    }

    public class LocalizedText
    {
        public LocalizedText(string text) { Text = text; }
        public static implicit operator LocalizedText(string text) => new LocalizedText(text);
        public string Text { get; }
        public override string ToString() => Text;
    }

    public struct StatusCode
    {
        public StatusCode(uint code) { Code = code; }
        public static implicit operator StatusCode(uint code) => new StatusCode(code);
        public static implicit operator uint(StatusCode status) => status.Code;
        public uint Code { get; }
        public override string ToString() => "0x" + Code.ToString("X8");
    }

    public static class StatusCodes
    {
        public const uint Good = 0, Uncertain = 0x40000000, Bad = 0x80000000, BadServerHalted = 0x800E0000,
            BadIdentityTokenRejected = 0x80210000, BadNodeIdInvalid = 0x80330000, BadNodeIdUnknown = 0x80340000,
            BadAttributeIdInvalid = 0x80350000, BadNotReadable = 0x803A0000, BadNotWritable = 0x803B0000,
            BadMonitoredItemIdInvalid = 0x80420000, BadMonitoredItemFilterUnsupported = 0x80440000, BadDeadbandFilterInvalid = 0x808E0000;
    }

    public class ServiceResult
    {
        public static readonly ServiceResult Good = new ServiceResult(StatusCodes.Good);

        public ServiceResult(uint code, LocalizedText text = null, Exception innerException = null)
        {
            StatusCode = code;
            LocalizedText = text;
            InnerException = innerException;
        }
        public static implicit operator ServiceResult(uint code) => new ServiceResult(code);

        public StatusCode StatusCode { get; }
        public LocalizedText LocalizedText { get; }
        public Exception InnerException { get; }
        public static bool IsBad(ServiceResult result) => result != null && (result.StatusCode & StatusCodes.Bad) != 0;
        public override string ToString() => StatusCode + " " + LocalizedText;
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(ServiceResult result) : base(result.ToString(), result.InnerException) { Result = result; }
        public ServiceResult Result { get; }
        public uint StatusCode => Result.StatusCode;
    }

    public class DataValue
    {
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
    }

    public static class Attributes { public const uint Value = 13; }
    public static class AccessLevels { public const byte CurrentRead = 1, CurrentWrite = 2; }
    public static class ValueRanks { public const int Scalar = -1; }
    public static class ObjectIds { public static readonly NodeId ObjectsFolder = 85, Server = 2253; }
    public static class ObjectTypeIds { public static readonly NodeId BaseObjectType = 58, FolderType = 61; }
    public static class VariableTypeIds { public static readonly NodeId PropertyType = 68; }
    public static class ReferenceTypeIds { public static readonly NodeId Organizes = 35, HasProperty = 46, HasComponent = 47; }
    public static class DataTypeIds
    {
        public static readonly NodeId Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7,
            Int64 = 8, UInt64 = 9, Float = 10, Double = 11, String = 12, DateTime = 13;
    }

    public class TypeTable { }

    public static class TypeInfo
    {
        /// <summary>
        /// The typeTree argument is ignored in this stub, so any data type outside the thirteen ids
        /// listed, such as a subtype of Double, gives Null. The library follows the type tree to
        /// the built-in supertype.
        /// </summary>
        public static BuiltInType GetBuiltInType(NodeId dataType, TypeTable typeTree) =>
            dataType != null && dataType.NamespaceIndex == 0 && dataType.Identifier is uint id && id <= (uint)BuiltInType.DateTime ? (BuiltInType)id : BuiltInType.Null;
        public static bool IsNumericType(BuiltInType type) => type >= BuiltInType.SByte && type <= BuiltInType.Double;
    }

    public class Range
    {
        public Range(double high, double low) { High = high; Low = low; }
        public double High { get; set; }
        public double Low { get; set; }
    }

    public class DataChangeFilter
    {
        public DataChangeTrigger Trigger { get; set; } = DataChangeTrigger.StatusValue;
        public uint DeadbandType { get; set; }
        public double DeadbandValue { get; set; }

        public ServiceResult Validate()
        {
            if (DeadbandType > (uint)Opc.Ua.DeadbandType.Percent || DeadbandValue < 0 ||
                (DeadbandType == (uint)Opc.Ua.DeadbandType.Percent && DeadbandValue > 100))
            {
                return StatusCodes.BadDeadbandFilterInvalid;
            }
            return ServiceResult.Good;
        }
    }

    public class ExtensionObject
    {
        public ExtensionObject(object body) { Body = body; }
        public object Body { get; }
        public static bool IsNull(ExtensionObject extension) => extension?.Body == null;
    }

    public struct NumericRange { }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public NumericRange ParsedIndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
    }

    public class MonitoringParameters
    {
        public uint ClientHandle { get; set; }
        public double SamplingInterval { get; set; } = -1;
        public uint QueueSize { get; set; } = 1;
        public bool DiscardOldest { get; set; } = true;
        public ExtensionObject Filter { get; set; }
    }

    public class MonitoredItemCreateRequest
    {
        public ReadValueId ItemToMonitor { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
        public bool Processed { get; set; }
    }

    public class MonitoredItemModifyRequest
    {
        public uint MonitoredItemId { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
        public bool Processed { get; set; }
    }

    public class MonitoredItemCreateResult
    {
        public ServiceResult StatusCode { get; set; }
        public uint MonitoredItemId { get; set; }
    }

    public class MonitoringFilterResult { }

    public class MonitoredItemNotification
    {
        public uint ClientHandle { get; set; }
        public DataValue Value { get; set; }
    }

    public class ReferenceDescription
    {
        public NodeId ReferenceTypeId { get; set; }
        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
    }

    public class ApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public ServerConfiguration ServerConfiguration { get; set; } = new ServerConfiguration();
    }

    public class ServerConfiguration
    {
        public List<UserTokenPolicy> UserTokenPolicies { get; } = new List<UserTokenPolicy>();
    }

    public class UserTokenPolicy
    {
        public UserTokenPolicy(UserTokenType tokenType) { TokenType = tokenType; }
        public UserTokenType TokenType { get; set; }
    }

    public class UserIdentityToken { }
    public class AnonymousIdentityToken : UserIdentityToken { }

    public class UserNameIdentityToken : UserIdentityToken
    {
        public string UserName { get; set; }
        public byte[] Password { get; set; }
        public string EncryptionAlgorithm { get; set; }
        public string DecryptedPassword { get; set; }
    }

    public class X509IdentityToken : UserIdentityToken
    {
        public X509Certificate2 Certificate { get; set; }
    }

    public class UserIdentity
    {
        public UserIdentity(UserIdentityToken token)
        {
            DisplayName = token is UserNameIdentityToken user ? user.UserName
                : token is X509IdentityToken x509 ? x509.Certificate.Subject : "Anonymous";
        }
        public string DisplayName { get; }
    }

    public class TimeZoneDataType
    {
        public short Offset { get; set; }
    }

    public static class Utils
    {
        public static void Trace(string format, params object[] args) => System.Diagnostics.Trace.WriteLine(string.Format(format, args));
        public static void Trace(Exception e, string format, params object[] args) => Trace(format + " " + e.Message, args);
        public static string GetAssemblySoftwareVersion() => typeof(Utils).Assembly.GetName().Version.ToString();
        public static string GetAssemblyBuildNumber() => typeof(Utils).Assembly.GetName().Version.Build.ToString();
        public static DateTime GetAssemblyTimestamp() => File.GetLastWriteTimeUtc(typeof(Utils).Assembly.Location);
        public static uint IncrementIdentifier(ref long identifier) => (uint)Interlocked.Increment(ref identifier);

        /// <summary>The local time zone's offset from UTC, in minutes.</summary>
        public static TimeZoneDataType GetTimeZoneInfo() =>
            new TimeZoneDataType { Offset = (short)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes };
    }
}
