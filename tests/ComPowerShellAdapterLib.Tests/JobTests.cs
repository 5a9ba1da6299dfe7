/*
 * Runs each library job end to end through the COM-facing interfaces, the way a COM client would:
 * connect a session, build a pipeline, run it, then read the results. Most tests connect with the
 * Adapter field, and several share RunScript and ReadDisk, which RuleTests also calls. xUnit
 * builds a new instance for each test, so Folder is a fresh temporary directory that Dispose
 * deletes. The trace test changes static logging state and puts it back in a finally block.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Threading;
using Xunit;

namespace ComPowerShellAdapterLib.Tests
{
    // One test a job of the library, each played as a COM client uses it.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Builds one custom object whose properties cover each typed reader: int, unsigned and
        /// long numbers, a guid, a boolean, a string array, a null and a version object.
        /// </summary>
        internal const string DiskScript =
            "[pscustomobject]@{ Name = 'disk'; Id = [guid]'0f8fad5b-d9cb-469f-a165-70867728950e'; Size = 5; Free = [uint32]3; " +
            "Total = [long]5000000000; Used = [uint64]7; Ready = $true; Tags = @('a', 'b'); Empty = $null; Version = [version]'1.2.3' }";

        private string Folder = Directory.CreateTempSubdirectory().FullName;
        private IComPowerShellAdapter Adapter = new ComPowerShellAdapter();

        public void Dispose()
        {
            // The delete is recursive because tests leave files in the folder.
            Directory.Delete(this.Folder, true);
        }

        /// <summary>
        /// Wraps one script in a new pipeline on the given session and runs it; errors from the run
        /// reach the caller.
        /// </summary>
        internal static IComPowerShellCommandResults RunScript(IComPowerShellSession session, string script)
        {
            IComPowerShellPipeline pipeline = session.CreatePipeline();
            pipeline.AddScript(script);
            return pipeline.Run();
        }

        internal static IComPowerShellObject ReadDisk(IComPowerShellAdapter adapter)
        {
            // Opens a new local session with no modules and returns the first result, which is the
            // object built by DiskScript.
            return RunScript(adapter.Connect(new string[0]), DiskScript)[0];
        }

        [Fact]
        public void LocalSessionLoadsSnapinsAsModules()
        {
            string modulePath = Path.Combine(this.Folder, "Greeting.psm1");
            File.WriteAllText(modulePath, "function Get-Greeting { param($Name) \"Hello, $Name\" }");

            // The module file path is passed where a snap-in name goes, and the session imports it
            // as a module, so its function can be called.
            IComPowerShellPipeline pipeline = this.Adapter.Connect(new string[] { modulePath }).CreatePipeline();
            pipeline.AddCommand("Get-Greeting").AddStringParameter("Name", "Ann");

            Assert.Equal("Hello, Ann", pipeline.Run()[0].Text);
        }

        [Fact]
        public void RemoteSessionBuildsWSManConnectionInfo()
        {
            // Reads the provider's private connection info. NoCheck is expected to set all three
            // certificate skips, Kerberos to map to the matching mechanism, and redirections to be
            // capped at five.
            WSManConnectionInfo info = RuleTests.ConnectionInfoOf(new RemoteRunspaceProvider(
                "https://localhost:5986/wsman", "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                "admin", "secret", Authentication.Kerberos, CertificateCheckType.NoCheck));

            Assert.Equal(new Uri("https://localhost:5986/wsman"), info.ConnectionUri);
            Assert.Equal("admin", info.Credential.UserName);
            Assert.Equal("secret", info.Credential.GetNetworkCredential().Password);
            Assert.Equal(AuthenticationMechanism.Kerberos, info.AuthenticationMechanism);
            Assert.True(info.SkipCACheck && info.SkipCNCheck && info.SkipRevocationCheck);
            Assert.Equal(5, info.MaximumConnectionRedirectionCount);

            // PowerShell 7 has no WSMan client on Linux.
            Assert.Throws<PSRemotingTransportException>(() => this.Adapter.ConnectRemote(
                "http://localhost:5985/wsman", "http://schemas.microsoft.com/powershell/Microsoft.PowerShell",
                "", "", Authentication.Default, CertificateCheckType.Default));
        }

        [Fact]
        public void OpenFailureCarriesWin32HresultOfTransportError()
        {
            // 1237 is 0x4D5, and the expected HResult places it under the 0x80070000 prefix used
            // for Win32 codes; this transport error counts as retriable.
            RunspaceOpenException error = new RunspaceOpenException(new PSRemotingTransportException("lost") { ErrorCode = 1237 });

            Assert.Equal(unchecked((int)0x800704D5), error.HResult);
            Assert.True(error.IsRetriable());
        }

        [Fact]
        public void PipelinePassesTypedParametersAndScripts()
        {
            IComPowerShellSession session = this.Adapter.Connect(new string[0]);
            // The function is defined as global so it outlives this pipeline and the next pipeline
            // on the same session can find it.
            RunScript(session, "function global:Show-Values { param([string]$Text, [guid]$Id, [int]$Count, [long]$Size, [bool]$Ready, $Missing = 'unset', [string[]]$Tags) " +
                "\"$Text|$Id|$Count|$Size|$Ready|$Missing|$($Tags -join '+')\" }");

            IComPowerShellPipeline pipeline = session.CreatePipeline();
            IComPowerShellCommand command = pipeline.AddCommand("Show-Values");
            command.AddStringParameter("Text", "disk");
            command.AddGuidParameter("Id", new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"));
            command.AddIntegerParameter("Count", 3);
            command.AddLongIntegerParameter("Size", 5000000000);
            command.AddBooleanParameter("Ready", true);
            // The null parameter overrides the 'unset' default, which leaves an empty field
            // between two pipes in the output.
            command.AddNullParameter("Missing");
            // 'a;b' splits on ';' into two strings, which the function joins as 'a+b'.
            command.AddStringArrayParameter("Tags", "a;b", ';');
            // The script after the command receives its output through $input and upper-cases it,
            // which is why the guid and True come out in capitals.
            pipeline.AddScript("$input | ForEach-Object { $_.ToUpper() }");
            Assert.Equal("DISK|0F8FAD5B-D9CB-469F-A165-70867728950E|3|5000000000|TRUE||A+B", pipeline.Run()[0].Text);

            File.WriteAllText(Path.Combine(this.Folder, ".hidden"), "");
            File.WriteAllText(Path.Combine(this.Folder, "shown"), "");
            pipeline = session.CreatePipeline();
            command = pipeline.AddCommand("Get-ChildItem");
            command.AddStringParameter("Path", this.Folder);
            // A switch with no value; Force makes Get-ChildItem list hidden items too, so both
            // files count.
            command.AddParameterWithoutValue("Force");
            Assert.Equal(2, pipeline.Run().Count);
        }

        [Fact]
        public void RunReturnsResultsInOrderAndThrowsErrors()
        {
            IComPowerShellSession session = this.Adapter.Connect(new string[0]);

            IComPowerShellCommandResults results = RunScript(session, "'first'; 'second'");
            Assert.Equal(2, results.Count);
            Assert.Equal("first", results[0].Text);
            Assert.Equal("second", results[1].Text);

            // Both error records end up in one RuntimeException whose message carries each of
            // them.
            RuntimeException error = Assert.Throws<RuntimeException>(() => RunScript(session, "Write-Error 'disk one'; Write-Error 'disk two'"));
            Assert.Contains("disk one", error.Message);
            Assert.Contains("disk two", error.Message);

            Assert.Throws<CommandNotFoundException>(() => RunScript(session, "Get-NoSuchThing"));
        }

        [Fact]
        public void ResultObjectAnswersForItsProperties()
        {
            IComPowerShellObject disk = ReadDisk(this.Adapter);

            Assert.Contains("Name=disk", disk.Text);
            Assert.True(disk.HasProperty("Name"));
            // A property whose value is null answers as absent, the same as a name that does not
            // exist, and it is left out of the name list.
            Assert.False(disk.HasProperty("Empty"));
            Assert.False(disk.HasProperty("Missing"));
            Assert.True(disk.IsArrayProperty("Tags"));
            Assert.False(disk.IsArrayProperty("Name"));
            Assert.Equal("disk", disk.GetProperty("Name").AsString);
            Assert.Equal(2, disk.GetArrayProperty("Tags").Count);
            Assert.DoesNotContain("Empty", RuleTests.NamesOf(disk.GetPropertyNames()));
        }

        [Fact]
        public void PropertyValuesConvertToTheirTypes()
        {
            IComPowerShellObject disk = ReadDisk(this.Adapter);

            IComPowerShellProperty size = disk.GetProperty("Size");
            Assert.Equal(typeof(int).AssemblyQualifiedName, size.TypeName);
            Assert.Equal("Size", size.PropertyName);
            // Size holds 5, which PowerShell types as int, so TypeName is the assembly-qualified
            // name of Int32.
            Assert.Equal("5", size.Text);
            Assert.Equal(5, size.AsInteger);
            // Free and Used are unsigned in the script, yet AsInteger and AsLongInteger read them,
            // so the readers accept those types as well.
            Assert.Equal(3, disk.GetProperty("Free").AsInteger);
            Assert.Equal(5000000000, disk.GetProperty("Total").AsLongInteger);
            Assert.Equal(7, disk.GetProperty("Used").AsLongInteger);
            Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), disk.GetProperty("Id").AsGuid);
            Assert.True(disk.GetProperty("Ready").AsBoolean);

            // AsObject wraps any value as an object with its own properties: the version exposes
            // Minor, and even a string exposes Length.
            IComPowerShellObject version = disk.GetProperty("Version").AsObject;
            Assert.Equal("1.2.3", version.Text);
            Assert.Equal(2, version.GetProperty("Minor").AsInteger);
            Assert.Contains("Length", RuleTests.NamesOf(disk.GetProperty("Name").AsObject.GetPropertyNames()));
        }

        [Fact]
        public void ArrayPropertiesAndNameListsAreIndexed()
        {
            IComPowerShellObject disk = ReadDisk(this.Adapter);

            IComPowerShellPropertyList tags = disk.GetArrayProperty("Tags");
            Assert.Equal(2, tags.Count);
            // Each element of an array property keeps the array's name as its PropertyName.
            Assert.Equal("b", tags[1].AsString);
            Assert.Equal("Tags", tags[1].PropertyName);

            IComPowerShellPropertyNameList names = disk.GetPropertyNames();
            // Ten properties minus the null Empty leave nine names in script order, so Version,
            // the last one, sits at index 8.
            Assert.Equal(9, names.Count);
            Assert.Equal("Name", names[0]);
            Assert.Equal("Version", names[8]);
        }

        [Fact]
        public void SessionReopensClosedRunspaceAndEndsOnClose()
        {
            IComPowerShellSession session = this.Adapter.Connect(new string[0]);
            IComPowerShellPipeline earlier = session.CreatePipeline();
            earlier.AddScript("'still here'");

            // The closing pipeline is stopped by the close, and CloseAsync returns before it ends.
            IComPowerShellObject closed = RunScript(session, "[runspace]::DefaultRunspace")[0];
            // The object read just before is the live runspace, so its state can still be polled
            // after this call closes it.
            RunScript(session, "[runspace]::DefaultRunspace.CloseAsync()");
            // Waits up to ten seconds, because the close finishes in the background.
            Assert.True(SpinWait.SpinUntil(() => closed.GetProperty("RunspaceStateInfo").Text == "Closed", 10000));
            // A different InstanceId shows that the session opened a fresh runspace instead of
            // failing on the closed one.
            Assert.NotEqual(closed.GetProperty("InstanceId").Text, RunScript(session, "[runspace]::DefaultRunspace.InstanceId")[0].Text);

            session.Close();
            // After Close, every further call throws, including Run on a pipeline that was made
            // before the close.
            Assert.Throws<ObjectDisposedException>(() => session.Close());
            Assert.Throws<ObjectDisposedException>(() => session.CreatePipeline());
            Assert.Throws<ObjectDisposedException>(() => earlier.Run());
        }

        [Fact]
        public void TraceLogsEachCommandAtTheChosenDetail()
        {
            IComPowerShellSession session = this.Adapter.Connect(new string[0]);
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                // Detail 2 logs each parameter with its value: a string array joined with commas,
                // and a null as $null.
                LibConfig.AdapterLogDetalization = "2";
                IComPowerShellPipeline pipeline = session.CreatePipeline();
                pipeline.AddCommand("Write-Output").AddStringArrayParameter("InputObject", "logs;day", ';');
                pipeline.Run();
                pipeline = session.CreatePipeline();
                pipeline.AddCommand("Write-Output").AddNullParameter("InputObject");
                pipeline.Run();

                LibConfig.AdapterLogDetalization = "1";
                pipeline = session.CreatePipeline();
                pipeline.AddCommand("Write-Output").AddStringParameter("InputObject", "plain");
                pipeline.Run();
            }
            finally
            {
                // The detail level and the listener are static and shared by every test, so both
                // are restored even if a run throws.
                LibConfig.AdapterLogDetalization = null;
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("RunImpl Write-Output -InputObject logs,day" + Environment.NewLine, log.ToString());
            Assert.Contains("RunImpl Write-Output -InputObject $null" + Environment.NewLine, log.ToString());
            Assert.Contains("RunImpl Write-Output" + Environment.NewLine, log.ToString());
        }

        [Fact]
        public void AdapterReadsComPsAdapterConfig()
        {
            // Constructing the adapter is expected to load the settings whose ConfigFile entry the
            // assert reads.
            new ComPowerShellAdapter();

            Assert.Equal("ComPsAdapter.config", ConfigurationManager.AppSettings["ConfigFile"]);
        }
    }
}
