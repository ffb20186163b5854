/*
 * Exception for a rejected packet length; its message prints the first four length bytes, so
 * byteArray needs at least four elements.
 */
using System;

namespace QvQVXConnector
{
    class InvalidPacketLengthException: ApplicationException
    {
		public InvalidPacketLengthException(byte[] byteArray, Exception innerException = null)
				: base(string.Format("The read packet length is invalid. Length byte values: [0] = {0}, [1] = {1}, [2] = {2}, [3] = {3}", byteArray[0], byteArray[1], byteArray[2], byteArray[3]), innerException) 
		{
		}
	}
}
