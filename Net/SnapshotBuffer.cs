using System.Collections.Generic;
using Unity.Mathematics;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Les derniers états reçus d'une voiture simulée ailleurs. On la rejoue un peu en
    /// retard (le délai donné : un intervalle d'envoi) pour avoir presque toujours deux
    /// états qui encadrent l'instant montré, et les relier ; faute du suivant, on prolonge
    /// le dernier selon sa vitesse, un quart de seconde au plus.
    /// </summary>
    public sealed class SnapshotBuffer
    {
        private const int Capacity = 32;
        private const float MaxExtrapolation = 0.25f;

        private readonly float _delay;
        private readonly List<CarSnapshot> _snapshots = new List<CarSnapshot>();

        public SnapshotBuffer(float delay)
        {
            _delay = delay;
        }

        public void Add(ref CarSnapshot s, double now)
        {
            // Un état plus ancien que le dernier reçu arrive trop tard : il ne sert plus.
            if (_snapshots.Count > 0 && s.Time <= _snapshots[_snapshots.Count - 1].Time) return;
            _snapshots.Add(s);
            // Une seconde d'historique suffit ; le plus ancien part dès que le suivant l'a dépassée.
            while (_snapshots.Count > Capacity || (_snapshots.Count > 2 && _snapshots[1].Time < now - _delay - 1.0))
                _snapshots.RemoveAt(0);
        }

        public bool TrySample(double now, ref CarSnapshot state)
        {
            if (_snapshots.Count == 0) return false;
            double at = now - _delay;
            var last = _snapshots[_snapshots.Count - 1];
            if (at >= last.Time)
            {
                state = last;
                state.Position += last.Velocity * math.min((float)(at - last.Time), MaxExtrapolation);
                return true;
            }
            if (at <= _snapshots[0].Time)
            {
                state = _snapshots[0];
                return true;
            }
            int i = _snapshots.Count - 2;
            while (_snapshots[i].Time > at) i--;
            var a = _snapshots[i];
            var b = _snapshots[i + 1];
            float t = (float)((at - a.Time) / (b.Time - a.Time));
            state = b;
            state.Time = at;
            state.Position = math.lerp(a.Position, b.Position, t);
            state.Rotation = math.slerp(a.Rotation, b.Rotation, t);
            state.Velocity = math.lerp(a.Velocity, b.Velocity, t);
            state.SteerAngle = math.lerp(a.SteerAngle, b.SteerAngle, t);
            return true;
        }
    }
}
