/*
 * Gives every campaign cup a boss identity from the cup's index or key. The index picks a base car
 * and look from Table and sets the livery to LiveryBase plus the index. The car id is the prefix
 * plus the cup key, and CupOfCar and LookOfLivery map these back. The class also recognises a
 * cup's finale event, scores finale stars from the player's and the boss's results, and picks a
 * boss's finale lines by character name. All state is static and read-only, so calls may come in
 * any order.
 */
using System;
using System.Linq;

namespace ZaltaRel.Core
{
    // A boss car's named colours and body decorations.
    public readonly struct BossLook
    {
        /// <summary>
        /// R, G, B and the three Accent values are colour channels, each given within 0..1 in
        /// Table.
        /// </summary>
        public readonly string Name;
        public readonly float R, G, B, AccentR, AccentG, AccentB;
        /// <summary>
        /// Flags combined with |, such as Spoiler | Underglow; a look carries one, two or three of
        /// them.
        /// </summary>
        public readonly BossKit Kit;
        public BossLook(string name, float r, float g, float b, float ar, float ag, float ab, BossKit kit)
        { Name = name; R = r; G = g; B = b; AccentR = ar; AccentG = ag; AccentB = ab; Kit = kit; }
    }

    /// <summary>
    /// Immutable per-boss settings filled through one constructor; Patient is the only optional
    /// argument and defaults to false.
    /// </summary>
    public readonly struct BossPlan
    {
        public readonly int Livery;
        public readonly string CarId;
        public readonly bool Finale;
        public readonly float LevelBonus;
        public readonly bool LetsWin;
        public readonly int Engine, Wheels;
        public readonly bool Patient;
        public BossPlan(int livery, string carId, bool finale, float levelBonus, bool letsWin, int engine, int wheels, bool patient = false)
        { Patient = patient; Livery = livery; CarId = carId; Finale = finale; LevelBonus = levelBonus; LetsWin = letsWin; Engine = engine; Wheels = wheels; }
    }

    // Handmade opposition for the campaign.
    public static class Bosses
    {
        /// <summary>
        /// IsBossLivery treats every livery at or above this as a boss's; the characters in
        /// BotRoster.All use liveries 1 to 15, below it.
        /// </summary>
        public const int LiveryBase = 100;
        public const float FinaleBonus = 0.5f;
        public const float LearningFinaleBonus = 0.15f;
        public const float BonusEasing = 0.15f;
        public const int FinaleScrap = 15;
        public const string CarPrefix = "boss-";

        /// <summary>
        /// Gives -1 for a null cup or one not in Campaign.Cups. The list is copied on each call so
        /// that IndexOf can be used.
        /// </summary>
        public static int CupIndex(CampaignCup cup)
        {
            return cup == null ? -1 : Campaign.Cups.ToList().IndexOf(cup);
        }
        /// <summary>
        /// Taking the absolute value modulo the 20 entries wraps any index: 21 reads entry 1
        /// ("buggy"), and so does -1, which CupIndex gives for an unknown cup.
        /// </summary>
        public static string BaseCarOf(int cupIndex) => Table[Math.Abs(cupIndex) % Table.Length].Item1;
        public static BossLook LookOf(int cupIndex) => Table[Math.Abs(cupIndex) % Table.Length].Item2;
        // Boss liveries are LiveryBase + cup index.
        public static int LiveryOf(int cupIndex) => LiveryBase + Math.Max(0, cupIndex);
        public static bool IsBossLivery(int livery) => livery >= LiveryBase;
        /// <summary>
        /// Inverse of LiveryOf: livery 103 gives look 3. Below LiveryBase the index goes negative
        /// and LookOf folds it back by absolute value, so 99 gives look 1.
        /// </summary>
        public static BossLook LookOfLivery(int livery) => LookOf(livery - LiveryBase);
        /// <summary>
        /// A null cup yields the bare prefix, because concatenating a null key adds nothing.
        /// </summary>
        public static string CarIdOf(CampaignCup cup) => CarPrefix + cup?.Key;
        public static bool IsBossCar(string carId) => carId != null && carId.StartsWith(CarPrefix, StringComparison.Ordinal);
        /// <summary>
        /// Inverse of CarIdOf. Returns null for ids without the prefix (checked case-sensitively)
        /// or when no cup's Key equals the rest; if two cups share a key, the first in
        /// Campaign.Cups wins.
        /// </summary>
        public static CampaignCup CupOfCar(string carId)
        {
            if (!IsBossCar(carId)) return null;
            string key = carId.Substring(CarPrefix.Length);
            return Campaign.Cups.FirstOrDefault(c => c.Key == key);
        }
        // The last event of a cup is its finale.
        public static bool IsFinale(CampaignEvent campaignEvent) =>
            campaignEvent?.Cup != null && campaignEvent.Cup.Events.Count > 0 && campaignEvent.Cup.Events[campaignEvent.Cup.Events.Count - 1] == campaignEvent;

        /// <summary>
        /// Not finishing gives 0 and a win gives 3. Second place gives 2 only when the boss won.
        /// Otherwise the result is CampaignStars.ForRank's stars for the rank, raised to 1 when
        /// bossGap is known and at most 5. For example, rank 4 with a gap of 3.2 earns at least 1,
        /// and rank 2 with bossRank 3 falls through to that last branch.
        /// </summary>
        public static int FinaleStars(int rank, bool finished, int bossRank, float? bossGap)
            => finished ? rank == 1 ? 3 : rank == 2 && bossRank == 1 ? 2 : Math.Max(CampaignStars.ForRank(rank, true), bossGap.HasValue && bossGap.Value <= 5f ? 1 : 0) : 0;

        // Base car and look per cup index.
        private static readonly (string, BossLook)[] Table = new[]
        {
            ("muscle", new BossLook("Néon", 1f, 0.2f, 0.6f, 0.2f, 0.95f, 1f, BossKit.Spoiler | BossKit.Underglow)),
            ("buggy", new BossLook("Soleil couchant", 1f, 0.45f, 0.1f, 1f, 0.85f, 0.2f, BossKit.LightBar | BossKit.Stripes)),
            ("coupe", new BossLook("Bitume", 0.1f, 0.1f, 0.12f, 0.95f, 0.15f, 0.15f, BossKit.Spoiler | BossKit.Stripes)),
            ("motoneige", new BossLook("Glacier", 0.95f, 0.97f, 1f, 0.3f, 0.75f, 1f, BossKit.LightBar | BossKit.Stripes)),
            ("taxi", new BossLook("Cargo", 0.1f, 0.18f, 0.4f, 1f, 0.55f, 0.1f, BossKit.Spoiler | BossKit.LightBar)),
            ("citadine", new BossLook("Sakura", 1f, 0.7f, 0.82f, 1f, 0.35f, 0.65f, BossKit.Stripes | BossKit.Underglow)),
            ("joute", new BossLook("Blason", 0.15f, 0.2f, 0.75f, 1f, 0.8f, 0.25f, BossKit.Stripes)),
            ("teleguide", new BossLook("Bonbon", 0.55f, 0.95f, 0.3f, 0.6f, 0.3f, 1f, BossKit.Spoiler)),
            ("aeroglisseur", new BossLook("Orage", 0.45f, 0.4f, 0.6f, 1f, 0.9f, 0.2f, BossKit.LightBar | BossKit.Underglow)),
            ("souris", new BossLook("Circuit", 0.1f, 0.85f, 0.45f, 0.08f, 0.08f, 0.1f, BossKit.Stripes | BossKit.Underglow)),
            ("bille", new BossLook("Flipper", 0.9f, 0.1f, 0.15f, 0.85f, 0.85f, 0.9f, BossKit.Spoiler | BossKit.LightBar)),
            ("sousmarin", new BossLook("Abysses", 0.05f, 0.5f, 0.55f, 0.2f, 1f, 1f, BossKit.Stripes | BossKit.Underglow)),
            ("rallye", new BossLook("Zèbre", 0.9f, 0.75f, 0.45f, 0.08f, 0.08f, 0.08f, BossKit.LightBar | BossKit.Stripes)),
            ("chamois", new BossLook("Aurore", 0.75f, 0.9f, 1f, 0.2f, 1f, 0.55f, BossKit.LightBar | BossKit.Underglow)),
            ("robot", new BossLook("Chrome", 0.8f, 0.82f, 0.88f, 0.62f, 0.3f, 1f, BossKit.Spoiler | BossKit.Underglow)),
            ("fusee", new BossLook("Nébuleuse", 0.45f, 0.2f, 0.9f, 1f, 0.35f, 0.75f, BossKit.Stripes | BossKit.Underglow)),
            ("rover_lunaire", new BossLook("Éclipse", 0.08f, 0.08f, 0.1f, 0.85f, 0.88f, 0.95f, BossKit.LightBar)),
            ("pickup", new BossLook("Lichen", 0.25f, 0.45f, 0.15f, 1f, 0.55f, 0.1f, BossKit.Spoiler | BossKit.Stripes)),
            ("nuage", new BossLook("Champion", 1f, 0.8f, 0.2f, 0.1f, 0.1f, 0.12f, BossKit.Spoiler)),
            ("equilibree", new BossLook("Légende", 0.05f, 0.05f, 0.07f, 1f, 0.8f, 0.25f, BossKit.Spoiler | BossKit.Stripes | BossKit.Underglow)),
        };

        // A boss's finale lines by character name: opening, on winning, on losing.
        private static readonly (string, string, string, string)[] Lines = new[]
        {
            ("Gégé la Fusée", "Mon titre, mes feux arrière : regarde-les bien !", "Trop rapide pour toi !", "Tu m'as doublé… je n'en reviens pas !"),
            ("Lulu Dérapage", "Finale ! Mes virages, ma coupe.", "Tu as vu ce dérapage ?", "Jolie trajectoire… tu m'as eue."),
            ("Tonton Missile", "Finale : j'ai gardé mes meilleurs missiles.", "Boum ! Le titre reste ici.", "Bon… le titre est à toi, champion."),
            ("Mamie Prudence", "Le titre, je le garde au chaud, mon petit.", "Doucement mais sûrement !", "Tu as bien mérité ta victoire, mon petit."),
            ("Capitaine Klaxon", "Pouet ! La finale, c'est pour moi !", "Pouet pouet, encore gagné !", "Pouet… bravo, tu m'as eu."),
            ("Zézette Zigzag", "Attrape-moi en finale, si tu peux !", "Zig, zag, et je file !", "Tu m'as attrapée… bravo !"),
            ("Bébert Bouclier", "En finale, même pas mal.", "Toujours même pas mal !", "Bon, là, un peu mal. Bravo !"),
            ("Momo Mécano", "Moteur réglé au poil pour la finale.", "Comme une horloge !", "Ton moteur tourne mieux que le mien. Chapeau !"),
            ("Fifi Farceuse", "J'ai une petite surprise pour la finale…", "Hi hi, je t'ai bien eu !", "Tu as déjoué toutes mes farces !"),
            ("Rocky Raclette", "Finale : ça va fondre !", "Fondu, le challenger !", "C'est moi qui ai fondu… bravo !"),
            ("Nina Néon", "Finale : je brille, tu pâlis.", "Toujours la plus brillante !", "Tu brilles plus que moi ce soir…"),
            ("Paulo Pétard", "Finale explosive en vue !", "Surprise : encore gagné !", "La surprise, c'était toi !"),
            ("Dédé Diesel", "Lentement, mais le titre jusqu'au bout.", "Jusqu'au bout, comme d'habitude !", "Tu es allé plus loin que moi. Bravo !"),
            ("Suzie Sprint", "Déjà arrivée… en finale aussi !", "Déjà arrivée, encore une fois !", "Arrivée après toi ? Incroyable !"),
        };
        /// <summary>
        /// Fallback for unmatched or null bosses; LinesOf returns only its last three items.
        /// </summary>
        private static readonly (string, string, string, string) DefaultLine = ("", "Le titre, c'est à moi !", "On se revoit à la finale !", "Bien joué… cette fois.");

        /// <summary>
        /// Returns (opening, on winning, on losing) from the first entry whose name is an ordinal
        /// prefix of the boss's name. A numbered copy made by BotRoster.Pick, such as a name
        /// followed by " 2", therefore gets its original's lines. Entry order decides the match if
        /// one name prefixes another.
        /// </summary>
        public static (string, string, string) LinesOf(BotCharacter boss)
        {
            string name = boss?.Name ?? "";
            foreach (var l in Lines)
                if (name.StartsWith(l.Item1, StringComparison.Ordinal)) return (l.Item2, l.Item3, l.Item4);
            return (DefaultLine.Item2, DefaultLine.Item3, DefaultLine.Item4);
        }
    }
}
