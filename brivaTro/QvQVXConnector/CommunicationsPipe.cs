#region Using Statements
using System;
using System.IO.Pipes;
#endregion

namespace QvQVXConnector
{
	/// <summary>
	/// Base class for communication pipes
	/// Provides common methods and properties for this type of work
	/// </summary>
	internal abstract class CommunicationsPipe : IDisposable
	{
		protected bool isServer;
		protected bool isConnected;
		protected PipeStream pipeStream;
		
		private bool disposed;
		
		internal CommunicationsPipe()
		{
		}
		
		/// <summary>
		/// Waits for the other end of the pipe to connect.
		/// </summary>
		public void WaitForConnection()
		{
			// Does nothing once connected or disposed, so repeated calls never reconnect.
			if (!disposed && !isConnected)
			{
				this.ConnectPipe();
			}
		}

		/// <summary>
		/// Connects the pipe (server or client)
		/// </summary>
		protected void ConnectPipe()
		{
			// isServer must match the stream type the derived class stored in pipeStream, or the
			// cast throws InvalidCastException.
			if (isServer)
			{
				NamedPipeServerStream server = (NamedPipeServerStream)pipeStream;
				
				server.WaitForConnection();
			}
			else
			{
				NamedPipeClientStream client = (NamedPipeClientStream)pipeStream;
				
				client.Connect();
			}

			// Set only after the blocking call returns, so a failed connect leaves the flag false
			// and a later WaitForConnection tries again.
			this.isConnected = true;
		}
		
		/// <summary>
		/// Returns whether the pipe has been disposed
		/// </summary>
		protected bool Disposed
		{
			get
			{
				return this.disposed;
			}
		}
		
		/// <summary>
		/// Standard IDisposable implementation
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Destructor for this class
		/// </summary>
		~CommunicationsPipe()
		{
			this.Dispose(false);
		}
		
		/// <summary>
		/// Does the actual cleanup work
		/// </summary>
		/// <param name="disposing">True when called from Dispose rather than the finalizer</param>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				// From the finalizer the stream is left alone, since it may already have been
				// finalized.
				if (disposing)
				{
					if (this.pipeStream != null)
					{
						this.pipeStream.Dispose();
						this.pipeStream = null;
					}
				}
			}
			
			this.disposed = true;
		}
	}
}
