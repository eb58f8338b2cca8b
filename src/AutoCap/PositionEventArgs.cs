/*
 * Event data carrying one long position, set in the constructor and read-only outside the class.
 */
using System;
using System.Net.Sockets;

namespace NORMETO.AutoCap
{
    public sealed class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(long pos)
        {
            Position = pos;
        }

        public long Position { get; private set; }
    }
}
