/*
 * Defines COM-visible error codes and an exception that stores the chosen code as its HResult.
 * When this exception crosses COM interop, that code becomes the HRESULT the caller receives, and
 * .NET callers can read it back as an ErrorCodes value.
 */
using System;
using System.Runtime.InteropServices;

namespace Telvatec.Mdm.BlueDatInterface
{
  [ComVisible(true)]
  [Guid("8E75B586-D0D6-43CA-9BF5-6ACFB24F6CCE")] 
  public enum ErrorCodes
  {
    RECEIVER_NOT_CONNECTED = unchecked((int)0x80040001), // errorcode is negative, use unchecked to avoid compiler error
    TRANSMITTER_OFFLINE = unchecked((int)0x80040002),
    TRANSMITTER_NOT_IN_LIST = unchecked((int)0x80040003),
    PARAMETER_OUT_OFF_BOUNDS = unchecked((int)0x80040004),
  }

  [ComVisible(false)]
  public class BlueDATException : ApplicationException
  {
    public BlueDATException(ErrorCodes errorCode)
    {
      this.HResult = (int)errorCode;
    }

    public BlueDATException(ErrorCodes errorCode, string message)
      : base(message)
    {
      this.HResult = (int)errorCode;
    }

    public BlueDATException(ErrorCodes errorCode, string message, Exception innerException)
      : base(message, innerException)
    { 
      this.HResult = (int)errorCode;
    } 

    public ErrorCodes ErrorCode
    {
      // Reads the code back from HResult; the cast does not check that the value is one of the
      // four defined codes.
      get { return (ErrorCodes)this.HResult; }
    }
  }
}
