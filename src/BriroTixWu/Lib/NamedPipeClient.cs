using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;
using NbIo;

namespace BriroTixWu.Lib
{
	// generic named pipe server protocol handler that sends structs of type TRequest
	public class NamedPipeClient<TRequest>
	{
		/// <summary>
		/// Set only by StartAndInitConnection, so SendRequest and Close need it to have run first;
		/// the two unmanaged buffers below follow the same rule.
		/// </summary>
		private NamedPipeServerStream pipeServer;
		private readonly DispatcherTimer batchTimer;
		private readonly Func<TRequest, string> getRequestUniqueId;
		private readonly string pipeName;
		private IntPtr requestPtr;
		private byte[] requestBuffer;
		private int requestSize;
		private IntPtr responsePtr;
		private byte[] responseBuffer;
		private int responseSize;

		private readonly bbIE logger = new bbIE ("0H2Z6");
		/// <summary>
		/// Keyed by getRequestUniqueId. Only the first request per id is kept until the batch is
		/// sent and the dictionary is cleared.
		/// </summary>
		private readonly Dictionary<string, TRequest> pendingRequests = new Dictionary<string, TRequest> ();

		public NamedPipeClient (string procName, Func<TRequest, string> getRequestUniqueId = null)
		{
			// DispatcherTimer ticks on the dispatcher of the thread that constructs this object,
			// so that thread needs a running dispatcher for batches to go out.
			this.batchTimer = new DispatcherTimer ();
			// Batch window: queued requests go out 500 ms after the last QueueRequest, or after
			// the last SendRequest while a batch is pending.
			this.batchTimer.Interval = TimeSpan.FromMilliseconds (500);
			this.batchTimer.Tick += OnBatchTimerTick;
			this.pipeName = procName;
			this.getRequestUniqueId = getRequestUniqueId;
		}

		// starts the pipe server and waits for client connection
		public void StartAndInitConnection ()
		{
			logger.Info ("StartAndInitConnection()");

			var security = new PipeSecurity ();
			// Grants read/write to the built-in Users group so that process can open the pipe.
			security.AddAccessRule (new PipeAccessRule (new SecurityIdentifier (WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

			// One server instance means one client connection. Buffer sizes of 0 leave the system
			// defaults.
			this.pipeServer = new NamedPipeServerStream (pipeName, PipeDirection.InOut, 1,
				PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);

			logger.Info ("Waiting for connection from the client admin helper process");
			Exception connectEx = null;
			AutoResetEvent connectEvent = new AutoResetEvent (false);
			this.pipeServer.BeginWaitForConnection ((IAsyncResult ar) =>
			{
				try
				{
					this.pipeServer.EndWaitForConnection (ar);
				}
				catch (Exception ex)
				{
					connectEx = ex;
				}
				connectEvent.Set ();
			}, null);

			// Blocks the caller for up to 30 seconds. On timeout the pipe is closed before
			// throwing.
			if (!connectEvent.WaitOne (TimeSpan.FromSeconds (30)))
			{
				pipeServer.Close ();
				throw new Exception ("Timeout waiting for connection", connectEx);
			}
			// An error from EndWaitForConnection is caught on the callback thread and rethrown
			// here on the caller's thread.
			if (connectEx != null)
			{
				pipeServer.Close ();
				throw connectEx;
			}

			// Allocated once and reused for every request until Close frees them.
			this.requestSize = Marshal.SizeOf<TRequest> ();
			this.requestBuffer = new byte[requestSize];
			this.requestPtr = Marshal.AllocHGlobal (requestSize);
			Marshal.Copy (requestBuffer, 0, requestPtr, requestSize);

			this.responseSize = Marshal.SizeOf<BriroTixAdminHelper.AdminHelperResponse> ();
			this.responseBuffer = new byte[responseSize];
			this.responsePtr = Marshal.AllocHGlobal (responseSize);
			logger.Info ("StartAndInitConnection() finished successfully");
		}
	
		// closes the pipe and frees the unmanaged memory
		public void Close ()
		{
			this.pipeServer.Close ();
			Marshal.FreeHGlobal (requestPtr);
			Marshal.FreeHGlobal (responsePtr);
		}
	
		// sends the specified struct to the client and optionally waits for a return structure
		public BriroTixAdminHelper.AdminHelperResponse SendRequest (TRequest request, bool waitForResponse = false)
		{
			// Keeps each write and its matching read together, so a response pairs with its own
			// request. The timer tick takes the same lock.
			lock (this)
			{
				logger.Info ("Sending command");
				// A direct send while a batch is pending pushes that batch back by another full
				// interval.
				if (batchTimer.IsEnabled)
				{
					batchTimer.Stop ();
					batchTimer.Start ();
				}
				// fDeleteOld is true, so data marshalled earlier into requestPtr is released
				// before it is overwritten.
				Marshal.StructureToPtr (request, requestPtr, true);
				Marshal.Copy (requestPtr, requestBuffer, 0, requestSize);
				this.pipeServer.Write (requestBuffer, 0, requestSize);
				if(!waitForResponse)
					return null;
				logger.Info ("Waiting for client return value");

				// A single Read call. Zero bytes means the other end closed the pipe.
				int bytesRead = pipeServer.Read (responseBuffer, 0, responseSize);
				if (bytesRead == 0)
					throw new Exception ("Failed to read response from request");

				Marshal.Copy (responseBuffer, 0, responsePtr, responseSize);
				BriroTixAdminHelper.AdminHelperResponse response = Marshal.PtrToStructure<BriroTixAdminHelper.AdminHelperResponse> (responsePtr);
				logger.Info ("Successfully got client return value");
			
				return response;
			}
		}

		// sends all queued requests once the timer elapses
		private void OnBatchTimerTick (object sender, EventArgs e)
		{
			lock (this)
			{
				// Stopped first, so SendRequest sees IsEnabled false and does not restart the
				// timer for every queued item.
				batchTimer.Stop ();
				foreach (KeyValuePair<string, TRequest> pair in pendingRequests)
				{
					// Monitor locks are reentrant, so taking the lock again inside SendRequest
					// does not deadlock.
					SendRequest (pair.Value, false);
				}
				pendingRequests.Clear ();
			}
		}

		// queues a request, dropping duplicates with the same unique id, and restarts the timer
		public void QueueRequest (TRequest request)
		{
			// Batching needs the id function passed to the constructor.
			if (getRequestUniqueId == null)
				throw new Exception ("GetRequestCommandUniqueId() not provided");

			lock (this)
			{
				string id = getRequestUniqueId (request);
				// A later request with the same id is dropped, but it still restarts the timer.
				if (!pendingRequests.ContainsKey (id))
					pendingRequests.Add (id, request);
				batchTimer.Stop ();
				batchTimer.Start ();
			}
		}
	}
}
