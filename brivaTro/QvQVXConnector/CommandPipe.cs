/*
 * Sends and receives XML messages over a named pipe as framed packets. One end is built as a
 * server with the public constructor and the other as a client through Connect. Neither end
 * connects until the first ReadPacket or SendPacket, which call ConnectPipe while isConnected is
 * false. Each packet is a 4-byte big-endian length, the XML bytes, and one zero byte, and the
 * length counts the XML plus that zero. ReadPacket parses a packet body into an XmlDocument, and
 * SendPacket serializes a QvxMessage into a packet.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Xml;


namespace QvQVXConnector {
  internal sealed class CommandPipe : CommunicationsPipe {
    private CommandPipe() : base() { }

    /// <summary>
    /// Server end: opens a two-way pipe under the given name that a client end from Connect can
    /// reach.
    /// </summary>
    public CommandPipe(string pipeName) :base() {
      this.isServer = true;
      this.isConnected = false;
      this.pipeStream = new NamedPipeServerStream(pipeName);
    }

    /// <summary>
    /// Takes either a bare pipe name or a full path of the form \\server\pipe\name. For
    /// \\host\pipe\data the split gives five parts ('', '', 'host', 'pipe', 'data'), so the server
    /// is host and the name is data. Any other shape, including a bare name, is used whole as the
    /// name on the local machine ('.').
    /// </summary>
    public static CommandPipe Connect(string pipeName) {
      if(pipeName == null)
        throw new ArgumentNullException("pipeName");
      if(string.IsNullOrEmpty(pipeName))
        throw new ArgumentException("Pipe name was empty.", "pipeName");

      string serverName;
      string[] nameParts = pipeName.Split('\\');
      if(nameParts.Length == 5 && 
         string.IsNullOrEmpty(nameParts[0]) && 
         string.IsNullOrEmpty(nameParts[1]) && 
         nameParts[3] == "pipe") {
        serverName = nameParts[2];
        pipeName = nameParts[4];
      } else {
        serverName = ".";
      }
      return Connect(pipeName, serverName);
    }


    /// <summary>
    /// Builds a client end without connecting it; a null or empty server name means the local
    /// machine.
    /// </summary>
    public static CommandPipe Connect(string pipeName, string serverName) {
      if(string.IsNullOrEmpty(serverName))
        serverName = ".";
      CommandPipe retval = new CommandPipe() {
        isServer = false,
        pipeStream = new NamedPipeClientStream(serverName, pipeName),
        isConnected = false
      };

      return retval;
    }

    public XmlDocument ReadPacket() {
      if(this.Disposed)
        throw new ObjectDisposedException("", "Tried to read from a closed CommandPipe.");
      if(!isConnected)
        ConnectPipe();
      byte[] lheader = new byte[4];
      
      int headerbytes = 0;
      // Read may return fewer bytes than asked for, so this loop keeps reading until all four
      // header bytes arrive. A return of zero means the pipe ended partway through the header.
      while(headerbytes < 4) {
        int headerread = this.pipeStream.Read(lheader, headerbytes, 4 - headerbytes);
        if(headerread <= 0)
          throw new MalformedPacketException("Pipe did not contain a well-formed packet.");
        headerbytes += headerread;
      }
      // The big-endian header counts the trailing zero byte, so one is subtracted. For example,
      // bytes 00 00 00 0B give 11, which leaves 10 bytes of XML. A header of zero, or one with its
      // top bit set, makes length negative and is rejected below.
      int length = (lheader[0] << 24 | lheader[1] << 16 | lheader[2] << 8 | lheader[3]) - 1;

      if(length < 0)
        throw new InvalidPacketLengthException(lheader, null);

      // The chunk is capped at 4096 bytes so a large declared length doesn't allocate one huge
      // buffer up front; the MemoryStream grows as chunks are copied in. A length of zero skips
      // the loop.
      int chunkSize = Math.Min(length, 4096);
      MemoryStream packetContent = new MemoryStream(chunkSize);
      byte[] chunk = new byte[chunkSize];
      int storedbytes = 0;
      
      while(storedbytes < length) {
        int read = this.pipeStream.Read(chunk, 0, Math.Min(chunk.Length, length - storedbytes));
        if(read <= 0)
          throw new MalformedPacketException("Pipe did not contain a well-formed packet.");
        packetContent.Write(chunk, 0, read);
        storedbytes += read;
      }

      // Exactly one zero byte must follow the body. ReadByte returns -1 at end of stream, and that
      // also fails this check.
      int terminator = this.pipeStream.ReadByte();

      if(terminator != 0)
        throw new MalformedPacketException("Pipe did not contain a well-formed packet.");

      // Rewinds so that Load reads the collected bytes from the start.
      packetContent.Position = 0;
      XmlDocument retval = new XmlDocument();
      try {
        retval.Load(packetContent);
      } catch(XmlException xe) {
        throw new MalformedPacketException("Packet did not contain well-formed XML.", xe);
      }


      return retval;
    }

    public void SendPacket(QvxMessage payload) {
      if(this.Disposed)
        throw new ObjectDisposedException("", "Tried to write to a closed CommandPipe.");

      if(payload == null)
        throw new ArgumentNullException("payload");

      if(!isConnected)
        ConnectPipe();
      MemoryStream messageContent = new MemoryStream(1024);

      XmlWriter messageWriter = XmlWriter.Create(messageContent, new XmlWriterSettings() { Encoding = System.Text.Encoding.UTF8, CloseOutput = false });
      try {
        payload.GenerateXML(messageWriter);
      } finally {
        if(messageWriter != null)
          messageWriter.Dispose();
      }
      // The header counts the XML plus the trailing zero. checked raises OverflowException instead
      // of wrapping when the body doesn't fit in an int.
      int transmitLength = checked((int)messageContent.Length + 1);      
      byte[] header = new byte[4] { (byte) (transmitLength >> 24), (byte)(transmitLength >> 16), (byte)(transmitLength >> 8), (byte)(transmitLength) };
      this.pipeStream.Write(header, 0, 4);
      // GetBuffer exposes the backing array, which can be longer than the written content, so only
      // transmitLength - 1 bytes are sent from it.
      header = messageContent.GetBuffer();
      this.pipeStream.Write(header, 0, transmitLength - 1);
      this.pipeStream.WriteByte(0x00);
    }
  }
}
