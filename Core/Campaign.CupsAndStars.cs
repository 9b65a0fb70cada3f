/*
 * Holds the challenge-mode campaign as static data, and turns a run's result into 0 to 3 stars.
 * Campaign keeps the ordered cups, the starting fleet and the unlock table. Its static constructor
 * sets each event's bot level from the cup index, the event's position and its theme, before any
 * member is read. Find and Next search the events of all cups as one flat sequence. CampaignStars
 * scores by rank for races, by time thresholds for time trials, by the gap to the nemesis for
 * duels, and by a separate scale for boss finales. The time thresholds come from TimeTargets,
 * which needs a bot level and a par time; ParTime computes that par from a track layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// La Coupe (mode Défi) : les Coupes et leurs épreuves. Les graines V2 (Simple) renvoient les
    /// circuits d'origine ; les épreuves suivantes partent en version 3 (Seed).
    /// </summary>
    public static class Campaign
    {
        /// <summary>
        /// The order of this array matters. The static constructor passes each cup's index to the
        /// bot-level curve, and Next walks events in this order, crossing from one cup to the next.
        /// Each helper call takes a generator seed, then length, twist and theme bytes, then a lap
        /// count. There are 20 cups holding 100 events (4 in the first, 6 in the last, 5 in each of
        /// the others), so MaxStars gives 300. Find returns the first match, so event ids must stay
        /// unique across all cups.
        /// </summary>
        public static readonly IReadOnlyList<CampaignCup> Cups = new[]
        {
            new CampaignCup("Coupe des Débutants", 0.90f, "Classe 90", 0, new[]
            {
                E("d1", "Premiers virages", Simple(5101, 70, 50, 1), 2),
                E("d2", "Néon tranquille", Simple(5102, 80, 60, 0), 2),
                E("d3", "Les prés fleuris", Simple(5103, 95, 75, 1), 3),
                E("d4", "Boulevard des lumières", Simple(5104, 105, 85, 0), 3)
            }),
            new CampaignCup("Coupe du Soleil", 0.95f, "Classe 95", 6, new[]
            {
                E("s1", "Route du canyon", Simple(5201, 100, 80, 2), 2),
                E("s2", "Sable chaud", Simple(5202, 110, 90, 5), 3),
                E("s3", "Chemins de traverse", Simple(5203, 115, 110, 1), 3),
                Imposed("s4", "Mirage", Simple(5204, 125, 100, 2), 3, "buggy"),
                E("s5", "Le lagon", Simple(5205, 130, 120, 5), 3)
            }),
            new CampaignCup("Coupe des Grands Axes", 1.00f, "Classe 100", 15, new[]
            {
                E("a1", "L'autoroute du soleil", Simple(5301, 130, 90, 8), 2),
                E("a2", "Néon express", Simple(5302, 140, 120, 0), 3),
                E("a3", "Péage en vue", Simple(5303, 145, 110, 8), 3),
                TimeTrial("a4", "Côte sauvage", Simple(5304, 150, 140, 5), 2),
                E("a5", "Départ en vacances", Simple(5305, 160, 120, 8), 3)
            }),
            new CampaignCup("Coupe des Neiges", 1.00f, "Classe 100", 26, new[]
            {
                E("n1", "Première neige", Simple(5401, 140, 130, 3), 2),
                E("n2", "Retour de vacances", Simple(5402, 155, 140, 8), 3),
                E("n3", "Virages verglacés", Simple(5403, 160, 180, 3), 3),
                NoWeapons("n4", "Tour du lac", Simple(5415, 120, 200, 1), 3),
                E("n5", "Piste noire", Simple(5405, 170, 200, 3), 3)
            }),
            new CampaignCup("Coupe des Ports", 1.00f, "Classe 100", 36, new[]
            {
                E("p1", "Quai des brumes", Simple(5501, 160, 150, 4), 2),
                E("p2", "Boulevard électrique", Simple(5502, 180, 150, 0), 3),
                E("p3", "Tempête sur le port", Simple(5503, 180, 190, 4), 3),
                Duel("p4", "Marée haute", Simple(5504, 190, 170, 5), 3),
                E("p5", "Les conteneurs", Simple(5505, 200, 200, 4), 4)
            }),
            new CampaignCup("Coupe des Cerisiers", 1.08f, "Classe 108", 46, new[]
            {
                E("j1", "Sous les cerisiers", Simple(5601, 180, 160, 7), 2),
                E("j2", "Nuit blanche", Simple(5602, 190, 210, 3), 3),
                E("j3", "Allée des lanternes", Simple(5603, 200, 190, 7), 3),
                Imposed("j4", "Mirage brûlant", Simple(5604, 210, 200, 2), 3, "rallye"),
                E("j5", "Jardin zen", Simple(5605, 210, 220, 7), 4)
            }),
            new CampaignCup("Coupe des Chevaliers", 1.08f, "Classe 108", 56, new[]
            {
                E("k1", "Le pont-levis", Seed(5801, 175, 170, 10), 2),
                E("k2", "Chemin des pèlerins", Seed(5802, 190, 190, 1), 3),
                E("k3", "Les douves", Seed(5816, 160, 210, 10), 3),
                TimeTrial("k4", "La voie des samouraïs", Seed(5804, 200, 200, 7), 2),
                E("k5", "Le grand tournoi", Seed(5805, 210, 220, 10), 4)
            }),
            new CampaignCup("Coupe des Jouets", 1.08f, "Classe 108", 66, new[]
            {
                E("t1", "Le coffre à jouets", Seed(5901, 190, 200, 6), 2),
                E("t2", "Circuit imprimé", Seed(5902, 200, 210, 11), 3),
                E("t3", "Sous le lit", Seed(5903, 200, 230, 6), 3),
                NoWeapons("t4", "Plage des pirates", Seed(5904, 210, 200, 5), 3),
                E("t5", "Le château de cubes", Seed(5905, 215, 230, 6), 4)
            }),
            new CampaignCup("Coupe des Nuages", 1.15f, "Classe 115", 76, new[]
            {
                E("c1", "Au-dessus des nuages", Seed(6001, 200, 190, 9), 2),
                E("c2", "L'arc-en-ciel", Seed(6002, 210, 210, 9), 3),
                E("c3", "Nuit électrique", Seed(6003, 215, 220, 0), 3),
                Duel("c4", "Les îles volantes", Seed(6004, 220, 230, 9), 3),
                E("c5", "Plus haut que les sommets", Seed(6005, 220, 220, 3), 4)
            }),
            new CampaignCup("Coupe de la Surchauffe", 1.15f, "Classe 115", 86, new[]
            {
                E("h1", "Au cœur du cratère", Seed(6201, 200, 200, 12), 2),
                E("h2", "Carte mère", Seed(6202, 205, 210, 11), 3),
                E("h3", "Coulée de lave", Seed(6203, 215, 225, 12), 3),
                Imposed("h4", "Éruption", Seed(6204, 215, 215, 12), 3, "monster"),
                E("h5", "Ventilateur à fond", Seed(6205, 225, 230, 11), 4)
            }),
            new CampaignCup("Coupe du Tilt", 1.15f, "Classe 115", 96, new[]
            {
                E("u1", "Extra-bille", Seed(6301, 200, 205, 13), 2),
                E("u2", "Multibille", Seed(6302, 210, 215, 13), 3),
                E("u3", "Fièvre du samedi soir", Seed(6303, 215, 220, 0), 3),
                TimeTrial("u4", "Jackpot", Seed(6304, 220, 225, 13), 2),
                E("u5", "Tilt !", Seed(6305, 225, 230, 13), 4)
            }),
            new CampaignCup("Coupe des Abysses", 1.15f, "Classe 115", 106, new[]
            {
                E("b1", "Grand bleu", Seed(6401, 200, 205, 14), 2),
                E("b2", "Le chant des baleines", Seed(6402, 210, 210, 14), 3),
                E("b3", "Lagon turquoise", Seed(6403, 215, 215, 5), 3),
                NoWeapons("b4", "Vingt mille lieues", Seed(6404, 220, 225, 14), 3),
                E("b5", "L'antre du poulpe", Seed(6405, 225, 230, 14), 4)
            }),
            new CampaignCup("Coupe du Safari", 1.15f, "Classe 115", 116, new[]
            {
                E("v1", "Le Serengeti", Seed(6501, 200, 205, 15), 2),
                E("v2", "La grande migration", Seed(6502, 210, 215, 15), 3),
                E("v3", "Les dunes du Namib", Seed(6503, 215, 220, 2), 3),
                Duel("v4", "Au pied du Kilimandjaro", Seed(6504, 220, 225, 15), 3),
                E("v5", "Le roi de la savane", Seed(6505, 225, 230, 15), 4)
            }),
            new CampaignCup("Coupe de la Banquise", 1.15f, "Classe 115", 126, new[]
            {
                E("g1", "Terre Adélie", Seed(6601, 200, 205, 16), 2),
                E("g2", "La marche des manchots", Seed(6602, 210, 215, 16), 3),
                E("g3", "Poudreuse", Seed(6603, 215, 220, 3), 3),
                Imposed("g4", "Le brise-glace", Seed(6604, 220, 225, 16), 3, "motoneige"),
                E("g5", "Aurore australe", Seed(6605, 225, 230, 16), 4)
            }),
            new CampaignCup("Coupe du Futur", 1.15f, "Classe 115", 136, new[]
            {
                E("f1", "Colonie Andromède", Seed(6701, 200, 205, 17), 2),
                E("f2", "Sous les anneaux", Seed(6702, 210, 215, 17), 3),
                E("f3", "Néons de demain", Seed(6703, 215, 220, 0), 3),
                TimeTrial("f4", "La vallée des cristaux", Seed(6704, 220, 225, 17), 2),
                E("f5", "Dernier vaisseau", Seed(6705, 225, 230, 17), 4)
            }),
            new CampaignCup("Coupe des Étoiles", 1.15f, "Classe 115", 146, new[]
            {
                E("e1", "Orbite basse", Seed(6801, 200, 205, 18), 2),
                E("e2", "La ceinture d'astéroïdes", Seed(6802, 210, 215, 18), 3),
                E("e3", "Escale sur Andromède", Seed(6803, 215, 220, 17), 3),
                NoWeapons("e4", "Montagnes russes stellaires", Seed(6804, 220, 225, 18), 3),
                E("e5", "Au-delà de la Lune", Seed(6805, 225, 230, 18), 4)
            }),
            new CampaignCup("Coupe de la Lune", 1.15f, "Classe 115", 156, new[]
            {
                E("m1", "Mer de la Tranquillité", Seed(6901, 200, 205, 19), 2),
                E("m2", "Un petit pas", Seed(6902, 210, 215, 19), 3),
                E("m3", "Orbite lunaire", Seed(6903, 215, 220, 18), 3),
                Duel("m4", "Le cratère Copernic", Seed(6904, 220, 225, 19), 3),
                E("m5", "Clair de Terre", Seed(6905, 225, 230, 19), 4)
            }),
            new CampaignCup("Coupe de la Forêt", 1.15f, "Classe 115", 166, new[]
            {
                E("o1", "Sous les grands chênes", Seed(7001, 200, 205, 20), 2),
                E("o2", "Le chemin des cerfs", Seed(7002, 210, 215, 20), 3),
                E("o3", "Clairière enneigée", Seed(7003, 215, 220, 3), 3),
                TimeTrial("o4", "La cabane du bûcheron", Seed(7004, 220, 225, 20), 2),
                E("o5", "Le bois des champignons", Seed(7005, 225, 230, 20), 4)
            }),
            new CampaignCup("Coupe des Champions", 1.15f, "Classe 115", 176, new[]
            {
                E("x1", "Désert infini", Seed(6101, 225, 220, 2), 3),
                E("x2", "Le donjon", Seed(6102, 225, 230, 10), 3),
                E("x3", "Brume sur les docks", Seed(6103, 230, 230, 4), 3),
                Imposed("x4", "Heure de pointe", Seed(6104, 230, 220, 8), 3, "muscle"),
                E("x5", "Le ciel est à nous", Seed(6105, 235, 235, 9), 4)
            }),
            new CampaignCup("Coupe des Légendes", 1.15f, "Classe 115", 186, new[]
            {
                E("l1", "Le circuit du tapis", Seed(5701, 200, 200, 6), 3),
                E("l2", "Tempête nocturne", Seed(5702, 210, 210, 4), 3),
                E("l3", "Sakura express", Seed(5703, 220, 220, 7), 3),
                Duel("l4", "Grand départ", Seed(5704, 225, 200, 8), 3),
                E("l5", "La grande chambre", Seed(5705, 230, 230, 6), 3),
                E("l6", "Finale des légendes", Seed(5706, 230, 240, 0), 4)
            })
        };

        // Flotte de départ, choix librement changeable.
        public static readonly string[] StartingCars = { "equilibree", "citadine", "pickup", "chamois", "remontoir", "carrosse", "blinde", "rover_lunaire" };

        /// <summary>Nombre de couleurs de départ (les autres se débloquent).</summary>
        public const int StartingLiveries = 5;

        /// <summary>Déblocages de la Coupe : par seuil d'étoiles ou par Coupe terminée.</summary>
        public static readonly CampaignUnlock[] Unlocks =
        {
            new CampaignUnlock(2, "peinture", "5", "Peinture Vert pomme"),
            new CampaignUnlock(5, "voiture", "belier", "Voiture : Bélier"),
            new CampaignUnlock(10, "peinture", "6", "Peinture Violet"),
            new CampaignUnlock(14, "voiture", "coupe", "Voiture : Coupé"),
            new CampaignUnlock(20, "peinture", "7", "Peinture Rouge"),
            new CampaignUnlock(27, "peinture", "8", "Peinture Bleu nuit"),
            new CampaignUnlock(34, "voiture", "fusee", "Voiture : Fusée"),
            new CampaignUnlock("Coupe du Soleil", "voiture", "buggy", "Véhicule : Buggy"),
            new CampaignUnlock("Coupe des Grands Axes", "voiture", "taxi", "Véhicule : Taxi"),
            new CampaignUnlock("Coupe des Neiges", "voiture", "chenillette", "Véhicule : Chenillette"),
            new CampaignUnlock("Coupe des Chevaliers", "voiture", "joute", "Véhicule : Char de joute"),
            new CampaignUnlock("Coupe des Jouets", "voiture", "teleguide", "Véhicule : Bolide téléguidé"),
            new CampaignUnlock("Coupe des Nuages", "voiture", "nuage", "Véhicule : Voiture-nuage"),
            new CampaignUnlock("Coupe de la Surchauffe", "voiture", "bulldozer", "Véhicule : Bulldozer"),
            new CampaignUnlock("Coupe du Tilt", "voiture", "bille", "Véhicule : Bille de flipper"),
            new CampaignUnlock("Coupe des Abysses", "voiture", "sousmarin", "Véhicule : Voiture-sous-marin"),
            new CampaignUnlock("Coupe du Safari", "voiture", "tracteur", "Véhicule : Tracteur"),
            new CampaignUnlock("Coupe de la Banquise", "voiture", "dameuse", "Véhicule : Dameuse"),
            new CampaignUnlock("Coupe du Futur", "voiture", "rover_martien", "Véhicule : Rover martien"),
            new CampaignUnlock("Coupe de la Lune", "voiture", "volante", "Véhicule : Voiture volante"),
            new CampaignUnlock(40, "voiture", "rallye", "Véhicule : Rallye"),
            new CampaignUnlock(64, "voiture", "muscle", "Véhicule : Bolide"),
            new CampaignUnlock(78, "voiture", "motoneige", "Véhicule : Motoneige"),
            new CampaignUnlock(110, "voiture", "souris", "Véhicule : Souris"),
            new CampaignUnlock(124, "voiture", "citrouille", "Véhicule : Citrouille"),
            new CampaignUnlock(140, "voiture", "monster", "Véhicule : Monster truck"),
            new CampaignUnlock(150, "voiture", "aeroglisseur", "Véhicule : Aéroglisseur"),
            new CampaignUnlock(160, "voiture", "train", "Véhicule : Petit train"),
            new CampaignUnlock(170, "voiture", "dragon", "Véhicule : Char-dragon"),
            new CampaignUnlock(190, "voiture", "pompiers", "Véhicule : Camion de pompiers"),
            new CampaignUnlock(200, "voiture", "robot", "Véhicule : Robot-voiture"),
            new CampaignUnlock(42, "peinture", "9", "Peinture Blanc"),
            new CampaignUnlock(50, "puissance", "1.08", "Course rapide : Classe 108"),
            new CampaignUnlock(60, "peinture", "10", "Peinture Noir"),
            new CampaignUnlock(72, "peinture", "11", "Peinture Bleu ciel"),
            new CampaignUnlock(84, "puissance", "1.15", "Course rapide : Classe 115"),
            new CampaignUnlock(98, "peinture", "12", "Peinture Vert forêt"),
            new CampaignUnlock(114, "peinture", "13", "Peinture Rose bonbon"),
            new CampaignUnlock(135, "peinture", "14", "Peinture Or"),
            new CampaignUnlock(150, "peinture", "15", "Peinture Vert circuit"),
            new CampaignUnlock(168, "peinture", "16", "Peinture Magma"),
            new CampaignUnlock(182, "peinture", "17", "Peinture Bille d'acier"),
            new CampaignUnlock(196, "peinture", "18", "Peinture Lagon"),
            new CampaignUnlock(210, "peinture", "19", "Peinture Savane"),
            new CampaignUnlock(224, "peinture", "20", "Peinture Banquise"),
            new CampaignUnlock(238, "peinture", "21", "Peinture Nébuleuse"),
            new CampaignUnlock(252, "peinture", "22", "Peinture Comète"),
            new CampaignUnlock(266, "peinture", "23", "Peinture Lunaire"),
            new CampaignUnlock(280, "peinture", "24", "Peinture Mousse"),
        };

        /// <summary>
        /// Every track parameter is a byte, so any literal above 255 fails to compile. When no
        /// version is given, the TrackSeed gets version 3.
        /// </summary>
        private static TrackSeed Seed(uint seed, byte length, byte twist, byte theme, byte version = 3) =>
            new TrackSeed(seed, new TrackParams(length, twist, theme), version);

        /// <summary>
        /// Same as Seed but pinned to version 2. The first six cups use it; every later cup uses
        /// Seed.
        /// </summary>
        private static TrackSeed Simple(uint seed, byte length, byte twist, byte theme) => Seed(seed, length, twist, theme, 2);

        /// <summary>
        /// A plain race with no imposed car. It is scored by rank in CampaignStars.For, unless
        /// Bosses.IsFinale flags it as a finale.
        /// </summary>
        private static CampaignEvent E(string id, string title, TrackSeed seed, int laps) =>
            new CampaignEvent(id, title, seed, laps, 0f, EventKind.Race, null);

        /// <summary>
        /// Scored against the TimeTargets thresholds rather than by rank. Its cups give it 2 laps.
        /// </summary>
        private static CampaignEvent TimeTrial(string id, string title, TrackSeed seed, int laps) =>
            new CampaignEvent(id, title, seed, laps, 0f, EventKind.TimeTrial, null);

        /// <summary>
        /// Scored by rank 1, or otherwise by the gap to the nemesis, through the DuelClose and
        /// DuelNear limits.
        /// </summary>
        private static CampaignEvent Duel(string id, string title, TrackSeed seed, int laps) =>
            new CampaignEvent(id, title, seed, laps, 0f, EventKind.Duel, null);

        /// <summary>
        /// Scored by rank, the same as a race. Any difference in weapons is decided outside these
        /// scoring rules.
        /// </summary>
        private static CampaignEvent NoWeapons(string id, string title, TrackSeed seed, int laps) =>
            new CampaignEvent(id, title, seed, laps, 0f, EventKind.NoWeapons, null);

        /// <summary>
        /// The car string is a vehicle id. Each id used here ("buggy", "rallye", "monster",
        /// "motoneige", "muscle") also appears as a vehicle entry in Unlocks.
        /// </summary>
        private static CampaignEvent Imposed(string id, string title, TrackSeed seed, int laps, string car) =>
            new CampaignEvent(id, title, seed, laps, 0f, EventKind.ImposedCar, car);

        /// <summary>
        /// The static field initializers run before this body, so Cups is already filled when the
        /// loop reads it. This runs once, before the first use of any Campaign member.
        /// </summary>
        static Campaign()
        {
            // Niveau des bots de chaque épreuve, selon la Coupe, la position et le thème.
            for (int i = 0; i < Cups.Count; i++)
            {
                // Assigning BotLevel on the loop variable works only because CampaignEvent is a
                // reference type; the change lands on the shared event object. The arguments are
                // the cup index i, the event's Number, the cup's event count, and its track theme.
                foreach (var ev in Cups[i].Events)
                    ev.BotLevel = CampaignCurve.Level(i, ev.Number, Cups[i].Events.Count, ev.Seed.Params.Theme);
            }
        }

        /// <summary>Nb d'étoiles maxi sur toute la Coupe : toutes les épreuves × 3.</summary>
        public static int MaxStars { get { return Cups.Sum(c => c.Events.Count) * 3; } }

        /// <summary>
        /// Scans every cup in order and returns null when no event has this id. The comparison is
        /// an exact, ordinal string match.
        /// </summary>
        public static CampaignEvent Find(string id) => Cups.SelectMany(c => c.Events).FirstOrDefault(e => e.Id == id);

        /// <summary>Épreuve suivante dans l'ordre de la Coupe, ou null en fin de Coupe.</summary>
        public static CampaignEvent Next(CampaignEvent current)
        {
            // Rebuilds the flat list on every call. The cost is one pass over all 100 events.
            var all = Cups.SelectMany(c => c.Events).ToList();
            // IndexOf uses the event type's equality, and gives -1 for an event that is not in
            // Cups, including null.
            int i = all.IndexOf(current);
            // Returns null both for an unknown event and for the very last one ("l6"). Otherwise
            // the result may start the next cup: after "d4" comes "s1".
            return i < 0 || i + 1 >= all.Count ? null : all[i + 1];
        }
    }

    /// <summary>Rang/temps → étoiles. Course : 3 ★ au 1er, 2 ★ au 2e, 1 ★ au 3e. Contre-la-montre :
    /// chrono vs paliers dérivés du par et du niveau du bot. Duel : 1er = 3 ★, sinon 2 ★ / 1 ★ selon
    /// l'écart avec la nemesis (≤ 2 m / ≤ 5 m). Finale de Boss : barème dédié (Bosses.FinaleStars).</summary>
    public static class CampaignStars
    {
        /// <summary>Vitesse de pointe de la voiture de référence (km/h).</summary>
        public const float ReferenceTopSpeedKmh = 165f;
        /// <summary>Allure de référence du bot.</summary>
        public const float ReferencePace = 0.95f;
        /// <summary>Écarts nemesis-joueur (mètres) pour 2 ★ et 1 ★ au duel.</summary>
        public const float DuelClose = 2f;
        /// <summary>
        /// The limits are inclusive. A 2 m gap still gives 2 stars, and 3.5 m gives 1 star. Beyond
        /// 5 m, or when no gap was measured, a non-winner gets 0.
        /// </summary>
        public const float DuelNear = 5f;
        /// <summary>Paliers de chrono vs le par : chaque étoile en moins recule l'allure visée de
        /// <see cref="TimeTrialStep"/> fois la plage d'allure du bot.</summary>
        public const float TimeTrialPace = 0.96f;
        /// <summary>
        /// The slowest threshold, k = 2, lowers the target pace by 0.7 times the bot's pace range.
        /// </summary>
        public const float TimeTrialStep = 0.35f;

        /// <summary>
        /// Rank 1 gives 3, rank 2 gives 2, rank 3 gives 1, and rank 4 or worse is clamped to 0. An
        /// unfinished run, or a rank of 0 or below, gives 0.
        /// </summary>
        public static int ForRank(int rank, bool finished) => finished && rank >= 1 ? math.max(0, 4 - rank) : 0;

        /// <summary>L'inverse de <see cref="ForRank"/> : le rang à atteindre pour décrocher [stars]
        /// (3★ → rang 1, 2★ → 2, 1★ → 3).</summary>
        public static int RankFor(int stars) => 4 - math.max(1, math.min(3, stars));

        /// <summary>
        /// The thresholds come out in increasing order as long as the pace range is at least zero.
        /// With PaceMax 1.0, PaceMin 0.8 and TopSpeed 1, the multipliers are 0.96, 0.96/0.93 and
        /// 0.96/0.86, so a par of 60 s gives about 57.6, 61.9 and 67.0 s.
        /// </summary>
        public static (float platinum, float gold, float silver) TimeTargets(float botLevel, float par)
        {
            var skill = BotSkill.For(botLevel);
            float paceRange = skill.PaceMax - skill.PaceMin;
            // Each step k lowers the divisor, so the target time grows. The 0.3 floor keeps the
            // divisor positive even when a wide pace range would push PaceMax - k*step*range to
            // zero or below.
            float target(int k) => par * TimeTrialPace / (Math.Max(0.3f, skill.PaceMax - k * TimeTrialStep * paceRange) * skill.TopSpeed);
            // Returns platinum (k = 0), gold (k = 1) and silver (k = 2). Platinum is the tightest
            // of the three.
            return (target(0), target(1), target(2));
        }

        /// <summary>Nombre d'étoiles d'une épreuve campagne. <paramref name="botLevel"/> = niveau des
        /// bots de l'épreuve, pour les paliers du contre-la-montre.</summary>
        public static int For(CampaignEvent campaignEvent, float botLevel, int rank, bool finished, float? time, float par, float? nemesisGap, int bossRank = 0)
        {
            // Finale de Boss : barème dédié.
            if (campaignEvent.Kind == EventKind.Race && Bosses.IsFinale(campaignEvent)) return Bosses.FinaleStars(rank, finished, bossRank, nemesisGap);
            // The finale check comes first and applies only to Race events. bossRank matters only
            // there; botLevel and par matter only for time trials.
            switch (campaignEvent.Kind)
            {
                case EventKind.TimeTrial:
                    // A trial that is unfinished, or has no recorded time, earns nothing, whatever
                    // its rank.
                    if (!finished || !time.HasValue) return 0;
                    // The thresholds are recomputed on every call from the supplied botLevel and
                    // par. Nothing is cached.
                    var (plat, gold, silver) = TimeTargets(botLevel, par);
                    // Each comparison is inclusive. Matching the gold time exactly gives 2 stars.
                    return time.Value <= plat ? 3 : time.Value <= gold ? 2 : time.Value <= silver ? 1 : 0;
                case EventKind.Duel:
                    // An unfinished duel gives 0, even when a gap was measured.
                    if (!finished) return 0;
                    // Winning gives 3 stars no matter how large the gap is.
                    if (rank == 1) return 3;
                    // The two gap tests only apply to ranks other than 1.
                    return nemesisGap.HasValue ? nemesisGap.Value <= DuelClose ? 2 : nemesisGap.Value <= DuelNear ? 1 : 0 : 0;
                // This covers non-finale Race, NoWeapons and ImposedCar events, all scored by rank
                // alone.
                default:
                    return ForRank(rank, finished);
            }
        }

        /// <summary>Temps cible (par) du contre-la-montre : parcours du tracé par pas de 5 m à la vitesse
        /// de virage de référence, multiplié par les tours, plus 3 s de marge.</summary>
        public static float ParTime(TrackLayout layout, int laps, float power = 1f)
        {
            // pace0 scales this value linearly. At power 1.08 it comes to about 47.03.
            const float refSpeed = 43.541668f;
            // Each sample stands for 5 m of track. A layout of 1000 m takes 200 samples (s = 0 to
            // 995). A length of 1002 m takes 201 samples, which counts 1005 m.
            const float step = 5f;
            float pace0 = refSpeed * power;
            // Holds the time for one lap. Laps and the margin are added only at the end.
            float total = 0f;
            for (float s = 0f; s < layout.Length; s += step)
            {
                // The tangent where the car stands. It is compared with the tangent further ahead
                // to measure how much the track turns.
                float3 tan = layout.TangentAt(s);
                // This is the starting guess for the cornering speed. The floor of 1 keeps the
                // later division step / speed finite even when power is 0 or very small.
                float speed = math.max(pace0 * 0.55f, 1f);
                // The lookahead distance depends on the speed, and the speed depends on the turn
                // seen at that distance. Two passes refine speed from its initial guess toward a
                // consistent value.
                for (int it = 0; it < 2; it++)
                {
                    // The lookahead grows with speed: 20 m plus 0.6 times the current estimate. At
                    // power 1 the first guess is about 23.95, which looks about 34.4 m ahead.
                    float3 far = layout.TangentAt(s + 20f + speed * 0.6f);
                    // The clamp keeps acos defined when rounding pushes the dot product slightly
                    // outside [-1, 1]. For unit tangents the result is the turn angle in radians:
                    // 0 on a straight and up to π for a full reversal.
                    float turn = math.acos(math.clamp(math.dot(tan, far), -1f, 1f));
                    // This result replaces the guess and sets the next lookahead. After two passes
                    // the last value is kept, even if it has not settled.
                    speed = CornerRule.Speed(turn, pace0, refSpeed);
                }
                // The time for this sample is distance divided by the estimated speed.
                total += step / speed;
            }
            // One lap is timed, then multiplied by the lap count, plus a fixed 3 s. A 40 s lap
            // over 3 laps gives 123 s, and 0 laps gives just 3 s.
            return total * laps + 3f;
        }
    }
}
