/*
 * Builds a full-screen friends page once, on first use, and then shows it on Open and hides it on
 * Close, keeping the same object across scene loads. Refresh reads OnlineAccount's code, recovery
 * code and friend lists, and pages them six at a time into reusable row slots. Buttons call
 * OnlineAccount actions whose message callbacks write into the notice line, and OnlineAccount's
 * Changed event calls Refresh, which does nothing while the page is hidden. Deleting the account
 * and removing or blocking a friend each need a second press within four seconds. Invitation links
 * are turned into a friend code, which opens the page and sends a friend request.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZaltaRel.App
{
    /// <summary>Amis en ligne : ton code, tes amis, les demandes reçues.</summary>
    public sealed class FriendsOverlay : MonoBehaviour
    {
        /// <summary>
        /// The kind picks a row's text and button labels, and what RowPressed does with its two
        /// buttons.
        /// </summary>
        private enum RowKind { Request, Friend, Sent }
        /// <summary>
        /// One reusable row slot: Kind and Friend are reassigned on every Refresh, and Friend is
        /// set to null when the slot is past the end of the list, which makes RowPressed ignore it.
        /// </summary>
        private sealed class Row
        {
            public GameObject Root;
            public TextMeshProUGUI Text;
            public TouchButton A;
            public TouchButton B;
            public RowKind Kind;
            public OnlineAccount.Friend Friend;
            /// <summary>
            /// Unscaled time until which a second press on a Friend row confirms the action.
            /// </summary>
            public float ArmedUntil;
            /// <summary>
            /// True when the armed action is Bloquer (button B) and false for Retirer (button A),
            /// so pressing the other button arms again instead of confirming.
            /// </summary>
            public bool ArmedBlock;
        }

        /// <summary>
        /// The number of row slots and also the page size that the paging buttons step by.
        /// </summary>
        private const int Rows = 6;
        private static FriendsOverlay _instance;
        private Canvas _page;
        private TextMeshProUGUI _code;
        private TextMeshProUGUI _notice;
        private TextMeshProUGUI _recovery;
        private TextMeshProUGUI _empty;
        private TextMeshProUGUI _deleteLabel;
        private TextPrompt _prompt;
        /// <summary>
        /// Index in Entries() of the entry shown in the top row; the paging buttons and the clamp
        /// in Refresh keep it a multiple of Rows.
        /// </summary>
        private int _first;
        /// <summary>
        /// Toggled by « Code secret » and set back to false on each Open, so the recovery code
        /// starts hidden.
        /// </summary>
        private bool _showRecovery;
        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// False until the first Open or invitation link creates the instance.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._page.enabled;

        private static FriendsOverlay Instance
        {
            get
            {
                if (_instance != null) return _instance;
                // Created on first access only; Build runs before the Changed subscription, so
                // Refresh always finds a built page.
                _instance = new GameObject("Amis").AddComponent<FriendsOverlay>();
                // Keeps the page and its Changed subscription alive across scene loads.
                DontDestroyOnLoad(_instance.gameObject);
                _instance.Build();
                OnlineAccount.Instance.Changed += _instance.Refresh;
                return _instance;
            }
        }

        /// <summary>addCode : code reçu en lien d'invitation, demandé à l'ouverture.</summary>
        public static void Open(string addCode = null)
        {
            var overlay = Instance;
            // Each Open starts on the first page with the recovery code hidden.
            overlay._first = 0;
            overlay._showRecovery = false;
            overlay._page.enabled = true;
            overlay._notice.text = OnlineAccount.Available ? "" : "Amis indisponibles ici (éditeur, essais)";
            // Refresh shows the cached data at once; online.Refresh then asks the server, and its
            // message is shown with a capital first letter.
            overlay.Refresh();
            OnlineAccount online = OnlineAccount.Instance;
            online.Refresh(e => overlay._notice.text = Capital(e));
            // A code from an invitation link is sent as a friend request straight away, with the
            // reply shown in the notice.
            if (!string.IsNullOrEmpty(addCode)) online.AddFriend(addCode, m => overlay._notice.text = m);
        }

        /// <summary>
        /// Guards ListenInvitations so the deep-link handler is added only once.
        /// </summary>
        private static bool _listening;

        /// <summary>Liens d'invitation (zaltarel://ami?code=...) : l'invité a une appli, on l'y
        /// envoie tout droit. Une app déjà ouverte reçoit le lien toute seule.</summary>
        public static void ListenInvitations()
        {
            if (_listening) return;
            _listening = true;
            // deepLinkActivated covers links that arrive while the app is running; absoluteURL
            // holds the link the app was launched with, if any.
            Application.deepLinkActivated += OnLink;
            if (!string.IsNullOrEmpty(Application.absoluteURL)) OnLink(Application.absoluteURL);
        }

        private static void OnLink(string url)
        {
            string code = CodeOfLink(url);
            if (code != null) Open(code);
        }

        /// <summary>zaltarel://ami?code=MANU-7K3Q. Le code suit en format url.</summary>
        public static string CodeOfLink(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith("zaltarel://ami")) return null;
            int at = url.IndexOf("code=", System.StringComparison.Ordinal);
            return at >= 0 ? FriendCodes.Normalize(url.Substring(at + 5)) : null;
        }

        public static void Close()
        {
            if (_instance == null) return;
            // The prompt is closed too, so it does not stay open over a hidden page.
            _instance._prompt.Close();
            _instance._page.enabled = false;
        }

        /// <summary>
        /// Changes only the first character; null or empty gives "".
        /// </summary>
        private static string Capital(string s) =>
            string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);

        private void Build()
        {
            // Build runs once, from Instance. Anchors are fractions of the canvas, and the page
            // ends up hidden until Open enables it.
            _page = UiFactory.Canvas("Page Amis", 61, transform, raycast: true);
            Transform root = _page.transform;
            UiFactory.Panel("Fond", root, Vector2.zero, Vector2.one, new Color(0.04f, 0.03f, 0.08f, 1f));
            UiFactory.Text("Titre", root, "Amis", 70f, TextAlignmentOptions.Center,
                new Vector2(0.2f, 0.86f), new Vector2(0.8f, 0.97f), UiFactory.Accent);
            TouchButton.CreateWide(root, "Fermer", UiIcon.Back, new Vector2(0.015f, 0.885f), new Vector2(0.16f, 0.975f),
                new Color(0.08f, 0.06f, 0.14f, 0.8f), 32f).Pressed += Close;

            var me = UiFactory.Round(UiFactory.Panel("Mon code", root,
                new Vector2(0.03f, 0.5f), new Vector2(0.42f, 0.84f), UiFactory.PanelDark), 18f);
            UiFactory.Text("Libellé", me.transform, "Mon code ami", 32f, TextAlignmentOptions.Center,
                new Vector2(0.03f, 0.78f), new Vector2(0.97f, 0.97f), UiFactory.Dim);
            _code = UiFactory.Text("Code", me.transform, "", 84f, TextAlignmentOptions.Center,
                new Vector2(0.03f, 0.4f), new Vector2(0.97f, 0.8f), UiFactory.Secondary);
            _code.fontStyle = FontStyles.Bold;
            _code.textWrappingMode = TextWrappingModes.NoWrap;
            Color accent = new Color(0.26f, 0.85f, 1f, 0.4f);
            TouchButton.CreateWide(me.transform, "Copier", UiIcon.Copy, new Vector2(0.03f, 0.06f), new Vector2(0.33f, 0.36f), accent, 28f)
                .Pressed += Copy;
            TouchButton.CreateWide(me.transform, "Partager", UiIcon.Search, new Vector2(0.35f, 0.06f), new Vector2(0.65f, 0.36f), accent, 28f)
                .Pressed += Share;
            TouchButton.CreateWide(me.transform, "Nouveau", UiIcon.Refresh, new Vector2(0.67f, 0.06f), new Vector2(0.97f, 0.36f), new Color(1f, 1f, 1f, 0.2f), 28f)
                .Pressed += () => OnlineAccount.Instance.NewCode(m => _notice.text = m);

            TouchButton.CreateWide(root, "Ajouter un ami", UiIcon.Find, new Vector2(0.03f, 0.37f), new Vector2(0.42f, 0.47f),
                new Color(1f, 0.32f, 0.62f, 0.75f), 38f).Pressed += () =>
                _prompt.Open("Code ami de ton ami", "Ex. MANU-7K3Q, ou colle le message d'invitation · Ctrl+V : coller", 300,
                    code => OnlineAccount.Instance.AddFriend(code, m => _notice.text = m));

            var account = UiFactory.Round(UiFactory.Panel("Compte", root,
                new Vector2(0.03f, 0.12f), new Vector2(0.42f, 0.34f), UiFactory.PanelDark), 18f);
            _recovery = UiFactory.Text("Récupération", account.transform, "", 24f, TextAlignmentOptions.Center,
                new Vector2(0.03f, 0.55f), new Vector2(0.97f, 0.97f), UiFactory.Dim);
            _recovery.enableAutoSizing = true;
            _recovery.fontSizeMin = 16f;
            _recovery.fontSizeMax = 26f;
            Color quiet = new Color(1f, 1f, 1f, 0.15f);
            TouchButton.CreateWide(account.transform, "Code secret", UiIcon.Key, new Vector2(0.02f, 0.06f), new Vector2(0.33f, 0.5f), quiet, 22f)
                .Pressed += () => { _showRecovery = !_showRecovery; Refresh(); };
            TouchButton.CreateWide(account.transform, "Retrouver", UiIcon.Search, new Vector2(0.345f, 0.06f), new Vector2(0.655f, 0.5f), quiet, 22f)
                .Pressed += () => _prompt.Open("Code de récupération de ton compte", "Remplace le compte de cet appareil · Ctrl+V : coller", 24,
                    code => OnlineAccount.Instance.Recover(code, m => _notice.text = m));
            TouchButton delete = TouchButton.CreateWide(account.transform, "Supprimer", UiIcon.Trash, new Vector2(0.67f, 0.06f), new Vector2(0.98f, 0.5f),
                new Color(1f, 0.3f, 0.3f, 0.3f), 22f);
            // The label is kept so that Update can switch it between Supprimer and Confirmer while
            // the delete is armed.
            _deleteLabel = delete.Label;
            delete.Pressed += DeletePressed;

            for (int i = 0; i < Rows; i++)
            {
                // Each row is 0.105 high and spaced 0.115 apart: row 0 covers 0.735 to 0.84, and
                // row 5 covers 0.16 to 0.265, which stays above the paging buttons.
                float top = 0.84f - i * 0.115f;
                var row = UiFactory.Round(UiFactory.Panel("Ami " + (i + 1), root,
                    new Vector2(0.45f, top - 0.105f), new Vector2(0.97f, top), UiFactory.PanelDark), 16f);
                // A new r is made on each pass, so each pair of button lambdas is bound to its own
                // slot.
                var r = new Row { Root = row.gameObject };
                r.Text = UiFactory.Text("Nom", row.transform, "", 32f, TextAlignmentOptions.Left,
                    new Vector2(0.03f, 0.05f), new Vector2(0.55f, 0.95f));
                r.Text.enableAutoSizing = true; r.Text.fontSizeMin = 18f; r.Text.fontSizeMax = 32f;
                r.A = TouchButton.Create(row.transform, "", new Vector2(0.56f, 0.12f), new Vector2(0.77f, 0.88f),
                    new Color(0.26f, 0.85f, 1f, 0.45f), 26f);
                r.B = TouchButton.Create(row.transform, "", new Vector2(0.78f, 0.12f), new Vector2(0.99f, 0.88f),
                    new Color(1f, 1f, 1f, 0.18f), 26f);
                // Button A passes true and button B passes false; RowPressed reads this as
                // accept/remove versus refuse/block.
                r.A.Pressed += () => RowPressed(r, true);
                r.B.Pressed += () => RowPressed(r, false);
                _rows.Add(r);
            }
            _empty = UiFactory.Text("Vide", root, "", 30f, TextAlignmentOptions.Center,
                new Vector2(0.45f, 0.3f), new Vector2(0.97f, 0.7f), UiFactory.Dim);
            TouchButton.CreateWide(root, "Précédents", UiIcon.Back, new Vector2(0.45f, 0.02f), new Vector2(0.63f, 0.1f),
                new Color(0.08f, 0.06f, 0.14f, 0.8f), 24f).Pressed += () => { _first = Mathf.Max(0, _first - Rows); Refresh(); };
            TouchButton.CreateWide(root, "Suivants", UiIcon.Next, new Vector2(0.79f, 0.02f), new Vector2(0.97f, 0.1f),
                new Color(0.08f, 0.06f, 0.14f, 0.8f), 24f).Pressed += () =>
            {
                // Moves on only when an entry exists past this page: with 13 entries, 0 goes to 6
                // and then to 12, and at 12 it stays because 18 is not below 13.
                if (_first + Rows < Entries().Count) _first += Rows;
                Refresh();
            };
            _notice = UiFactory.Text("Message", root, "", 28f, TextAlignmentOptions.Center,
                new Vector2(0.03f, 0.02f), new Vector2(0.44f, 0.1f), UiFactory.Secondary);
            _notice.enableAutoSizing = true; _notice.fontSizeMin = 16f; _notice.fontSizeMax = 28f;
            _prompt = TextPrompt.Create(root);
            _page.enabled = false;
        }

        /// <summary>
        /// Lists requests first, then friends, then sent requests; a null list is skipped, and
        /// there are no entries at all when there is no current account. The list is rebuilt on
        /// each call.
        /// </summary>
        private List<(RowKind Kind, OnlineAccount.Friend Friend)> Entries()
        {
            var list = new List<(RowKind, OnlineAccount.Friend)>();
            OnlineAccount.Me me = OnlineAccount.Instance.Current;
            if (me == null) return list;
            if (me.demandes != null) foreach (var f in me.demandes) list.Add((RowKind.Request, f));
            if (me.amis != null) foreach (var f in me.amis) list.Add((RowKind.Friend, f));
            if (me.envoyees != null) foreach (var f in me.envoyees) list.Add((RowKind.Sent, f));
            return list;
        }

        private void Copy()
        {
            string code = OnlineAccount.Instance.Code;
            // With no code yet, Copy does nothing.
            if (code == "") return;
            GUIUtility.systemCopyBuffer = code;
            _notice.text = "Code copié";
        }

        /// <summary>Ouvre le partage du téléphone ; sans lui (Unity Player, Éditeur), le
        /// message part dans le presse-papiers.</summary>
        private void Share()
        {
            OnlineAccount online = OnlineAccount.Instance;
            string code = online.Code;
            // Without a code, Busy tells a code still being made apart from a failed connection.
            if (code == "") { _notice.text = online.Busy ? "Création de ton code…" : "Pas encore de code : vérifie la connexion"; return; }
            string message = GameLinks.InviteMessage(code, online.InviteLink);
            // Off Android, the invitation is copied to the clipboard.
            if (Application.platform != RuntimePlatform.Android)
            {
                GUIUtility.systemCopyBuffer = message;
                _notice.text = "Invitation copiée : colle-la à ton ami";
                return;
            }
            try
            {
                // Sends a text/plain ACTION_SEND intent wrapped in a chooser and starts it from
                // Unity's current activity. The using declarations release the Java references,
                // and any exception falls back to the clipboard with the error in the notice.
                using var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                using AndroidJavaObject activity = player.GetStatic<AndroidJavaObject>("currentActivity");
                using var intent = new AndroidJavaObject("android.content.Intent", "android.intent.action.SEND");
                intent.Call<AndroidJavaObject>("setType", "text/plain");
                intent.Call<AndroidJavaObject>("putExtra", "android.intent.extra.TEXT", message);
                using var intents = new AndroidJavaClass("android.content.Intent");
                using AndroidJavaObject chooser = intents.CallStatic<AndroidJavaObject>("createChooser", intent, "Inviter un ami");
                activity.Call("startActivity", chooser);
            }
            catch (System.Exception e)
            {
                GUIUtility.systemCopyBuffer = message;
                _notice.text = "Partage impossible (" + e.Message + ") : invitation copiée";
            }
        }

        /// <summary>
        /// Zero means not armed; Update also reads this to set the button label.
        /// </summary>
        private float _deleteArmedUntil;

        /// <summary>Deux temps comme partout ailleurs : un compte qu'on efface d'un coup,
        /// il n'y a pas de corbeille.</summary>
        private void DeletePressed()
        {
            // A first press arms the delete for four seconds: a press at t=10 arms until 14, a
            // second press at 12 deletes, and a press at 15 arms again.
            if (Time.unscaledTime > _deleteArmedUntil)
            {
                _deleteArmedUntil = Time.unscaledTime + 4f;
                _notice.text = "Supprimer le compte en ligne ? Amis, temps et fantômes seront effacés. Touche encore pour confirmer.";
                return;
            }
            _deleteArmedUntil = 0f;
            // Refresh runs after the reply so that the code and lists show the result.
            OnlineAccount.Instance.Delete(m => { _notice.text = m; Refresh(); });
        }

        private void RowPressed(Row row, bool first)
        {
            // Hidden slots have a null Friend, so a stray press does nothing.
            if (row.Friend == null) return;
            OnlineAccount online = OnlineAccount.Instance;
            void Say(string m) => _notice.text = m;
            switch (row.Kind)
            {
                case RowKind.Request:
                    // Button A (first) accepts and button B refuses.
                    online.Respond(row.Friend.id, first, Say);           // Accepter / Refuser
                    break;
                case RowKind.Sent:
                    // Only Annuler (B) acts; Refresh hides button A on sent rows.
                    if (!first) online.Remove(row.Friend.id, false, Say);
                    break;
                case RowKind.Friend:
                    // Confirms only inside the window and on the same button: after Retirer
                    // (ArmedBlock false), a press on Bloquer has !first true, which does not
                    // match, so it arms a block instead.
                    if (Time.unscaledTime > row.ArmedUntil || row.ArmedBlock != !first)
                    {
                        row.ArmedUntil = Time.unscaledTime + 4f;
                        row.ArmedBlock = !first;
                        _notice.text = first
                            ? "Retirer " + row.Friend.pseudo + " de tes amis ? Touche encore pour confirmer."
                            : "Bloquer " + row.Friend.pseudo + " ? Il ne pourra plus te demander. Touche encore pour confirmer.";
                        break;
                    }
                    row.ArmedUntil = 0f;
                    // The second argument is true for a block and false for a plain removal.
                    online.Remove(row.Friend.id, !first, Say);
                    break;
            }
        }

        private void Update()
        {
            // While a prompt is open, Escape and the gamepad east button do not close the page.
            if (!_page.enabled || _prompt.IsOpen) return;
            if ((Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
                (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame))
                Close();
            // Set every frame, so the label goes back to Supprimer by itself when the four seconds
            // run out.
            if (_deleteLabel != null)
                _deleteLabel.text = Time.unscaledTime < _deleteArmedUntil ? "Confirmer" : "Supprimer";
        }

        private void Refresh()
        {
            // Does nothing while the page is hidden, which is why Open enables the page before
            // calling it.
            if (_page == null || !_page.enabled) return;
            OnlineAccount online = OnlineAccount.Instance;
            // Shows the code, "…" while a request is in progress, and dashes otherwise.
            _code.text = online.Code != "" ? online.Code : online.Busy ? "…" : "----";
            _recovery.text = !online.HasAccount
                ? "Pas encore de compte en ligne : il se crée tout seul."
                : _showRecovery
                    ? "Code de récupération (à noter) :\n<color=#42D9FF><b>" + online.Recovery + "</b></color>"
                    : "Code de récupération : touche « Code secret » pour l'afficher (il retrouve ton compte sur un autre appareil).";
            var entries = Entries();
            // If the list has shrunk below _first, it jumps to the last full page: 7 entries with
            // _first at 12 gives 6/6*6 = 6, and 0 entries gives 0.
            if (_first >= entries.Count) _first = Mathf.Max(0, (entries.Count - 1) / Rows * Rows);
            _empty.text = entries.Count == 0 ? "Pas encore d'amis.\nPartage ton code, ou ajoute celui d'un ami." : "";
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                int index = _first + i;
                r.Root.SetActive(index < entries.Count);
                // Slots past the end are hidden and cleared, so RowPressed ignores them.
                if (index >= entries.Count) { r.Friend = null; continue; }
                OnlineAccount.Friend before = r.Friend;
                (r.Kind, r.Friend) = entries[index];
                // A pending confirmation is dropped when the slot now holds a different person, so
                // it cannot carry over to someone else.
                if (before == null || before.id != r.Friend.id) r.ArmedUntil = 0f;
                string pseudo = r.Friend.pseudo;
                switch (r.Kind)
                {
                    case RowKind.Request:
                        r.Text.text = "<b>" + pseudo + "</b>\n<size=70%><color=#FF52A0>veut être ton ami</color></size>";
                        r.A.Label.text = "Accepter"; r.B.Label.text = "Refuser";
                        break;
                    case RowKind.Friend:
                        r.Text.text = "<b>" + pseudo + "</b>";
                        r.A.Label.text = "Retirer"; r.B.Label.text = "Bloquer";
                        break;
                    default:
                        r.Text.text = "<b>" + pseudo + "</b>\n<size=70%><color=#FFFFFF99>demande envoyée</color></size>";
                        r.A.Label.text = "En attente"; r.B.Label.text = "Annuler";
                        break;
                }
                // Sent rows show only Annuler; button A is hidden.
                r.A.gameObject.SetActive(r.Kind != RowKind.Sent);
            }
        }
    }
}
