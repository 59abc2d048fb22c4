/*
 * Exception for transport failures, carrying a message and optionally the underlying cause.
 */
using System;

namespace JallaBex.Device.IO.Engine.IO {
  public class TransportException : Exception {
    public TransportException(string message) : base(message) { }

    public TransportException(string message, Exception innerException) : base(message, innerException) { }
  }
}
