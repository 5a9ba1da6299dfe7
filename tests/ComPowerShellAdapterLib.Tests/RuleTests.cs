/*
 * Checks the rules the jobs rest on: a failed connect, remote connection settings that follow the
 * arguments, open failures mapped to HResults and retry decisions, and result objects that refuse
 * missing or mismatched properties. Two helpers are shared with JobTests. One reads a provider's
 * private connection info by reflection, and the other copies a name list into a List so asserts
 * can compare it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Reflection;
using Xunit;

namespace ComPowerShellAdapterLib.Tests
{
    // The rules that the jobs rest on: their branches and error paths.
    public class RuleTests
    {
        internal static WSManConnectionInfo ConnectionInfoOf(RemoteRunspaceProvider provider)
        {
            // Reads the non-public instance field ConnectionInfo; if that field were absent,
            // GetField would return null and GetValue would throw NullReferenceException.
            return (WSManConnectionInfo)typeof(RemoteRunspaceProvider)
                .GetField("ConnectionInfo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(provider);
        }

        internal static List<string> NamesOf(IComPowerShellPropertyNameList names)
        {
            // Copies the names through Count and the indexer into a List so xUnit can compare or
            // search them.
            List<string> result = new List<string>();
            for (int i = 0; i < names.Count; i++)
            {
                result.Add(names[i]);
            }

            return result;
        }

        [Fact]
        public void SnapinThatCannotBeLoadedFailsConnect()
        {
            // A fresh guid folder name makes sure the module path does not exist.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Missing.psm1");

            // The configuration throws when a module fails to load as the runspace opens, so
            // Connect fails; this is not a transport error, so it is not retriable.
            RunspaceOpenException error = Assert.Throws<RunspaceOpenException>(() => new ComPowerShellAdapter().Connect(new string[] { missing }));
            Assert.False(error.IsRetriable());
        }

        [Fact]
        public void RemoteConnectionInfoFollowsUserAndCertificateCheck()
        {
            WSManConnectionInfo anonymous = ConnectionInfoOf(new RemoteRunspaceProvider(
                "http://localhost:5985/wsman", "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                "", "", Authentication.Basic, CertificateCheckType.Default));
            // An empty user name yields the shared empty credential, and Default checking skips
            // none of the three certificate checks.
            Assert.Same(System.Management.Automation.PSCredential.Empty, anonymous.Credential);
            Assert.Equal(AuthenticationMechanism.Basic, anonymous.AuthenticationMechanism);
            Assert.False(anonymous.SkipCACheck || anonymous.SkipCNCheck || anonymous.SkipRevocationCheck);

            WSManConnectionInfo revocationOnly = ConnectionInfoOf(new RemoteRunspaceProvider(
                "http://localhost:5985/wsman", "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                "", "", Authentication.Default, CertificateCheckType.SkipRevocationCheck));
            Assert.False(revocationOnly.SkipCACheck || revocationOnly.SkipCNCheck);
            // SkipRevocationCheck turns on only its own flag.
            Assert.True(revocationOnly.SkipRevocationCheck);
        }

        [Fact]
        public void OpenFailureHresultsAndRetries()
        {
            RunspaceOpenException denied = new RunspaceOpenException(
                new PSRemotingTransportException("Access is denied. [FailureCategory=AuthZ-CmdletAccessDeniedException]") { ErrorCode = 1237 });
            // The failure category in the message outweighs the code: 1237 alone gave a retriable
            // 0x800704D5, but here the HResult differs and no retry is allowed.
            Assert.Equal(unchecked((int)0x80070005), denied.HResult);
            Assert.False(denied.IsRetriable());

            int busy = unchecked((int)0x80338012);
            RunspaceOpenException kept = new RunspaceOpenException(new PSRemotingTransportException("busy") { ErrorCode = busy });
            // A code that already has its top bit set is kept as it is and counts as retriable.
            Assert.Equal(busy, kept.HResult);
            Assert.True(kept.IsRetriable());

            // A code above 0xFFFF keeps only its low 16 bits under the Win32 prefix, so 0x12345
            // becomes 0x80072345.
            Assert.Equal(unchecked((int)0x80072345), new RunspaceOpenException(new PSRemotingTransportException("x") { ErrorCode = 0x12345 }).HResult);
            // An IOException cause is not retriable.
            Assert.False(new RunspaceOpenException(new IOException("disk")).IsRetriable());
        }

        [Fact]
        public void ResultObjectRefusesMissingAndMismatchedProperties()
        {
            IComPowerShellObject disk = JobTests.ReadDisk(new ComPowerShellAdapter());

            // Each refusal is an InvalidOperationException that names the property in quotes. The
            // cases are a null value, an absent name, an array read as a single value, and a
            // single value read as an array.
            Assert.Contains("'Empty'", Assert.Throws<InvalidOperationException>(() => disk.GetProperty("Empty")).Message);
            Assert.Contains("'Missing'", Assert.Throws<InvalidOperationException>(() => disk.IsArrayProperty("Missing")).Message);
            Assert.Contains("'Tags'", Assert.Throws<InvalidOperationException>(() => disk.GetProperty("Tags")).Message);
            Assert.Contains("'Name'", Assert.Throws<InvalidOperationException>(() => disk.GetArrayProperty("Name")).Message);
        }

        [Fact]
        public void ReflectedObjectAnswersAsResultObjectDoes()
        {
            // An anonymous object wrapped by ComPowerShellProperty and opened with AsObject is
            // read by reflection, and it must answer just as a PowerShell result does.
            IComPowerShellObject reflected = new ComPowerShellProperty(new { Name = "disk", Tags = new string[] { "a", "b" }, Empty = (string)null }, "Disk").AsObject;

            Assert.True(reflected.HasProperty("Name"));
            Assert.False(reflected.HasProperty("Empty"));
            Assert.False(reflected.HasProperty("Missing"));
            Assert.True(reflected.IsArrayProperty("Tags"));
            Assert.Equal("b", reflected.GetArrayProperty("Tags")[1].AsString);
            // The null-valued Empty is dropped, leaving the declared order Name, Tags.
            Assert.Equal(new List<string> { "Name", "Tags" }, NamesOf(reflected.GetPropertyNames()));

            Assert.Contains("'Missing'", Assert.Throws<InvalidOperationException>(() => reflected.GetProperty("Missing")).Message);
            Assert.Contains("'Tags'", Assert.Throws<InvalidOperationException>(() => reflected.GetProperty("Tags")).Message);
            Assert.Contains("'Name'", Assert.Throws<InvalidOperationException>(() => reflected.GetArrayProperty("Name")).Message);
        }

        [Fact]
        public void PropertyOfAnotherTypeRefusesCast()
        {
            IComPowerShellProperty name = new ComPowerShellProperty("disk", "Name");
            IComPowerShellProperty size = new ComPowerShellProperty(5, "Size");

            // Readers do not convert between types: an int is refused as a string or a long, and a
            // string is refused as a guid, an int or a boolean.
            Assert.StartsWith("Unable to cast property 'Size'", Assert.Throws<InvalidOperationException>(() => size.AsString).Message);
            Assert.Throws<InvalidOperationException>(() => name.AsGuid);
            Assert.Throws<InvalidOperationException>(() => name.AsInteger);
            Assert.Throws<InvalidOperationException>(() => size.AsLongInteger);
            Assert.Throws<InvalidOperationException>(() => name.AsBoolean);
        }
    }
}
