/*
 * Invokes the handler only when it is not null, so raising an event with no subscribers does
 * nothing.
 */
using System;

namespace DorteVel
{
    partial class UtilExtensions
    {
        public static void Raise(this EventHandler handler, object sender, EventArgs args)
        {
            if (handler != null)
                handler(sender, args);
        }
    }
}
