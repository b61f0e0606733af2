/*
 * General exception type offering the standard message and inner-exception constructors, with no
 * members of its own.
 */
using System;

namespace DorteVel.Exceptions {
   internal class GMException : Exception {
      public GMException() { }
      public GMException(string message) : base(message) { }
      public GMException(string message, Exception innerException) : base(message, innerException) { }
   }
}
