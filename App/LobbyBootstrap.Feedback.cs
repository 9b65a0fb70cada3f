using ZaltaRel.UI;
using UnityEngine.InputSystem;

namespace ZaltaRel.App
{
    /// <summary>
    /// Le lobby, côté « Bug / demande » : la ligne de l'accueil ouvre le formulaire, et ce qu'il
    /// envoie est gardé sur ce poste (<see cref="AppContext.KeepFeedback"/>).
    /// </summary>
    public sealed partial class LobbyBootstrap
    {
        FeedbackForm _feedback;

        /// <summary>Le formulaire lit le clavier lui-même ; le lobby ne mène rien d'autre tant qu'il est ouvert.</summary>
        bool FeedbackOpen => _feedback != null && _feedback.IsOpen;

        void OpenFeedback()
        {
            if (_feedback == null)
            {
                _feedback = FeedbackForm.Create(transform, _touch);
                _feedback.Sent += (text, email, key) => AppContext.KeepFeedback(text, email, key);
            }
            _feedback.Open(AppContext.FeedbackEmail, "");
        }

        /// <summary>Les manettes mènent le formulaire ; le clavier, il le lit seul.</summary>
        void DriveFeedback()
        {
            foreach (var pad in Gamepad.all)
            {
                if (pad.dpad.up.wasPressedThisFrame) _feedback.Move(-1);
                if (pad.dpad.down.wasPressedThisFrame) _feedback.Move(1);
                if (pad.buttonSouth.wasPressedThisFrame) _feedback.Confirm();
                if (pad.buttonEast.wasPressedThisFrame) _feedback.Back();
            }
        }
    }
}
