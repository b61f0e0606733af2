/*
 * Exception for a cancelled operation; its default message is "By user."
 */
using System;

namespace DorteVel.Exceptions {
   internal class CancelledException : Exception {
      public CancelledException() : base("By user.") { }
      public CancelledException(string message) : base(message) { }
   }
}
