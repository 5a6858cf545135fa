/*
 * Checks the server's life cycle and login rules through TestServer. After Start the address space
 * exists, but sessions are refused until StartReceiveClientConnection opens the server to clients.
 * Open sessions are counted, and user-name and certificate tokens are accepted or rejected by
 * their content. Each test owns its own server, and disposing it stops that server.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;
using Opc.Ua.Server;
using Xunit;

public class ServerTests
{
    [Fact]
    public void Start_BuildsTheAddressSpace_AndStaysSuspendedUntilOpened()
    {
        using (TestServer test = new TestServer(open: false))
        {
            // Start alone leaves the server suspended, so activation is refused with
            // BadServerHalted and no session is created.
            Assert.Equal(ServerState.Suspended, test.Server.GetServerInstance().CurrentState);
            ServiceResultException refused = Assert.Throws<ServiceResultException>(() => test.Server.ActivateSession(new AnonymousIdentityToken()));
            Assert.Equal(StatusCodes.BadServerHalted, refused.StatusCode);

            // Opening the server is what lets the same anonymous token activate.
            test.Server.StartReceiveClientConnection();
            Session session = test.Server.ActivateSession(new AnonymousIdentityToken());
            // The machine-name folder hangs off Objects by an Organizes reference and must occur
            // exactly once.
            ReferenceDescription machine = Assert.Single(test.Server.Browse(session, ObjectIds.ObjectsFolder), r => r.BrowseName.Name == Environment.MachineName);
            Assert.Equal(ReferenceTypeIds.Organizes, machine.ReferenceTypeId);
            ReferenceDescription bias = Assert.Single(test.Server.Browse(session, ObjectIds.Server), r => r.BrowseName.Name == "Server Time Bias");
            // The bias is the negated local UTC offset in minutes, stored as a short: at UTC+2 the
            // node holds -120.
            Assert.Equal((short)-TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes, test.Server.Read(session, bias.NodeId).Value);
        }
    }

    [Fact]
    public void Open_AcceptsSessions_AndCountsTheOpenOnes()
    {
        using (TestServer test = new TestServer())
        {
            // TestServer already opened one anonymous session, so this second one makes the count
            // 2, and closing it brings the count back to 1.
            Session second = test.Server.ActivateSession(new AnonymousIdentityToken());
            Assert.Equal(2u, test.Server.GetSessionCount());
            test.Server.CloseSession(second);
            Assert.Equal(1u, test.Server.GetSessionCount());
        }
    }

    [Fact]
    public void UserName_LogsIn_AndAnEmptyPasswordIsRejected()
    {
        using (TestServer test = new TestServer())
        {
            // A plain token with a nonempty password is accepted, and the session shows the user
            // name as its identity.
            Session session = test.Server.ActivateSession(new UserNameIdentityToken { UserName = "operator", Password = Encoding.UTF8.GetBytes("secret") });
            Assert.Equal("operator", session.Identity.DisplayName);

            // An encrypted token is judged by its decrypted password, not by its bytes.
            UserNameIdentityToken encrypted = new UserNameIdentityToken { UserName = "operator", Password = Encoding.UTF8.GetBytes("secret"), EncryptionAlgorithm = "rsa-oaep", DecryptedPassword = "" };
            // An empty decrypted password fails the activation. The count stays at 2, the
            // constructor's session plus the operator's, so the failed attempt leaves no session
            // behind.
            ServiceResultException rejected = Assert.Throws<ServiceResultException>(() => test.Server.ActivateSession(encrypted));
            Assert.Equal(StatusCodes.BadIdentityTokenRejected, rejected.StatusCode);
            Assert.Equal(2u, test.Server.GetSessionCount());
        }
    }

    [Fact]
    public void Certificate_LogsInOnlyWhileInTheTrustedStore()
    {
        // operator.der is read from the test output directory.
        X509Certificate2 certificate = new X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "operator.der"));
        using (TestServer test = new TestServer())
        // The current user's personal store, where PeerTrust looks under Mono.
        using (X509Store store = new X509Store())
        {
            // The certificate is added before activation and removed in finally, so a failed
            // assertion never leaves it in the store for later tests.
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                Session session = test.Server.ActivateSession(new X509IdentityToken { Certificate = certificate });
                Assert.Equal(certificate.Subject, session.Identity.DisplayName);
            }
            finally
            {
                store.Remove(certificate);
            }

            // Once the certificate is out of the store, the same certificate is rejected, so trust
            // is checked at each activation.
            ServiceResultException rejected = Assert.Throws<ServiceResultException>(() => test.Server.ActivateSession(new X509IdentityToken { Certificate = certificate }));
            Assert.Equal(StatusCodes.BadIdentityTokenRejected, rejected.StatusCode);
        }
    }
}
