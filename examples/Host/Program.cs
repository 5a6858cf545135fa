// The start: does the native host's part and no more. It starts the server, opens it to clients,
// creates each tag named on the command line as Dotted.Name=value (number, true/false or text),
// prints each result, the server state and the session count, then stops the server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Opc.Ua;

unsafe class Program
{
    static void Main(string[] args)
    {
        ApplicationConfiguration configuration = new ApplicationConfiguration { ApplicationName = "Host", ApplicationUri = "urn:localhost:Host" };
        configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy(UserTokenType.Anonymous));
        configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy(UserTokenType.UserName));
        configuration.ServerConfiguration.UserTokenPolicies.Add(new UserTokenPolicy(UserTokenType.Certificate));

        CAOPCUAServer server = new CAOPCUAServer();
        server.Start(configuration);
        server.StartReceiveClientConnection();

        foreach (string arg in args)
        {
            string[] nameValue = arg.Split(new[] { '=' }, 2);
            // Every folder prefix and the tag itself get the node id "s=<prefix>".
            Dictionary<string, string> mapNameNodeId = new Dictionary<string, string>();
            string prefix = null;
            foreach (string part in nameValue[0].Split('.'))
            {
                prefix = prefix == null ? part : prefix + "." + part;
                mapNameNodeId[prefix] = "s=" + prefix;
            }

            tagVARIANT value = new tagVARIANT();
            int integer;
            double number;
            bool flag;
            fixed (char* name = nameValue[0], text = nameValue[1])
            {
                if (int.TryParse(nameValue[1], out integer)) { value.vt = (ushort)VarEnum.VT_I4; value.lVal = integer; }
                else if (double.TryParse(nameValue[1], NumberStyles.Float, CultureInfo.InvariantCulture, out number)) { value.vt = (ushort)VarEnum.VT_R8; value.dblVal = number; }
                else if (bool.TryParse(nameValue[1], out flag)) { value.vt = (ushort)VarEnum.VT_BOOL; value.boolVal = (short)(flag ? -1 : 0); }
                else { value.vt = (ushort)VarEnum.VT_BSTR; value.bstrVal = text; }

                Console.WriteLine("CreateTagWithNodeId {0} = {1}", nameValue[0], server.CreateTagWithNodeId(name, &value, 0xC0, 1, mapNameNodeId));
            }
        }

        Console.WriteLine("Server state: {0}", server.GetServerInstance().CurrentState);
        Console.WriteLine("Sessions: {0}", server.GetSessionCount());
        server.Stop();
    }
}
