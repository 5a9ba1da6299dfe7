/*
 * Turns the COM connect arguments into one WS-Management connection description and creates a new
 * remote runspace from it on each request. The authentication value is cast directly to
 * AuthenticationMechanism. The certificate option maps to skip flags: NoCheck skips the CA, name
 * and revocation checks, SkipRevocationCheck skips only revocation, and Default leaves all checks
 * on.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Remoting;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace ComPowerShellAdapterLib
{
    class RemoteRunspaceProvider : IRunspaceProvider
    {
        WSManConnectionInfo ConnectionInfo = null;

        #region IRunspaceProvider Members - Use
        public RemoteRunspaceProvider(
            string connectionUri,
            string schemeUri,
            string username,
            string password,
            Authentication authentication,
            CertificateCheckType certificateCheck)
        {
            // new Uri throws on a malformed connection string; this happens in the session
            // constructor before the open retry loop, so no retry follows.
            this.ConnectionInfo = new WSManConnectionInfo(
                new Uri(connectionUri), schemeUri, this.CreateSecureCredentials(username, password))
            {
                AuthenticationMechanism = (AuthenticationMechanism)authentication
            };

            this.ConnectionInfo.MaximumConnectionRedirectionCount = 5;

            switch (certificateCheck)
            {
                case CertificateCheckType.NoCheck:
                    this.ConnectionInfo.SkipCACheck = true;
                    this.ConnectionInfo.SkipCNCheck = true;
                    this.ConnectionInfo.SkipRevocationCheck = true;
                    break;

                case CertificateCheckType.SkipRevocationCheck:
                    this.ConnectionInfo.SkipRevocationCheck = true;
                    break;
            }
        }

        public Runspace ProvideRunspace()
        {
            return RunspaceFactory.CreateRunspace(this.ConnectionInfo);
        }
        #endregion IRunspaceProvider Members - Use

        #region Private Members
        PSCredential CreateSecureCredentials(string user, string password)
        {
            // A null or empty user name gives PSCredential.Empty, and the password is then
            // ignored.
            if (String.IsNullOrEmpty(user))
            {
                return PSCredential.Empty;
            }

            SecureString securePassword = new SecureString();
            Array.ForEach(password.ToCharArray(), securePassword.AppendChar);
            // The string is filled one character at a time and then made read-only; a null
            // password with a non-empty user throws here.
            securePassword.MakeReadOnly();

            return new PSCredential(user, securePassword);
        }
        #endregion Private Members
    }
}
