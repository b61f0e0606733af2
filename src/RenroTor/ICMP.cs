/*
 * Pings a host repeatedly until it answers or a deadline passes, and reports progress through a
 * GuiUpdater. The IPHostEntry, IPAddress and NetworkLocation overloads reduce their input to a
 * host string and forward it to the string overload, which does the work. Cancellation is polled
 * through the ManualResetEvent before the first ping and after each failed reply.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using DorteVel.Exceptions;
using GALVITEC;

namespace RenroTor
{
    static class ICMP
    {
        public static bool PingUnit(IPHostEntry host, double timeOut, ManualResetEvent cancel = default(ManualResetEvent), GuiUpdater p = null)
        {
            if (host.AddressList.Length < 1 || host.AddressList[0] == null)
                throw new ArgumentException("Invalid host passed to PingUnit.");

            // Only the first address is pinged; any further entries are ignored.
            return PingUnit(host.AddressList[0], timeOut, cancel, p);
        }

        public static bool PingUnit(IPAddress host, double timeOut, ManualResetEvent cancel = default(ManualResetEvent), GuiUpdater p = null)
        {
            if (host == null)
                throw new ArgumentNullException("host", "Null host passed to PingUnit.");

            return PingUnit(host.ToString(), timeOut, cancel, p);
        }

        public static bool PingUnit(NetworkLocation host, double timeOut, ManualResetEvent cancel = default(ManualResetEvent), GuiUpdater p = null)
        {
            return PingUnit(host.Host, timeOut, cancel, p);
        }

        public static bool PingUnit(string host, double timeOut, ManualResetEvent cancel = default(ManualResetEvent), GuiUpdater p = null)
        {
            // Falls back to the dummy printer so the progress updates below never need a null
            // check.
            if (p == null)
                p = GuiUpdater.DummyPrinter;
            if (string.IsNullOrEmpty(host))
                throw new ArgumentException("Null or empty host passed to PingUnit", host);

            DateTime startTime = DateTime.UtcNow;
            // timeOut is in seconds, so a value of 5 sets a deadline five seconds after the start.
            DateTime timeOutTime = startTime.AddSeconds(timeOut);
            var ping = new Ping();
            bool bUnitFound = true;

            p.Text = "Pinging Unit";
            // WaitOne(0) tests the signal without blocking.
            if (cancel != null && cancel.WaitOne(0, false))
                throw new CancelledException();

            try
            {
                // Each Send waits up to 1000 ms. The deadline is checked only after a failed
                // reply, so a timeOut of 0 still sends one ping.
                while (ping.Send(host, 1000).Status != IPStatus.Success)
                {
                    if (DateTime.UtcNow > timeOutTime)
                    {
                        bUnitFound = false;
                        break;
                    }
                    if (cancel != null && cancel.WaitOne(0, false))
                        throw new CancelledException();
                }
            }
            catch (CancelledException)
            {
                // Cancellation propagates without setting the text to "Failed".
                throw;
            }
            catch
            {
                p.Text = "Failed";
                throw;
            }
            finally
            {
                // Runs on every exit path, including cancellation, so the animation always stops
                // and the ping is released.
                p.Mode = AnimationMode.Static;
                ping.Dispose();
            }

            if (bUnitFound)
                p.Text = "OK";
            else p.Text = "Failed";
            return bUnitFound;
        }
    }
}
