/*
 * Wraps a stream so that each read, write, seek, flush, length and position call runs under a
 * monitor lock taken on the wrapped stream object. Because the lock object is the wrapped stream
 * and not the wrapper, several SyncStream instances over one stream exclude one another, as does
 * any other code locking that same object. Capability and timeout properties pass straight through
 * without the lock. Close and Dispose do nothing, so disposing a wrapper leaves the wrapped stream
 * open for its owner to close.
 */
using System;
using System.IO;
using System.Threading;

namespace QvQVXConnector {
  internal class SyncStream : Stream {
    Stream baseStream;

    /// <summary>
    /// Rejecting null here means every later call has a stream to lock on.
    /// </summary>
    internal SyncStream(Stream stream) {
      if(stream == null)
        throw new ArgumentNullException("stream");
      baseStream = stream;
    }

    /// <summary>
    /// The lock covers only starting the operation. The asynchronous work and its callback run
    /// after the lock is released, so overlapping asynchronous reads are not serialized by it.
    /// </summary>
    public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
      bool lockTaken = false;
      IAsyncResult retval;
      try {
        // Passing lockTaken lets the finally block release the lock only if it was actually
        // acquired, even when entry is interrupted by an exception.
        Monitor.Enter(this.baseStream, ref lockTaken);
        retval = this.baseStream.BeginRead(buffer, offset, count, callback, state);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
      return retval;
    }

    public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
      bool lockTaken = false;
      IAsyncResult retval;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        retval = this.baseStream.BeginWrite(buffer, offset, count, callback, state);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
      return retval;
    }

    /// <summary>
    /// EndRead blocks until the read completes and does so while holding the lock, so other calls
    /// on the same stream wait meanwhile.
    /// </summary>
    public override int EndRead(IAsyncResult asyncResult) {
      bool lockTaken = false;
      int retval;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        retval = this.baseStream.EndRead(asyncResult);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
      return retval;
    }

    public override void EndWrite(IAsyncResult asyncResult) {
      bool lockTaken = false;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        this.baseStream.EndWrite(asyncResult);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
    }

    public override void Flush() {
      bool lockTaken = false;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        this.baseStream.Flush();
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
    }

    /// <summary>
    /// A blocking read holds the lock until the wrapped Read returns. A write through another
    /// wrapper over the same stream therefore waits behind a read that has no data yet.
    /// </summary>
    public override int Read(byte[] bytes, int offset, int count) {
      bool lockTaken = false;
      int retval;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        retval = this.baseStream.Read(bytes, offset, count);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
      return retval;
    }

    public override int ReadByte() {
      bool lockTaken = false;
      int retval;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        retval = this.baseStream.ReadByte();
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
      return retval;
    }

    /// <summary>
    /// Seek, SetLength, Length and Position only forward the call. On a stream that cannot seek,
    /// such as a pipe, they throw just as they would unwrapped.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin) {
      bool lockTaken = false;
      long retval;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        retval = this.baseStream.Seek(offset, origin);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
      return retval;
    }

    public override void SetLength(long length) {
      bool lockTaken = false;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        this.baseStream.SetLength(length);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
    }

    public override void Write(byte[] bytes, int offset, int count) {
      bool lockTaken = false;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        this.baseStream.Write(bytes, offset, count);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
    }

    public override void WriteByte(byte b) {
      bool lockTaken = false;
      try {
        Monitor.Enter(this.baseStream, ref lockTaken);
        this.baseStream.WriteByte(b);
      } finally {
        if(lockTaken)
          Monitor.Exit(this.baseStream);
      }
    }

    /// <summary>
    /// These checks read the wrapped stream directly and don't take the lock.
    /// </summary>
    public override bool CanRead { get { return this.baseStream.CanRead; } }
    public override bool CanSeek { get { return this.baseStream.CanSeek; } }
    public override bool CanTimeout { get { return this.baseStream.CanTimeout; } }
    public override bool CanWrite { get { return this.baseStream.CanWrite; } }

    /// <summary>
    /// Empty, so closing the wrapper, for example at the end of a using block, never closes the
    /// wrapped stream.
    /// </summary>
    public override void Close() {
    }

    /// <summary>
    /// Also empty: Stream.Dispose calls Close, which calls Dispose(true), and neither reaches the
    /// wrapped stream.
    /// </summary>
    protected override void Dispose(bool disposing) {
    }

    public override long Length {
      get {
        bool lockTaken = false;
        long retval;
        try {
          Monitor.Enter(this.baseStream, ref lockTaken);
          retval = this.baseStream.Length;
        } finally {
          if(lockTaken)
            Monitor.Exit(this.baseStream);
        }
        return retval;
      }
    }

    public override long Position {
      get {
        bool lockTaken = false;
        long retval;
        try {
          Monitor.Enter(this.baseStream, ref lockTaken);
          retval = this.baseStream.Position;
        } finally {
          if(lockTaken)
            Monitor.Exit(this.baseStream);
        }
        return retval;
      }
      set {
        bool lockTaken = false;
        try {
          Monitor.Enter(this.baseStream, ref lockTaken);
          this.baseStream.Position = value;
        } finally {
          if(lockTaken)
            Monitor.Exit(this.baseStream);
        }
      }
    }

    /// <summary>
    /// Timeouts are forwarded without locking. A wrapped stream that lacks timeout support throws
    /// here as it would unwrapped.
    /// </summary>
    public override int ReadTimeout {
      get {
        return this.baseStream.ReadTimeout;
      }
      set {
        this.baseStream.ReadTimeout = value;
      }
    }

    public override int WriteTimeout {
      get {
        return this.baseStream.WriteTimeout;
      }
      set {
        this.baseStream.WriteTimeout = value;
      }
    }
  }
}
