using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>La place d'un temps dans un classement, mondial et entre
    /// amis, et son texte pour l'&#233;cran.</summary>
    public sealed class LeaderboardPlacement
    {
        public bool Record;
        public int Rank;
        public int Total;
        public int FriendRank;
        public int Friends;
        public string Ahead;
        public int AheadGapMs;

        public string Describe()
        {
            // When Total is 0 or 1 the player is alone on the board, so no rank is shown.
            string world = Total <= 1
                ? "1er temps mondial !"
                : Rank == 1 ? $"1er mondial sur {Total} !" : $"{Ordinal(Rank)} mondial sur {Total}";
            // A friends count of 0 or 1 means there is no one to compare with. The gap is shown
            // only when Ahead is non-empty.
            string crew = Friends <= 1
                ? "ajoute des amis pour comparer"
                : FriendRank == 1
                    ? "devant tous tes amis !"
                    : $"{Ordinal(FriendRank)} de tes amis" +
                        (string.IsNullOrEmpty(Ahead) ? "" : $" ({Ahead} te bat de {Gap(AheadGapMs)})");
            return $"{world} · {crew}";
        }

        public static string Gap(int ms)
        {
            // From one minute up, the time is floored to minute and second: 125400 ms gives "2 min
            // 05 s".
            if (ms >= 60000) return $"{ms / 60000} min {ms / 1000 % 60:00} s";
            // From 10 s up to under a minute, the time is rounded to the nearest second: 12500 ms
            // gives "13 s".
            if (ms >= 10000) return $"{(ms + 500) / 1000} s";
            // Below 10 s, the time is rounded to tenths and printed with a decimal comma: 1234 ms
            // gives 12 tenths and "1,2 s", and 9960 ms gives "10,0 s".
            var dixiemes = (ms + 50) / 100;
            return $"{dixiemes / 10},{dixiemes % 10} s";
        }

        public static string Ordinal(int rank) => rank == 1 ? "1er" : $"{rank}e";
    }

    /// <summary>Les codes de cat&#233;gorie des classements et le circuit
    /// hebdomadaire.</summary>
    public static partial class Leaderboards
    {
        public const int WeeklyLaps = 3;

        public const float WeeklyBotLevel = 1.5f;

        /// <summary>Le nom affich&#233; du circuit hebdomadaire. L'identit&#233;
        /// de la cat&#233;gorie est <see cref="BoardOf(CampaignEvent)"/> et non
        /// ce nom.</summary>
        public const string WeeklyTitle = "Circuit de la semaine";

        /// <summary>Premi&#232;re semaine du circuit &#224; courir une
        /// voiture parmi celles de <see cref="WeeklyCars"/>. Avant elle,
        /// <c>WeeklyCar(week) == null</c>.</summary>
        public const int WeeklyCarSince = 148;

        const ulong WeeklyTag = 0x5EED00000000UL;
        const ulong WeeklyCarTag = 0x5EEDCA200000UL;

        public static string BoardOf(CampaignEvent campaignEvent)
        {
            // A weekly event takes its code from the week number in its id alone. "semaine-150"
            // gives "s-150", whatever its seed or laps.
            if (IsWeekly(campaignEvent))
                return "s-" + campaignEvent.Id.Substring("semaine-".Length);
            return BoardOf(campaignEvent.Id, campaignEvent.Seed.ToCode(), campaignEvent.Laps);
        }

        /// <summary>Celui des autres courses : le slug est pour lire, le
        /// sceau de la graine et des tours pour classer.</summary>
        public static string BoardOf(string eventId, string seedCode, int laps)
        {
            // Every character outside a-z and 0-9 becomes '-', and leading or trailing dashes are
            // trimmed. "Grand Prix!" gives "grand-prix". A null id gives an empty slug and a code
            // of the form "e--xxxxxx".
            var slug = new string((eventId ?? "").ToLowerInvariant()
                    .Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '-')
                    .ToArray())
                .Trim('-');
            // The slug is capped at 30 characters, so the code stays at most "e-" plus 30 plus "-"
            // plus six.
            if (slug.Length > 30) slug = slug[..30];
            // FNV-1a over "seedCode/laps": 2166136261 is the offset basis and 16777619 the prime,
            // so the same seed and lap count always yield the same six hex digits on every client.
            uint hash = 2166136261;
            foreach (var c in $"{seedCode}/{laps}")
            {
                hash ^= c;
                hash *= 16777619;
            }
            // Only the low 24 bits are kept, printed as exactly six lowercase hex digits. The slug
            // is for reading only, so two events with different ids but the same seed and laps
            // share the hash part.
            return $"e-{slug}-{hash & 0xffffff:x6}";
        }

        static readonly DateTime WeekZero = new(
            2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Le num&#233;ro de la semaine du calendrier, compt&#233;
        /// depuis une origine fixe. Il devient un code de classement :
        /// l'origine ne doit donc jamais changer d'un client &#224;
        /// l'autre, ni d'une version &#224; la suivante.</summary>
        public static int WeekOf(DateTime utc)
        {
            // A date with an unspecified kind is converted as local time by ToUniversalTime.
            var ecart = utc.ToUniversalTime() - WeekZero;
            // Math.Floor, pas la division : avant l'origine du calendrier la
            // division tronque vers z&#233;ro, et la semaine -1 rejoindrait
            // la semaine z&#233;ro.
            return (int)Math.Floor(ecart.TotalDays / 7);
        }

        /// <summary>Le d&#233;but de la semaine qui suit celle de la date.</summary>
        public static DateTime WeekEnd(DateTime utc) => WeekStart(WeekOf(utc) + 1);

        public static bool IsWeekly(CampaignEvent campaignEvent) =>
            campaignEvent != null && campaignEvent.Id.StartsWith("semaine-");

        public static CampaignEvent WeeklyEvent(DateTime utc, int themeCount)
        {
            return WeeklyEvent(WeekOf(utc), themeCount);
        }

        public static CampaignEvent WeeklyEvent(int week, int themeCount)
        {
            // The seed is the tag plus the week, so every client draws the same track parameters
            // for a given week. The three draws must stay in this order, or an already-run week
            // would change.
            var rng = new Rng(WeeklyTag + (ulong)week);
            var options = new TrackParams(
                (byte)rng.NextInt(60, 200),
                (byte)rng.NextInt(40, 230),
                (byte)rng.NextInt(Math.Max(1, themeCount)));
            return new CampaignEvent(
                $"semaine-{week}", WeeklyTitle,
                new TrackSeed(rng.NextUInt(), options, 3),
                WeeklyLaps, WeeklyBotLevel, EventKind.Race, WeeklyCar(week));
        }

        /// <summary>La voiture impos&#233;e au circuit d'une semaine, la
        /// m&#234;me pour tout le monde ; null avant
        /// <see cref="WeeklyCarSince"/>.</summary>
        public static string? WeeklyCar(int week)
        {
            if (week < WeeklyCarSince) return null;
            // This uses its own tag, apart from the track Rng, so the car draw does not shift the
            // track draws and the track draws do not shift the car.
            var rng = new Rng(WeeklyCarTag + (ulong)week);
            // The pick indexes WeeklyCars by position, so reordering, inserting or removing an
            // entry changes the car of weeks already raced.
            return WeeklyCars[rng.NextInt(WeeklyCars.Length)];
        }

        /// <summary>Les voitures du tirage hebdomadaire. Les changer
        /// changerait la voiture d'une semaine d&#233;j&#224; courue.</summary>
        static readonly string[] WeeklyCars =
        {
            "equilibree", "fusee", "belier", "citadine", "coupe", "pickup", "carrosse",
            "remontoir", "chamois", "rover_lunaire", "rover_martien", "muscle", "taxi",
            "blinde", "buggy", "tracteur", "rallye", "chenillette", "motoneige", "teleguide",
            "dameuse", "bille", "souris", "citrouille", "joute", "nuage", "sousmarin",
            "bulldozer", "monster", "volante", "aeroglisseur", "train", "dragon",
            "pompiers", "robot",
        };
    }

    public readonly struct GameVersion
    {
        public readonly string Base;
        public readonly int Build;
        public readonly string Commit;

        GameVersion(string @base, int build, string commit)
        {
            Base = @base;
            Build = build;
            Commit = commit;
        }

        /// <summary>Lit une version au format A.B.N (+ empreinte). Les
        /// versions 0.1.N et les textes non num&#233;riques sont gard&#233;s
        /// tels quels, sans build.</summary>
        public static GameVersion Parse(string version)
        {
            version = (version ?? "").Trim();
            var plus = version.IndexOf('+');
            var commit = plus >= 0 ? version.Substring(plus + 1) : "";
            var number = plus >= 0 ? version.Substring(0, plus) : version;
            var parts = number.Split('.');
            // A three-part version with a positive numeric third part yields base "A.B" and that
            // build, except for 0.1.N. "1.2.7+abc" gives base "1.2", build 7 and commit "abc".
            // Anything else keeps the whole number text with build 0.
            if (parts.Length == 3 && int.TryParse(parts[2], out var build) &&
                build > 0 && parts[0] != "0" || parts.Length == 3 &&
                int.TryParse(parts[2], out build) && build > 0 &&
                (parts[0] != "0" || parts[1] != "1"))
                return new GameVersion(parts[0] + "." + parts[1], build, commit);
            // The commit is still kept when the number is not recognised.
            return new GameVersion(number, 0, commit);
        }

        public static string Compose(string @base, int build, string commit) =>
            $"{@base}.{build}" + (string.IsNullOrEmpty(commit) ? "" : "+" + commit);

        public string Label =>
            string.IsNullOrEmpty(Base) ? ""
                : Build <= 0 ? "Version " + Base
                : $"Version {Base} · build {Build}";

        /// <summary>Le num&#233;ro du prochain build : une construction
        /// locale, ou un commit d&#233;j&#224; num&#233;rot&#233;, garde le
        /// num&#233;ro pr&#233;c&#233;dent.</summary>
        public static int NextBuild(int lastBuild, string lastCommit, string commit)
        {
            // A local build reuses the last number. With lastBuild 0 the first build is always
            // numbered 1.
            if (lastBuild > 0 && IsLocal(commit)) return lastBuild;
            // The same non-empty commit built again keeps its number. An empty commit always
            // advances it.
            if (lastBuild > 0 && !string.IsNullOrEmpty(commit) && commit == lastCommit) return lastBuild;
            return lastBuild + 1;
        }

        public static bool IsLocal(string commit) =>
            commit != null && commit.EndsWith(".local");
    }

    public static class GuideCorners
    {
        /// <summary>L'envergure de l'angle, en metres le long du trace.</summary>
        public const float Span = 30f;
        public const float Step = 5f;

        /// <summary>Les virages longs de la piste, du depart a l'arrivee,
        /// tries par metre; vide si la piste n'en offre aucun.</summary>
        public static System.Collections.Generic.List<(float Start, float End)> Find(
            TrackLayout layout)
        {
            var spans = new System.Collections.Generic.List<(float Start, float End)>();
            // Tracks shorter than 120 m return no corners. Corners that start within the first 100
            // m are dropped anyway.
            if (layout == null || layout.Length < 120f) return spans;
            // Samples run every 5 m. Each one compares the tangent at s with the tangent 30 m
            // further on.
            var count = (int)(layout.Length / Step);
            var skew = new float[count];
            var most = 0f;
            for (var index = 0; index < count; index++)
            {
                var s = index * Step;
                // The dot product is clamped before acos, because rounding can push it just past
                // ±1, and acos would then give NaN.
                skew[index] = math.acos(math.clamp(math.dot(layout.TangentAt(s),
                    layout.TangentAt(s + Span)), -1f, 1f));
                most = Math.Max(most, skew[index]);
            }
            // The threshold is 60% of the sharpest bend, clamped to between 0.35 and 0.6 radians.
            // A sharpest bend of 0.5 gives a limit of 0.35, and one of 2.0 gives 0.6.
            var limit = Math.Max(0.35f, Math.Min(0.6f, most * 0.6f));
            for (var index = 0; index < count; index++)
            {
                if (skew[index] < limit) continue;
                var start = index * Step;
                while (index + 1 < count && skew[index + 1] >= limit) index++;
                var end = index * Step + Span;
                if (start < 100f) continue;
                // A corner that begins less than 20 m after the previous one ends is joined to it,
                // so spans stay sorted and never overlap.
                if (spans.Count > 0 && start - spans[spans.Count - 1].End < 20f)
                    spans[spans.Count - 1] = (spans[spans.Count - 1].Start, end);
                else spans.Add((start, end));
            }
            return spans;
        }
    }

    /// <summary>Le libell&#233; associ&#233; &#224; un objet : l'&#233;cran
    /// nomme l'objet pris, pas son identifiant de donn&#233;es.</summary>
    public static class ItemNames
    {
        public static string Label(ItemType item) => item switch
        {
            ItemType.Missile => "Missile",
            ItemType.Rockets => "Roquettes",
            ItemType.Mine => "Mine",
            ItemType.Shockwave => "Onde de choc",
            ItemType.Shield => "Bouclier",
            ItemType.Nitro => "Nitro",
            ItemType.LeaderBolt => "Éclair",
            ItemType.Repair => "Réparation",
            ItemType.Smoke => "Fumigène",
            ItemType.StickyBomb => "Bombe collante",
            ItemType.Magnet => "Aimant",
            _ => "",
        };

        public static int Ammo(ItemType item) => item switch
        {
            ItemType.Rockets => 3,
            ItemType.None => 0,
            _ => 1,
        };
    }

    /// <summary>Le tirage de la bo&#238;te &#224; objets. Le poids d'un
    /// objet d&#233;pend du rang du coureur : devant, milieu ou
    /// dernier.</summary>
    public static class ItemTable
    {
        static readonly ItemType[] Items =
        {
            ItemType.Missile, ItemType.Rockets, ItemType.Mine, ItemType.Shockwave,
            ItemType.Shield, ItemType.Nitro, ItemType.LeaderBolt, ItemType.Repair,
        };

        /// <summary>
        /// The rows are Devant, Milieu and Dernier, and each column lines up with Items by index.
        /// Every row sums to 100.
        /// </summary>
        static readonly int[][] Weights =
        {
            // Devant.
            new[] { 6, 18, 24, 12, 22, 10, 0, 8 },
            // Milieu.
            new[] { 18, 18, 12, 14, 12, 14, 4, 8 },
            // Dernier.
            new[] { 26, 10, 4, 10, 6, 22, 10, 12 },
        };

        // Objets déverrouillables : leur ligne n'existe que si le joueur
        // les possède (Loadout).
        static readonly ItemType[] Extras = { ItemType.Smoke, ItemType.StickyBomb, ItemType.Magnet };
        /// <summary>
        /// The columns line up with Extras by index. A weight counts only if the loadout has that
        /// item unlocked.
        /// </summary>
        static readonly int[][] ExtraWeights =
        {
            new[] { 12, 4, 0 },  // Devant : fumigène et bombe, pas d'aimant.
            new[] { 8, 12, 8 },
            new[] { 4, 14, 16 },
        };

        public static ItemType Draw(Rng rng, int rank, int racers) =>
            Draw(rng, rank, racers, Loadout.Neutral);

        public static ItemType Draw(Rng rng, int rank, int racers, Loadout loadout)
        {
            var bucket = Bucket(rank, racers);
            var weights = Weights[bucket];
            var extra = ExtraWeights[bucket];
            var total = 0;
            foreach (var w in weights) total += w;
            for (var i = 0; i < Extras.Length; i++)
                if (loadout.Unlocked(Extras[i])) total += extra[i];

            // The roll falls in [0, total). The base items are walked first, then only the
            // unlocked extras, in the same order the total was built.
            var roll = rng.NextInt(total);
            for (var i = 0; i < weights.Length; i++)
            {
                roll -= weights[i];
                if (roll < 0) return Items[i];
            }
            for (var i = 0; i < Extras.Length; i++)
            {
                if (!loadout.Unlocked(Extras[i])) continue;
                roll -= extra[i];
                if (roll < 0) return Extras[i];
            }
            // This is reached only if the weights and the total disagree. Since the total is built
            // from the same sums, it should not happen.
            return Items[Items.Length - 1];
        }

        /// <summary>Probabilit&#233; exacte d'un objet de base, sans les
        /// objets d&#233;verrouillables. Un objet hors table vaut
        /// z&#233;ro.</summary>
        public static float Probability(ItemType item, int rank, int racers)
        {
            var weights = Weights[Bucket(rank, racers)];
            var total = 0;
            foreach (var w in weights) total += w;
            var index = Array.IndexOf(Items, item);
            return index >= 0 ? (float)weights[index] / total : 0f;
        }

        /// <summary>0 devant, 1 milieu, 2 dernier.</summary>
        static int Bucket(int rank, int racers)
        {
            if (racers <= 1) return 1;
            // The rank is mapped to 0..1 over the field. With 8 racers, rank 3 gives 2/7 ≈ 0.29,
            // which is Devant, and rank 4 gives ≈ 0.43, which is Milieu. A single racer always
            // counts as Milieu.
            var position = (float)(rank - 1) / (racers - 1);
            return position < 0.34f ? 0 : position < 0.67f ? 1 : 2;
        }
    }

    /// <summary>Le code saisi pour rejoindre une partie : code de partie
    /// ou adresse IP. La validation refuse un texte vide et affiche le
    /// motif.</summary>
    public sealed class JoinCodeEntry
    {
        public const int MaxLength = 32;

        readonly System.Text.StringBuilder _text = new();
        public string Text => _text.ToString();
        public string Error { get; private set; } = "";

        /// <summary>Un seul champ pour le code de partie <i>et</i> pour
        /// l'adresse IP.</summary>
        public void Type(char c)
        {
            // Input beyond 32 characters is dropped, so a long paste is truncated.
            if (_text.Length >= MaxLength) return;
            c = char.ToUpperInvariant(c);
            // Only ASCII letters and digits are kept, plus '.' and ':' for IP addresses.
            // Everything else, including spaces and dashes, is silently dropped, and that is what
            // strips "ABC - DEF" to "ABCDEF".
            if (char.IsLetterOrDigit(c) && c < 128 || c == '.' || c == ':')
            {
                _text.Append(c);
                Error = "";
            }
        }

        public void Backspace()
        {
            if (_text.Length > 0) _text.Length--;
            Error = "";
        }

        /// <summary>Retire les s&#233;parateurs : un code copi&#233; peut
        /// appara&#238;tre sous la forme "ABC - DEF".</summary>
        public void Paste(string text)
        {
            _text.Clear();
            Error = "";
            foreach (var c in (text ?? "").Trim())
                Type(c);
        }

        public bool TrySubmit(out string code)
        {
            code = Text;
            if (code.Length > 0) return true;
            Error = "Tape le code donné par l'hôte, ou l'adresse IP de sa machine";
            return false;
        }
    }

    /// <summary>Identifie un participant de la session de mani&#232;re
    /// stable.</summary>
    public readonly struct ParticipantId : IEquatable<ParticipantId>
    {
        public readonly int Value;
        public ParticipantId(int value) => Value = value;
        public bool Equals(ParticipantId other) => Value == other.Value;
        public override bool Equals(object obj) =>
            obj is ParticipantId other && Equals(other);
        public override int GetHashCode() => Value;
        public static bool operator ==(ParticipantId a, ParticipantId b) => a.Value == b.Value;
        public static bool operator !=(ParticipantId a, ParticipantId b) => a.Value != b.Value;
        public override string ToString() => "#" + Value;
    }

    /// <summary>Un concurrent de la grille de départ : humain local,
    /// humain distant ou robot.
    /// * <see cref="NetClientId"/> pour les concurrents distants ;
    /// * <see cref="LocalSlot"/> pour les places locales ;
    /// * <see cref="LiveryIndex"/> pour la peinture.</summary>
    public sealed class Participant
    {
        internal Participant(
            ParticipantId id, ParticipantKind kind, string displayName,
            int localSlot, ulong netClientId, string carId)
        {
            Id = id;
            Kind = kind;
            DisplayName = displayName;
            LocalSlot = localSlot;
            NetClientId = netClientId;
            CarId = carId;
        }

        public ParticipantId Id { get; internal set; }
        public ParticipantKind Kind { get; }
        public string DisplayName { get; set; }
        /// <summary>Place sur son poste, -1 pour un robot.</summary>
        public int LocalSlot { get; }
        public ulong NetClientId { get; }
        public string CarId { get; set; }
        public int LiveryIndex { get; set; }
        public Loadout Loadout { get; set; }
        public bool IsHuman => Kind != ParticipantKind.Bot;
        public override string ToString() => $"{DisplayName} ({Kind} {Id})";
    }

    /// <summary>Copie immuable d'un participant pour la liste partagée
    /// de la session.</summary>
    public readonly struct RosterEntry
    {
        public readonly ParticipantId Id;
        public readonly bool IsBot;
        public readonly ulong ClientId;
        public readonly int LocalSlot;
        public readonly string Name;
        public readonly string CarId;
        public readonly int Livery;
        public readonly Loadout Loadout;

        public RosterEntry(ParticipantId id, bool isBot, ulong clientId,
            int localSlot, string name, string carId, int livery = 0,
            Loadout loadout = default)
        {
            Loadout = loadout;
            Livery = livery;
            Id = id;
            IsBot = isBot;
            ClientId = clientId;
            LocalSlot = localSlot;
            Name = name;
            CarId = carId;
        }

        /// <summary>
        /// Un humain local prend le client <paramref name="localClientId"/>.
        /// </summary>
        public static RosterEntry Of(
            Participant participant, ulong localClientId) =>
            new(participant.Id,
                participant.Kind == ParticipantKind.Bot,
                participant.Kind == ParticipantKind.LocalHuman
                    ? localClientId : participant.NetClientId,
                participant.LocalSlot, participant.DisplayName,
                participant.CarId, participant.LiveryIndex,
                participant.Loadout);
    }

    /// <summary>Registre des concurrents de la session : IDs, places
    /// locales, humains distants et robots.</summary>
    public sealed class ParticipantRegistry
    {
        public const int MaxParticipants = 8;
        public const int MaxLocalSlots = 4;

        readonly List<Participant> _all = new();
        int _nextId = 1;

        public event Action<Participant> Added;
        public event Action<Participant> Removed;

        public IReadOnlyList<Participant> All => _all;
        public int Count => _all.Count;
        public bool IsFull => _all.Count >= MaxParticipants;

        public IEnumerable<Participant> LocalHumans =>
            _all.Where(p => p.Kind == ParticipantKind.LocalHuman)
                .OrderBy(p => p.LocalSlot);

        public IEnumerable<Participant> Bots =>
            _all.Where(p => p.Kind == ParticipantKind.Bot);

        /// <summary>Ajoute une place locale. Une place déjà prise ou une
        /// session remplie est refusée avec un motif.</summary>
        public Participant AddLocalHuman(int localSlot, string displayName, string carId)
        {
            if (localSlot < 0 || localSlot >= MaxLocalSlots)
                throw new ArgumentOutOfRangeException(nameof(localSlot));
            if (_all.Any(p => p.Kind == ParticipantKind.LocalHuman &&
                              p.LocalSlot == localSlot))
                throw new InvalidOperationException(
                    $"La place locale {localSlot} est déjà prise.");
            return Add(ParticipantKind.LocalHuman, displayName, localSlot, 0, carId);
        }

        public Participant AddRemoteHuman(
            ulong netClientId, int localSlot, string displayName, string carId)
        {
            if (_all.Any(p => p.Kind == ParticipantKind.RemoteHuman &&
                              p.NetClientId == netClientId && p.LocalSlot == localSlot))
                throw new InvalidOperationException(
                    $"Le joueur {localSlot} du client {netClientId} est déjà inscrit.");
            return Add(
                ParticipantKind.RemoteHuman, displayName, localSlot,
                netClientId, carId);
        }

        public Participant AddBot(string displayName, string carId) =>
            Add(ParticipantKind.Bot, displayName, -1, 0, carId);

        public bool Remove(ParticipantId id)
        {
            var participant = Find(id);
            if (participant == null) return false;
            _all.Remove(participant);
            Removed?.Invoke(participant);
            return true;
        }

        /// <summary>Retire tous les participants d'une sorte.</summary>
        public void RemoveAll(ParticipantKind kind)
        {
            // The list is copied with ToList first, because Remove changes _all during the loop.
            foreach (var participant in _all.Where(p => p.Kind == kind).ToList())
                Remove(participant.Id);
        }

        /// <summary>
        /// Applique une liste autoritaire à ce registre : une entrée distante
        /// ou un robot crée son participant ; une entrée portant le client de
        /// ce poste relie sa place locale à son ID. Les humains locaux sans
        /// entrée reçoivent un ID libre.
        /// </summary>
        public List<Participant> ApplyRoster(
            IReadOnlyList<RosterEntry> entries, ulong localClientId)
        {
            // Remote humans and bots are rebuilt entirely from the roster, and only local humans
            // survive it.
            RemoveAll(ParticipantKind.RemoteHuman);
            RemoveAll(ParticipantKind.Bot);
            // Local humans get temporary negative ids, so that a roster id cannot collide with an
            // old local id while the entries are being matched.
            var temporary = -1;
            foreach (var participant in _all)
                participant.Id = new ParticipantId(temporary--);

            var accepted = new List<Participant>();
            foreach (var entry in entries)
            {
                Participant target;
                if (!entry.IsBot && entry.ClientId == localClientId)
                {
                    target = FindLocal(entry.LocalSlot);
                    // A local slot named by the roster but not present on this machine is skipped
                    // and left out of the accepted list.
                    if (target == null) continue; // L'hôte cible la place d'un humain local absent du poste.
                    target.Id = entry.Id;
                    target.CarId = entry.CarId;
                    target.LiveryIndex = entry.Livery;
                    target.Loadout = entry.Loadout;
                    target.DisplayName = entry.Name;
                }
                else
                {
                    // Once eight participants are present, the remaining remote entries are
                    // ignored. The loop stops, so later local entries are not linked either.
                    if (IsFull) break;
                    target = new Participant(
                        entry.Id,
                        entry.IsBot ? ParticipantKind.Bot : ParticipantKind.RemoteHuman,
                        entry.Name, entry.IsBot ? -1 : entry.LocalSlot,
                        entry.ClientId, entry.CarId)
                    {
                        LiveryIndex = entry.Livery, Loadout = entry.Loadout
                    };
                    _all.Add(target);
                    Added?.Invoke(target);
                }
                accepted.Add(target);
            }

            // Local humans the roster did not mention get ids above every roster id, so they never
            // clash with it.
            var next = 1;
            foreach (var entry in entries) next = Math.Max(next, entry.Id.Value + 1);
            foreach (var participant in _all)
            {
                if (participant.Id.Value < 0)
                    participant.Id = new ParticipantId(next++);
            }

            // _nextId never goes backwards, so later local adds keep getting ids nobody has used.
            _nextId = Math.Max(_nextId, next);
            return accepted;
        }

        public Participant Find(ParticipantId id) =>
            _all.FirstOrDefault(p => p.Id == id);

        public Participant FindLocal(int localSlot) =>
            _all.FirstOrDefault(p => p.Kind == ParticipantKind.LocalHuman &&
                                     p.LocalSlot == localSlot);

        Participant Add(
            ParticipantKind kind, string displayName,
            int localSlot, ulong netClientId, string carId)
        {
            if (IsFull)
                throw new InvalidOperationException(
                    $"La grille est complète ({MaxParticipants} concurrents).");
            var participant = new Participant(
                new ParticipantId(_nextId++), kind, displayName, localSlot,
                netClientId, carId);
            _all.Add(participant);
            Added?.Invoke(participant);
            return participant;
        }
    }

    /// <summary>Liste fermée des peintures. Ne retirez pas d'entrée sans
    /// conserver les identifiants présents dans les fichiers de sauvegarde.
    /// </summary>
    public static class Liveries
    {
        /// <summary>Couleur d'origine des voitures. C'est l'identifiant zéro de
        /// la liste de peintures (<see cref="All"/>).</summary>
        public const int Original = 0;

        public static int Valid(int index) =>
            index >= 0 && index < All.Length ? index : Original;

        /// <summary>
        /// Step wraps in both directions: with 25 paints, Step(0, -1) gives 24. An invalid index
        /// starts from Original.
        /// </summary>
        public static int Step(int index, int step) =>
            ((Valid(index) + step) % All.Length + All.Length) % All.Length;

        /// <summary>La peinture d'un indice ; un indice hors liste rend la
        /// couleur d'origine.</summary>
        public static Paint Get(int index)
        {
            // Boss indexes are checked before the range check, so a boss livery outside All still
            // gets its own paint.
            if (Bosses.IsBossLivery(index))
            {
                var boss = Bosses.LookOfLivery(index);
                return new Paint(boss.Name, boss.R, boss.G, boss.B);
            }
            return All[Valid(index)];
        }

        public readonly struct Paint
        {
            public readonly string Name;
            public readonly float R, G, B;
            public Paint(string name, float r, float g, float b)
            { Name = name; R = r; G = g; B = b; }
            /// <summary>
            /// The original paint is marked by a negative R, not by its index.
            /// </summary>
            public bool IsOriginal => R < 0;
        }

        public static readonly Paint[] All =
        {
            new("D'origine", -1, -1, -1),
            new("Rose néon", 1.00f, 0.32f, 0.62f),
            new("Cyan", 0.25f, 0.85f, 1.00f),
            new("Orange", 1.00f, 0.55f, 0.12f),
            new("Jaune", 1.00f, 0.85f, 0.20f),
            new("Vert pomme", 0.45f, 0.95f, 0.30f),
            new("Violet", 0.62f, 0.35f, 1.00f),
            new("Rouge", 0.92f, 0.16f, 0.20f),
            new("Bleu nuit", 0.20f, 0.32f, 0.90f),
            new("Blanc", 0.92f, 0.92f, 0.95f),
            new("Noir", 0.13f, 0.13f, 0.16f),
            new("Bleu ciel", 0.50f, 0.78f, 1.00f),
            new("Vert forêt", 0.12f, 0.45f, 0.22f),
            new("Rose bonbon", 1.00f, 0.62f, 0.82f),
            new("Or", 1.00f, 0.78f, 0.25f),
            new("Vert circuit", 0.10f, 0.85f, 0.45f),
            new("Magma", 1.00f, 0.30f, 0.05f),
            new("Bille d'acier", 0.72f, 0.75f, 0.80f),
            new("Lagon", 0.08f, 0.72f, 0.82f),
            new("Savane", 0.86f, 0.62f, 0.28f),
            new("Banquise", 0.72f, 0.88f, 1.00f),
            new("Nébuleuse", 0.55f, 0.30f, 0.95f),
            new("Comète", 0.85f, 0.90f, 0.98f),
            new("Lunaire", 0.62f, 0.63f, 0.66f),
            new("Mousse", 0.30f, 0.50f, 0.20f),
        };
    }

    /// <summary>Le nom du joueur : il se tape, se lit sur la grille et
    /// voyage dans les classements.</summary>
    public static class PlayerNames
    {
        public const int MaxLength = 16;

        /// <summary>Le nom d'une place locale sans nom saisi.</summary>
        public static string Default(int slot) => $"Joueur {slot + 1}";

        /// <summary>Espaces intérieurs simples et lettres accentuées
        /// conservées ; les autres caractères sont retirés. Null si rien ne
        /// reste.</summary>
        public static string Clean(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var clean = new System.Text.StringBuilder(MaxLength);
            var pending = false;
            foreach (var c in raw)
            {
                // The cap includes the single spaces inserted between words.
                if (clean.Length >= MaxLength) break;
                if (char.IsWhiteSpace(c))
                {
                    // Runs of whitespace collapse into one pending space, and it is written only
                    // between two kept characters. Leading and trailing spaces are dropped.
                    pending = clean.Length > 0;
                    continue;
                }
                if (Allowed(c))
                {
                    // A space is not added if it would leave no room for the character after it.
                    if (pending && clean.Length < MaxLength - 1) clean.Append(' ');
                    pending = false;
                    clean.Append(c);
                }
            }
            return clean.Length == 0 ? null : clean.ToString();
        }

        static bool Allowed(char c)
        {
            // Chars above 383 are refused, so only Latin-1 and Latin Extended-A letters pass.
            if (c > 383) return false;
            return char.IsLetterOrDigit(c) || "-_.'!?&+*#@()".IndexOf(c) >= 0;
        }

        /// <summary>Suffixe les doublons d'un numéro, dans la longueur
        /// maximale, pour que chaque nom reste distinct.</summary>
        public static List<string> Distinct(IReadOnlyList<string> names)
        {
            var result = new List<string>(names.Count);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in names)
            {
                var name = raw;
                // Comparison ignores case, so "Max" and "max" collide. The suffix trims the raw
                // name, so the result stays within 16 characters: a 16-character name becomes its
                // first 14 characters plus " 2".
                for (var rank = 2; used.Contains(name); rank++)
                {
                    var suffix = $" {rank}";
                    name = (raw.Length + suffix.Length > MaxLength
                        ? raw[..(MaxLength - suffix.Length)] : raw) + suffix;
                }
                used.Add(name);
                result.Add(name);
            }
            return result;
        }
    }

    /// <summary>La saisie du nom, lettre à lettre, dans la longueur
    /// maximale.</summary>
    public sealed class NameEntry
    {
        readonly System.Text.StringBuilder _text = new();

        public NameEntry(string start = null) => Paste(start);

        public string Text => _text.ToString();

        public void Type(char c)
        {
            if (_text.Length >= PlayerNames.MaxLength || char.IsControl(c)) return;
            // A space is accepted while typing, and Submit later collapses or trims it through
            // Clean.
            if (c == ' ' || PlayerNames.Clean(c.ToString()) != null) _text.Append(c);
        }

        public void Backspace()
        { if (_text.Length > 0) _text.Length--; }

        public void Paste(string text)
        {
            _text.Clear();
            foreach (var c in text ?? "") Type(c);
        }

        /// <summary>Null, la place recevra son nom d'origine.</summary>
        public string Submit() => PlayerNames.Clean(Text);
    }

    /// <summary>Le passage de la grille &#224; l'arriv&#233;e : salle
    /// d'attente, chargement, compte &#224; rebours, course, arriv&#233;e et
    /// r&#233;sultats. Les transitions v&#233;rifient la phase de
    /// d&#233;part.</summary>
    public sealed class RaceFlow
    {
        readonly int _countdownTicks;
        readonly int _finishTimeoutTicks;

        public RaceFlow(int countdownTicks, int finishTimeoutTicks)
        {
            // Negative durations are treated as zero.
            _countdownTicks = Math.Max(0, countdownTicks);
            _finishTimeoutTicks = Math.Max(0, finishTimeoutTicks);
        }

        public RacePhase Phase { get; private set; }
        public int StartTick { get; private set; }
        public int FinishDeadlineTick { get; private set; }

        public event Action<RacePhase> PhaseChanged;

        void Set(RacePhase phase)
        {
            // Setting the same phase twice raises no event.
            if (Phase == phase) return;
            Phase = phase;
            PhaseChanged?.Invoke(phase);
        }

        /// <summary>Vrai quand les r&#233;sultats viennent d'une autorit&#233; :
        /// la course ne passe alors pas seule aux r&#233;sultats.</summary>
        public bool ResultsByAuthority { get; set; }

        /// <summary>Passe aux résultats depuis le compte à rebours, la
        /// course ou l'arrivée.</summary>
        public void ForceResults()
        {
            Require(RacePhase.Countdown, RacePhase.Racing, RacePhase.Finishing,
                RacePhase.Results);
            Set(RacePhase.Results);
        }

        public void BeginLoading()
        {
            Require(RacePhase.Lobby, RacePhase.Results);
            Set(RacePhase.Loading);
        }

        public void LoadingComplete(int tick)
        {
            Require(RacePhase.Loading);
            StartTick = tick + _countdownTicks;
            Set(RacePhase.Countdown);
            // With no countdown the race starts at once. PhaseChanged still fires for Countdown
            // first.
            if (_countdownTicks == 0) Set(RacePhase.Racing);
        }

        public void Tick(int tick, int finishedCount, int racerCount)
        {
            switch (Phase)
            {
                case RacePhase.Countdown when tick >= StartTick:
                    Set(RacePhase.Racing);
                    break;
                case RacePhase.Racing when finishedCount > 0:
                    // The deadline is measured from the tick the first finisher was seen.
                    FinishDeadlineTick = tick + _finishTimeoutTicks;
                    Set(RacePhase.Finishing);
                    // If everyone is already across, or there is no timeout, the phase goes
                    // straight to Results unless an authority decides the results.
                    if (!ResultsByAuthority &&
                        (finishedCount >= racerCount || _finishTimeoutTicks == 0))
                        Set(RacePhase.Results);
                    break;
                case RacePhase.Finishing
                    when !ResultsByAuthority &&
                         (finishedCount >= racerCount || tick >= FinishDeadlineTick):
                    Set(RacePhase.Results);
                    break;
            }
        }

        /// <summary>
        /// This is accepted from any phase, with no Require check.
        /// </summary>
        public void ReturnToLobby() => Set(RacePhase.Lobby);

        public int CountdownRemainingTicks(int tick) =>
            Phase == RacePhase.Countdown ? Math.Max(0, StartTick - tick) : 0;

        public int FinishRemainingTicks(int tick) =>
            Phase == RacePhase.Finishing ? Math.Max(0, FinishDeadlineTick - tick) : 0;

        public bool AllowsDriving => Phase == RacePhase.Racing || Phase == RacePhase.Finishing;

        void Require(params RacePhase[] allowed)
        {
            if (Array.IndexOf(allowed, Phase) < 0)
                throw new InvalidOperationException(
                    $"Transition impossible depuis la phase {Phase}.");
        }
    }
}
