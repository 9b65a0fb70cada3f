using System;
using ZaltaRel.Core;

namespace ZaltaRel.Race
{
    /// <summary>
    /// Source d'entrées qui ne relâche le pilote que lorsque la course le
    /// permet, et plus du tout une fois l'arrivée franchie : la voiture
    /// passe alors en roue libre. La source sous-jacente pouvant être
    /// remplacée, elle est lue chaque image.
    /// </summary>
    internal sealed class GatedInputSource : IDriverInputSource
    {
        /// <summary>Gaz coupé, avec une légère valeur sur le troisième axe.</summary>
        private static readonly DriverInputFrame Coasting = new DriverInputFrame(0f, 0f, 0.3f, false, false, false);

        private readonly Func<IDriverInputSource?> _source;
        private readonly Func<bool> _allowed;
        private readonly Func<bool> _finished;
        private readonly Func<bool> _knockedOut;

        public GatedInputSource(Func<IDriverInputSource?> source, Func<bool> allowed, Func<bool> finished, Func<bool> knockedOut)
        {
            _source = source;
            _allowed = allowed;
            _finished = finished;
            _knockedOut = knockedOut;
        }

        public DriverInputFrame Read()
        {
            // Finishing is checked first, so a car past the line coasts even when racing is not
            // allowed or it is knocked out.
            if (_finished())
            {
                return Coasting;
            }

            if (!_allowed() || _knockedOut())
            {
                return DriverInputFrame.Idle;
            }

            // The source is read every frame, and a null source yields Idle rather than throwing.
            return _source()?.Read() ?? DriverInputFrame.Idle;
        }
    }
}
