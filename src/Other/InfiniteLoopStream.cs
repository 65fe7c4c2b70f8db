/*
 * Wraps a wave stream so playback never ends: a read that reaches the source's end rewinds it to
 * zero and keeps filling the buffer, and Length reports long.MaxValue. Format and position pass
 * straight through to the source. The wrap point is also where a stop requested through
 * Helper.requestedStop is carried out, so a stop takes effect only when the clip reaches its end.
 */
using NAudio.Wave;
using Rage;
using Seatbelt.Essential;


namespace Seatbelt.Other
{
    internal class InfiniteLoopStream : WaveStream
    {
        private readonly WaveStream sourceStream;

        public InfiniteLoopStream(WaveStream sourceStream)
        {
            this.sourceStream = sourceStream;
        }

        public override WaveFormat WaveFormat => sourceStream.WaveFormat;

        public override long Length => long.MaxValue;

        public override long Position
        {
            get => sourceStream.Position;
            set => sourceStream.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;
            while (bytesRead < count)
            {
                // Fills the whole request across wraps: asking for 4000 bytes with 1500 left reads
                // 1500, rewinds, then reads the other 2500 from the start.
                int read = sourceStream.Read(buffer, offset + bytesRead, count - bytesRead);
                if (read == 0)
                {
                    // The audio ended, loop back to the beginning
                    sourceStream.Position = 0;

                    if (Helper.requestedStop)
                    {
                        Helper.outputDevice.Stop();
                        Helper.outputDevice.Dispose();
                        Helper.isChiming = false;
                        Helper.requestedStop = false; // Reset the flag
                        Game.LogTrivial("Stopped chime");
                    }
                }
                bytesRead += read;
            }
            return bytesRead;
        }
    }
}
