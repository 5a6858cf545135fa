using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Selectors;
using Opc.Ua;
using Opc.Ua.Server;



partial class CAOPCUAServer : StandardServer
{
    /// <summary>
    /// Assigned in CreateMasterNodeManager during startup; the tag methods below call through it
    /// and assume startup has already run.
    /// </summary>
    protected CAOPCUANodeMgr m_AOPCNodeMgr;

    private X509CertificateValidator m_CertificateValidator;
    
    public CAOPCUAServer()
    {
        m_AOPCNodeMgr = null;
    }

    public IServerInternal GetServerInstance()
    {
        return ServerInternal;
    }

    /// <summary>
    /// Value is dereferenced here, so the caller must pass a valid pointer; the node manager's
    /// result is returned unchanged.
    /// </summary>
    unsafe public int CreateTagWithNodeId(char* sTagName, tagVARIANT* Value, ushort InitialQuality, int IsWritable, Dictionary<string, string> mapNameNodeId)
    {
        return m_AOPCNodeMgr.CreateTagWithNodeId(sTagName, *Value, InitialQuality, IsWritable, mapNameNodeId);
    }

    unsafe public int CreateTagPropertyWithNodeId(char* sPropertyNodeId, char* sTagNodeId, char* sPropertyName, tagVARIANT* Value)
    {
        return m_AOPCNodeMgr.CreateTagPropertyWithNodeId(sPropertyNodeId, sTagNodeId, sPropertyName, Value);
    }

    /// <summary>
    /// Returns the node manager's result to the host: 0, or -2147467259 for an unknown node id.
    /// </summary>
    unsafe public int UpdateTag(char* sNodeId, tagVARIANT* Value, ushort Quality)
    {
        return m_AOPCNodeMgr.UpdateTag(sNodeId, *Value, Quality);
    }

    unsafe public int RemoveTag(char* sNodeId)
    {
        return m_AOPCNodeMgr.RemoveTag(sNodeId);
    }

    public void SessionManager_ImpersonateUser(Opc.Ua.Server.Session session, ImpersonateEventArgs args)
    {
        UserNameIdentityToken user = args.NewIdentity as UserNameIdentityToken;

        if (user != null)
        {
            // A token with no EncryptionAlgorithm carries its password as plain UTF-8 bytes;
            // otherwise the stack supplies the decrypted text in DecryptedPassword.
            if (user.EncryptionAlgorithm == null)
            {
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                VerifyPassword(user.UserName, encoding.GetString(user.Password));
            }
            else
            {   
                VerifyPassword(user.UserName, user.DecryptedPassword);
            }
            // The identity is assigned only after VerifyPassword returns, so a rejection must
            // surface as an exception from VerifyPassword to stop the login.
            args.Identity = new UserIdentity(user);
            return;
        } 

        // Tokens that are neither user-name nor X509 leave args.Identity untouched, so the session
        // keeps whatever identity the stack assigned.
        X509IdentityToken x509Token = args.NewIdentity as X509IdentityToken;

        if (x509Token != null)
        {
            VerifyCertificate(x509Token.Certificate);
            args.Identity = new UserIdentity(x509Token);
            return;
        }
    }

    /// <summary>
    /// No account store exists, so every user is accepted but one with an empty name or password,
    /// which is rejected by throwing, as SessionManager_ImpersonateUser expects.
    /// </summary>
    private void VerifyPassword(string userName, string password)
    {
        if (String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(password))
        {
            throw new ServiceResultException(new ServiceResult(StatusCodes.BadIdentityTokenRejected,
                                new LocalizedText("An empty user name or password is not accepted.")));
        }
    }

    public  uint GetSessionCount()
    {
        // Reads the live count kept by the server diagnostics, so it reflects sessions currently
        // open, not the total ever created.
        return ServerInternal.ServerDiagnostics.CurrentSessionCount;
    }

    /// <summary>
    /// Clients can connect only after this call, because OnServerStarted leaves the server
    /// Suspended; this is the only shown place that sets Running.
    /// </summary>
    public void StartReceiveClientConnection()
    {
        SetServerState(ServerState.Running);
    }


    //************************************************************************
    //Description:
    //  Creates the node managers for the server.
    // 
    //Inputs: 
    //  server       : The server implementation.
    //  configuration: The configuration for the application.
    //
    //Returns:
    //  The master node manager that holds the custom node managers.
    //************************************************************************
    protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
    {
        Utils.Trace("Creating the Node Managers.");

        List<INodeManager> nodeManagers = new List<INodeManager>();

        // create the custom node managers.
        m_AOPCNodeMgr = new CAOPCUANodeMgr(server, configuration);

        nodeManagers.Add(m_AOPCNodeMgr);
        // create master node manager.
        return new MasterNodeManager(server, configuration, "", nodeManagers.ToArray());
    }

    /// <summary>
	/// Loads the non-configurable properties for the application.
	/// </summary>
	/// <remarks>
	/// These properties are exposed by the server but cannot be changed by administrators.
	/// </remarks>
	protected override ServerProperties LoadServerProperties()
    {
        ServerProperties properties = new ServerProperties();

        properties.ManufacturerName = "SELMERIA";
        properties.ProductName = "MX-AOPC UA Suite";
        properties.ProductUri = "http://selmeria.com/MX-AOPCUASuit/MX-AOPCUAServer";
        properties.SoftwareVersion = Utils.GetAssemblySoftwareVersion();
        properties.BuildNumber = Utils.GetAssemblyBuildNumber();
        properties.BuildDate = Utils.GetAssemblyTimestamp();

        Utils.Trace("[CAOPCUAServer]LoadServerProperties()");
        return properties;
    }

    /// <summary>
    /// Called before the server is started.
    /// </summary>
    protected override void OnServerStarting(ApplicationConfiguration configuration)
    {
        Utils.Trace("[CAOPCUAServer::OnServerStarting] Server is starting");

        base.OnServerStarting(configuration);

        // it is up to the application to decide how to validate user identity tokens.
        // this function creates validator for X509 identities for security profiles that support it.
        CreateUserIdentityValidator(configuration);
    }

    /// <summary>
    /// Called after the server has been started.
    /// </summary>
    protected override void OnServerStarted(IServerInternal server)
    {
        base.OnServerStarted(server);

        // request notifications when the user identity is changed. all valid users are accepted by default.
        server.SessionManager.ImpersonateUser += new ImpersonateEventHandler(SessionManager_ImpersonateUser);
        
        // Runs after the base start and after the ImpersonateUser handler is attached, so the
        // server comes up with sessions already wired but reports Suspended until the host calls
        // StartReceiveClientConnection.
        SetServerState(Opc.Ua.ServerState.Suspended);
    }

    /// <summary>
    /// Creates the objects used to validate the user identity tokens supported by the server.
    /// For X509 identity tokens, checks against certificate stores.
    /// </summary>
    protected void CreateUserIdentityValidator(ApplicationConfiguration configuration)
    {
        for (int i = 0; i < configuration.ServerConfiguration.UserTokenPolicies.Count; i++)
        {
            UserTokenPolicy policy = configuration.ServerConfiguration.UserTokenPolicies[i];
            if (UserTokenType.Certificate == policy.TokenType)
            {
                // Set only when a Certificate token policy is configured; without one the field
                // stays null and VerifyCertificate would fail on the Validate call.
                m_CertificateValidator = X509CertificateValidator.PeerTrust;
            }
        }
    }

    /// <summary>
    /// It is up to the application to verify the user token and assign a user identity.
    /// This method demonstrates how to verify X509 tokens using the local certificate stores.
    /// </summary>
    private void VerifyCertificate(X509Certificate2 x509Certificate)
    {
        string message;
        try
        {
            // Any validator failure is rethrown as BadIdentityTokenRejected with the subject in
            // the message, so the client sees a rejected token rather than an internal error.
            m_CertificateValidator.Validate(x509Certificate);
        }
        catch (System.Exception e)
        {
            message = string.Format("'{0}' is not a trusted user certificate.", x509Certificate.Subject);
            throw new ServiceResultException(new ServiceResult(StatusCodes.BadIdentityTokenRejected,
                                new LocalizedText(message), e));
        }
    }
}
