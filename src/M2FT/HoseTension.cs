/*
 * Computes a non-negative, capped hose pull from a spring-damper model solved implicitly over one
 * step. Slack, a zero step, a zero cap or a zero inverse mass give no tension.
 */
using System;

namespace M2FT
{
    public static class HoseTension
    {
        public static float Calculate(float extension, float separatingSpeed, float spring, float damping,
            float maximum, float inverseMass, float dt)
        {
            if (extension <= 0 || dt <= 0 || maximum <= 0 || inverseMass <= 0) return 0;
            double k = Math.Max(0, spring);
            double c = Math.Max(0, damping);
            double tension = k * extension + (c + k * dt) * separatingSpeed;
            tension /= 1 + (c * dt + k * dt * dt) * inverseMass;
            return (float)Math.Max(0, Math.Min(maximum, tension));
        }
    }
}
