/*
 * Tracks a burn countdown and converts the burn time it uses into an amount of 10 per second,
 * returned in batches by Advance.
 */
using System;

namespace M2FT
{
    public sealed class BurnClock
    {
        double remaining, pending;
        public bool Burning { get { return remaining > 0; } }
        public void Refresh(float duration) { if (duration > remaining) remaining = duration; }
        public float Advance(float dt)
        {
            if (dt <= 0 || remaining <= 0) return 0;
            double used = Math.Min(dt, remaining);
            remaining -= used;
            pending += used * 10;
            // Three 0.1 s steps give pending 1, 2 and then 3, so 3 is returned; a smaller
            // remainder is released when the burn ends.
            if (pending >= 2.499999 || remaining <= 0)
            {
                float due = (float)pending;
                pending = 0;
                return due;
            }
            return 0;
        }
    }
}
