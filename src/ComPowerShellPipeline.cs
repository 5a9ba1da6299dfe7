/*
 * Collects commands and scripts and runs them against the session's runspace, retrying transient
 * failures. Each attempt asks the session for a fresh Pipeline, copies every collected Command
 * into it, invokes it under a lock shared by all pipelines of the same session, and then folds any
 * error records into one exception. The command list is kept across attempts and across Run calls,
 * so each Run submits every command added so far. Errors count as retriable by exception type and,
 * for web errors, by status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Internal;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ComPowerShellAdapterLib
{
    class ComPowerShellPipeline : IComPowerShellPipeline
    {
        private IRunspace RunspaceInstance = null;
        private List<Command> Commands = null;
        /// <summary>
        /// The same object is handed to every pipeline of one session, so only one invocation runs
        /// on that runspace at a time.
        /// </summary>
        private object RunGuard = null;

        public ComPowerShellPipeline(IRunspace runspace, object runGuard)
        {
            this.RunspaceInstance = runspace;
            this.RunGuard = runGuard;
            this.Commands = new List<Command>();
        }

        public IComPowerShellCommand AddCommand(string commandText)
        {
            Command command = new Command(commandText);
            this.Commands.Add(command);

            return new ComPowerShellCommand(command);
        }

        public void AddScript(string scriptText)
        {
            // The second argument marks the text as a script rather than a command name; no
            // parameter wrapper is returned.
            Command command = new Command(scriptText, true);
            this.Commands.Add(command);
        }

        #region Run with re-tries
        public IComPowerShellCommandResults Run()
        {
            int retryNumber = 0;
            while (true)
            {
                Exception runError = null;
                IComPowerShellCommandResults result = this.RunTry(out runError);
                if (runError == null)
                {
                    return result;
                }

                // With RetriesCount N, at most N+1 attempts run, because retryNumber is checked
                // before it is incremented, e.g. N=2 allows attempts at retryNumber 0, 1 and 2,
                // and the last of these throws. A non-retriable error is thrown on first
                // occurrence.
                if (!this.IsRetriable(runError) || retryNumber == LibConfig.RetriesCount)
                {
                    // Callers receive the exception from the failed attempt itself, or a
                    // RuntimeException carrying the combined error records.
                    throw runError;
                }

                Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss tt ") + "ComPowerShellPipeline.Run retry on error " + runError.ToString());

                Thread.Sleep(LibConfig.RetriesInterval);
                retryNumber++;
            }
        }

        IComPowerShellCommandResults RunTry(out Exception runError)
        {
            // The Pipeline is disposed after each attempt; CreatePipelineExecutor reopens the
            // runspace if it is not open, which lets a retry recover from a broken runspace.
            using (Pipeline pipeline = this.RunspaceInstance.CreatePipelineExecutor())
            {
                return new ComPowerShellCommandResults(this.RunImpl(pipeline, out runError));
            }
        }

        Collection<PSObject> RunImpl(Pipeline pipeline, out Exception runError)
        {
            runError = null;

            foreach (Command command in this.Commands)
            {
                Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss tt ") + "ComPowerShellPipeline.RunImpl " + this.CommandToString(command));
                pipeline.Commands.Add(command);
            }

            Collection<PSObject> returnValue;
            try
            {
                lock (this.RunGuard)
                {
                    returnValue = pipeline.Invoke();
                }
            }
            catch (Exception error)
            {
                runError = error;
                // A thrown exception becomes runError with an empty result, which Run then retries
                // or throws, so callers never receive this empty collection.
                return new Collection<PSObject>();
            }

            // Error records mark the run as failed even when output was returned; Run discards
            // that output once runError is set.
            runError = this.CombineErrors(pipeline);
            return returnValue;
        }

        Exception CombineErrors(Pipeline pipeline)
        {
            if (pipeline.Error.Count == 0)
            {
                return null;
            }

            StringBuilder errorMessageBuilder = new StringBuilder();
            // The loop ends when Read returns AutomationNull.Value, and each record adds one line
            // to the message.
            for (object errorRecord = pipeline.Error.Read(); errorRecord != AutomationNull.Value; errorRecord = pipeline.Error.Read())
            {
                errorMessageBuilder.AppendLine(errorRecord.ToString());
            }

            // A plain RuntimeException matches none of the retriable types, so error records alone
            // never cause a retry.
            return new RuntimeException(errorMessageBuilder.ToString());
        }
        #endregion Run with re-tries

        #region Retry logic
        bool IsRetriable(Exception error)
        {
            if (error is InvalidPipelineStateException)
            {
                return true;
            }
            if (error is InvalidRunspaceStateException)
            {
                return true;
            }
            if (error is CmdletInvocationException)
            {
                return true;
            }
            if (error is CmdletProviderInvocationException)
            {
                return true;
            }
            if (error is PipelineStoppedException)
            {
                return true;
            }
            if (error is IOException)
            {
                return true;
            }
            if (error is SocketException)
            {
                return true;
            }
            WebException webError = error as WebException;
            if (webError != null)
            {
                // Web errors are retried only for the connection-level statuses listed below; any
                // other status is thrown at once.
                return this.IsRetriable(webError);
            }
            return false;
        }

        bool IsRetriable(WebException webError)
        {
            switch (webError.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                    return true;
                
                default:
                    return false;
            }
        }
        #endregion Retry logic

        #region Command logging
        string CommandToString(Command command)
        {
            // Set COM_POWERSHELL_ADAPTER_LOG=1 to display only command text
            // Set COM_POWERSHELL_ADAPTER_LOG=2 to display command text and named parameters
            switch(LibConfig.AdapterLogDetalization)
            {
                case "1":
                    return command.CommandText;

                // Level 2 writes each parameter as "-Name value", joins string arrays with commas
                // and shows a null value as $null, e.g. "Get-Item -Path C:\x -Force $null" for a
                // switch without a value.
                case "2":
                    Func<Object, string> joinValues = delegate(Object parameterValues)
                    {
                        return
                            parameterValues is String[] ? String.Join(",", (parameterValues as String[])) :
                            parameterValues != null ? parameterValues.ToString() :
                            "$null";
                    };

                    string[] formattedParameters = command.Parameters.Select(
                        parameter => String.Format("-{0} {1}", parameter.Name, joinValues(parameter.Value))).ToArray();

                    return String.Format("{0} {1}", command.CommandText, String.Join(" ", formattedParameters));
            }

            return command.ToString();
        }
        #endregion Command logging
    }
}
