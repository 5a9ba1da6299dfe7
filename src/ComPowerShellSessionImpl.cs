/*
 * Owns one runspace for a COM session. It gets the runspace from a provider, remote or local, and
 * opens it with retries while the object is constructed. Pipelines created here call back into
 * CreatePipelineExecutor, which replaces a runspace that is no longer open, and they share one
 * lock object so invocations do not overlap. After Close or Dispose, CreatePipeline,
 * CreatePipelineExecutor and Close throw ObjectDisposedException.
 */
using System;
using System.Management.Automation.Runspaces;

namespace ComPowerShellAdapterLib {
	/// <summary>
	/// implementation of IComPowerShellSession interface
	/// for manipulating with Pipeline and Runspace objects
	/// </summary>
	internal class ComPowerShellSessionImpl: IComPowerShellSession, IRunspace, IDisposable {
		IRunspaceProvider RunspaceProvider;
		Runspace RunspaceInstance;
		bool IsDisposed = false;

		object pipelineRunGuard = new object();

		public ComPowerShellSessionImpl(string connectionUri, string schemeUri, string username, string password, Authentication authentication, CertificateCheckType certificateCheck) {
			RunspaceProvider = new RemoteRunspaceProvider(connectionUri, schemeUri, username, password, authentication, certificateCheck);
			RetriableOpenRunSpace();
		}

		public ComPowerShellSessionImpl(string[] additionalSnapins) {
			RunspaceProvider = new LocalRunspaceProvider(additionalSnapins);
			RetriableOpenRunSpace();
		}

		~ComPowerShellSessionImpl() {
			// The finalizer passes false, so it only marks the object disposed and leaves the
			// runspace alone.
			Dispose(false);
		}

		/// <summary>
		/// simple dispose implementation
		/// prevents double disposing resources
		/// closes runspace if needed
		/// </summary>
		public virtual void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// creates new IComPowerShellPipeline object on every call
		/// Runspace will be openned if needed
		/// </summary>
		/// <returns>new IComPowerShellPipeline instance</returns>
		public virtual IComPowerShellPipeline CreatePipeline() {
			EnsureNotDisposed();
			OpenRunSpaceIfNeeded();

			return new ComPowerShellPipeline(this, pipelineRunGuard);
		}

		public virtual System.Management.Automation.Runspaces.Pipeline CreatePipelineExecutor() {
			EnsureNotDisposed();
			OpenRunSpaceIfNeeded();
			return this.RunspaceInstance.CreatePipeline();
		}

		/// <summary>
		/// closes underlying runspace if it opened
		/// </summary>
		public virtual void Close() {
			EnsureNotDisposed();
			CloseRunSpace();
			Dispose();
		}

		private void EnsureNotDisposed() {
			if (IsDisposed) {
				throw new ObjectDisposedException("Object was disposed.");
			}
		}

		private void EnsureOpened() {
			switch (RunspaceInstance.RunspaceStateInfo.State) {
				case RunspaceState.Opened:
					return;
				case RunspaceState.Broken:
					throw new RunspaceOpenException(RunspaceInstance.RunspaceStateInfo.Reason);
				default:
					throw new InvalidOperationException("Runspace is not in opened state.");
			}
		}

		private void OpenRunSpace() {
			RunspaceInstance = RunspaceProvider.ProvideRunspace();
			try {
				RunspaceInstance.Open();
			} catch (Exception e) {
				// A runspace that failed to open is disposed before the error is wrapped, so each
				// retry starts with a new runspace from the provider.
				RunspaceInstance.Dispose();
				throw new RunspaceOpenException(e);
			}
			// Checks the state after Open returns: Broken becomes a RunspaceOpenException with its
			// reason, which can be retried, while any other non-open state raises
			// InvalidOperationException, which the retry loop does not catch.
			EnsureOpened();
		}

		private void RetriableOpenRunSpace() {
			int trial = 0;
			const int maxTrial = 5;
			const int retryIntervalSeconds = 30;

			while (true) {
				try
				{
					OpenRunSpace();
					break;
				}
				catch (RunspaceOpenException e)
				{
					// trial counts retries already made, so up to six attempts run with at most
					// five 30-second sleeps; a failure whose HRESULT is not retriable is thrown at
					// once.
					if (!e.IsRetriable() || trial == maxTrial) throw;

					System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss tt ") + "Session.RetriableOpenRunSpace retry on error " + e.ToString());

					System.Threading.Thread.Sleep(retryIntervalSeconds * 1000);
				}

				++trial;
			}
		}

		private void OpenRunSpaceIfNeeded() {
			if (RunspaceInstance != null && RunspaceInstance.RunspaceStateInfo.State == RunspaceState.Opened) return;

			if (RunspaceInstance != null) {
				// A runspace that is not open, e.g. one left Broken, is disposed before a
				// replacement is opened.
				RunspaceInstance.Dispose();
			}

			RetriableOpenRunSpace();
		}

		private void CloseRunSpace() {
			if (RunspaceInstance != null && RunspaceInstance.RunspaceStateInfo.State == RunspaceState.Opened) {
				RunspaceInstance.Close();
			}
		}

		protected virtual void Dispose(bool disposing) {
			if (!IsDisposed) {
				if (disposing && RunspaceInstance != null) {
					RunspaceInstance.Dispose();
					RunspaceInstance = null;
				}
				IsDisposed = true;
			}
		}
	}
}
