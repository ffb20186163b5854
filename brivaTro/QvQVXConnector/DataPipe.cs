/*
 * Carries raw data one way over a named pipe. The server end built by the constructor only reads,
 * and a client end from Connect only writes, through a BufferedStream. GetStream connects when
 * needed and hands out a SyncStream over the matching stream. SyncStream ignores Close and
 * Dispose, so the streams are closed only by disposing the DataPipe.
 */
using System;
using System.IO;
using System.IO.Pipes;


namespace QvQVXConnector {
  internal sealed class DataPipe : CommunicationsPipe {
    BufferedStream bufferedstream;
    
    private DataPipe() : base() { }
    public DataPipe(string pipeName) : base() {
      this.isServer = true;
      this.isConnected = false;
      this.pipeStream = new NamedPipeServerStream(pipeName, PipeDirection.In);      
    }
    /// <summary>
    /// Splits \\server\pipe\name the same way as CommandPipe.Connect; any other shape is a local
    /// pipe name. A null or empty name throws ArgumentNullException.
    /// </summary>
    public static DataPipe Connect(string pipeName) {
      if(string.IsNullOrEmpty(pipeName))
        throw new ArgumentNullException("pipeName");

      string serverName;
      string[] nameParts = pipeName.Split('\\');
      if(nameParts.Length == 5 && nameParts[0] == "" && nameParts[1] == "" && nameParts[3] == "pipe") {
        serverName = nameParts[2];
        pipeName = nameParts[4];
      } else {
        serverName = ".";
      }
      return Connect(pipeName, serverName);    
    }

    public static DataPipe Connect(string pipename, string servername) {
      if(servername == null || servername == "")
        servername = ".";

      DataPipe retval = new DataPipe();
      retval.isServer = false;
      retval.pipeStream = new NamedPipeClientStream(servername, pipename, PipeDirection.Out);
      retval.bufferedstream = new BufferedStream(retval.pipeStream);
      retval.isConnected = false;
      return retval;
    }

    public Stream GetStream() {
      if(this.Disposed)
        throw new ObjectDisposedException("", "Pipe has been closed, stream is no longer available.");
      if(!isConnected)
        ConnectPipe();
      // Each call returns a new wrapper, and wrappers over the same stream share one lock.
      if(this.isServer)
        return new SyncStream(this.pipeStream);
      else
        return new SyncStream(this.bufferedstream);
    }

    protected override void Dispose(bool disposing) {
      if(disposing) {
        // Flushing first pushes writes still held in the buffer into the pipe before it closes.
        if(bufferedstream != null) {
          bufferedstream.Flush();
          bufferedstream.Close();
          this.bufferedstream = null;
        }
      }
      base.Dispose(disposing);
    }
  }
}
