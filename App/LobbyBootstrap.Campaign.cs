using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.UI;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// Le lobby, côté campagne : le carrousel des coupes, les épreuves d'une coupe, et l'atelier
    /// où se dépense la ferraille gagnée en course.
    /// </summary>
    public sealed partial class LobbyBootstrap
    {
        /// <summary>Les zones du plan de l'atelier, dans l'ordre de l'écran.</summary>
        const int Engine = 0, Wheels = 1, Weapons = 2, Modules = 3;

        // La coupe au centre du carrousel, celle dont on voit les épreuves, l'épreuve détaillée,
        // et l'épreuve choisie qui attend que les joueurs soient prêts au garage.
        int _cupFocus;
        CampaignCup _cup;
        int _shownEvent = -1;
        CampaignEvent _pendingEvent;
        List<CupView> _cupViews;
        // L'atelier : l'étape d'où l'on vient, et pour chaque ligne son détail et son image.
        LobbyStage _workshopFrom;
        readonly List<(Func<string> detail, Sprite icon)> _workshopRows = new();
        string _workshopMessage;
        int _workshopFocus = -1;

        /// <summary>Les signaux des coupes et de l'atelier ; au retour d'une épreuve, le lobby rouvre sur sa coupe.</summary>
        void StartCampaign()
        {
            _screen.CupSwiped += steps => FocusCup(_cupFocus + steps);
            _screen.CupPressed += PressCup;
            _screen.ObjectivePressed += () =>
            {
                var next = _context.Progress.NextEvent();
                if (next != null) OpenCup(next.Cup, next);
            };
            _screen.WorkshopPressed += ShowWorkshop;
            _screen.BlueprintPressed += FillWorkshop;
            if (_context.CurrentEvent?.Cup != null) OpenCup(_context.CurrentEvent.Cup, _context.CurrentEvent);
            if (_context.OpenWorkshop)
            {
                _context.OpenWorkshop = false;
                ShowWorkshop();
            }
        }

        /// <summary>Les gestes des étapes de la campagne et de l'atelier ; faux sur les autres étapes.</summary>
        bool DriveCampaign((int move, int step, bool validate, bool back) gestures)
        {
            switch (_stage)
            {
                case LobbyStage.Cups:
                    if (gestures.step != 0) FocusCup(_cupFocus + gestures.step);
                    else if (gestures.validate) PressCup(_cupFocus);
                    // Suit le doigt pendant un glissé.
                    if (_stage == LobbyStage.Cups) _screen.ShowCups(_cupViews, _cupFocus);
                    return true;
                case LobbyStage.Campaign:
                    Drive(_screen.Campaign, gestures);
                    if (_stage == LobbyStage.Campaign && _screen.Campaign.Focus != _shownEvent) ShowEvent(_screen.Campaign.Focus);
                    return true;
                case LobbyStage.Workshop:
                    // Haut/bas, au clavier ou à la manette, quittent le plan pour toute la liste.
                    if (_screen.WorkshopPlan && gestures.move != 0)
                    {
                        _screen.LayoutWorkshop(false);
                        FillWorkshop(-1);
                    }
                    Drive(_screen.Workshop, gestures);
                    ShowWorkshopDetail();
                    return true;
            }
            return false;
        }

        /// <summary>Retour depuis les étapes de la campagne et de l'atelier ; faux sur les autres étapes.</summary>
        bool BackFromCampaign()
        {
            switch (_stage)
            {
                case LobbyStage.Cups: Show(LobbyStage.Home); return true;
                case LobbyStage.Campaign: ShowCups(); return true;
                case LobbyStage.Workshop:
                    if (_workshopFrom == LobbyStage.Cups) ShowCups(); else Show(LobbyStage.Home);
                    return true;
                case LobbyStage.Garage when _pendingEvent != null:
                    // On renonce à l'épreuve : retour à sa coupe (le circuit de la semaine n'en a pas).
                    _pendingEvent = null;
                    if (_cup != null) OpenCup(_cup, null);
                    else Show(LobbyStage.Home);
                    return true;
            }
            return false;
        }

        // --- Coupes ---------------------------------------------------------------------------

        void ShowCups()
        {
            var progress = _context.Progress;
            _cupViews = Campaign.Cups.Select((cup, i) => new CupView
            {
                Title = cup.Title,
                PowerName = cup.PowerName,
                Status = progress.IsOpen(cup) ? CupStatus(cup) : LockedStatus(i),
                Stars = progress.StarsIn(cup),
                MaxStars = CupMilestones.MaxStars(cup),
                EventsDone = progress.PodiumsIn(cup),
                Events = cup.Events.Count,
                Locked = !progress.IsOpen(cup),
                Complete = progress.IsComplete(cup),
                Trophy = progress.TrophyOf(cup),
                // Au-delà de la prochaine coupe fermée, on ne dit pas ce qui attend.
                Hidden = i > 0 && !progress.IsOpen(cup) && !progress.IsOpen(Campaign.Cups[i - 1]),
            }).ToList();
            var next = progress.NextEvent();
            var unlock = progress.NextUnlock();
            _screen.ShowCupsInfo((next != null ? $"Objectif : {next.Title} ({LobbyScreen.ShortCupTitle(next.Cup.Title)})\n" : "")
                + $"★ {progress.TotalStars} / {Campaign.MaxStars}"
                + (unlock is { } u ? $" · {u.label} dans {u.needed} ★" : ""), progress.Percent / 100f);
            // Le carrousel s'ouvre sur la coupe de l'objectif.
            if (_stage != LobbyStage.Campaign && _stage != LobbyStage.Workshop && next != null) _cupFocus = Campaign.Cups.ToList().IndexOf(next.Cup);
            Show(LobbyStage.Cups);
            _screen.ShowCups(_cupViews, _cupFocus);
        }

        string CupStatus(CampaignCup cup)
        {
            var progress = _context.Progress;
            var next = cup.Events.FirstOrDefault(e => progress.StarsOf(e.Id) == 0) ?? cup.Events.FirstOrDefault(e => progress.StarsOf(e.Id) < 3);
            return (next != null ? "Prochaine : " + next.Title : "Coupe parfaite") + (progress.BossBeaten(cup) ? " · boss battu" : "");
        }

        string LockedStatus(int index)
        {
            var before = Campaign.Cups[index - 1];
            int podiums = Math.Max(0, before.PodiumsToOpenNext - _context.Progress.PodiumsIn(before));
            return $"Fermée : {podiums} podium{(podiums > 1 ? "s" : "")} de plus en {LobbyScreen.ShortCupTitle(before.Title)}";
        }

        void FocusCup(int index) => _cupFocus = Mathf.Clamp(index, 0, Campaign.Cups.Count - 1);

        /// <summary>Une coupe de côté vient au centre ; celle du centre s'ouvre, si elle n'est pas fermée.</summary>
        void PressCup(int index)
        {
            if (index != _cupFocus)
            {
                FocusCup(index);
                return;
            }
            var cup = Campaign.Cups[index];
            if (!_context.Progress.IsOpen(cup))
            {
                _screen.ShowHint(_cupViews[index].Hidden ? "Coupe fermée" : $"{cup.Title} — {_cupViews[index].Status}");
                return;
            }
            OpenCup(cup, null);
        }

        // --- Épreuves d'une coupe -------------------------------------------------------------

        /// <summary>Les épreuves de la coupe, le curseur sur la demandée ou la première à améliorer.</summary>
        void OpenCup(CampaignCup cup, CampaignEvent focus)
        {
            var progress = _context.Progress;
            _cup = cup;
            _cupFocus = Campaign.Cups.ToList().IndexOf(cup);
            var list = _screen.Campaign;
            list.Clear();
            foreach (var campaignEvent in cup.Events)
            {
                var ev = campaignEvent;
                list.Add($"{ev.Number}. {ev.Title}", () => UiFactory.Stars(progress.StarsOf(ev.Id)), validate: () => StartEvent(ev), icon: UiIcon.Play);
            }
            focus ??= cup.Events.FirstOrDefault(e => progress.StarsOf(e.Id) < 3) ?? cup.Events[0];
            list.SetFocus(cup.Events.ToList().IndexOf(focus));
            _shownEvent = -1;
            Show(LobbyStage.Campaign);
            _screen.ShowStage(LobbyStage.Campaign, cup.Title);
            ShowEvent(list.Focus);
        }

        /// <summary>Le détail de l'épreuve sous le curseur : son genre, ses tours, son thème, son rival, le record.</summary>
        void ShowEvent(int index)
        {
            _shownEvent = index;
            if (_cup == null || index < 0 || index >= _cup.Events.Count) return;
            var ev = _cup.Events[index];
            var progress = _context.Progress;
            var config = _context.Config;
            var theme = config.ThemeFor(ev.Seed);
            var lines = new List<string> { $"<b>{ev.Title}</b>" + (ev.KindLabel != "" ? " · " + ev.KindLabel : "") };
            lines.Add($"{ev.Laps} tour{(ev.Laps > 1 ? "s" : "")}" + (theme != null ? " · ambiance " + theme.DisplayName : ""));
            if (ev.Car != null) lines.Add("Voiture imposée : " + _context.CarFor(ev.Car).DisplayName);
            if (ev.HasBots) lines.Add((Bosses.IsFinale(ev) ? "Boss : " : "Rival : ") + BotRoster.NemesisFor(_cup.Title).Name
                + (Bosses.IsFinale(ev) && progress.BossBeaten(_cup) ? " (battu)" : ""));
            lines.Add(UiFactory.Stars(progress.StarsOf(ev.Id)) + (progress.BestTime(ev.Id) is float best ? "   record " + UiFactory.FormatTime(best) : ""));
            _screen.ShowCampaignInfo(string.Join("\n", lines));
            _screen.ShowCampaignTrack(config.TrackPrefab.PreviewLayout(ev.Seed, theme), null);
        }

        /// <summary>
        /// L'épreuve part dès que les joueurs de ce poste sont là ; sinon ils prennent d'abord
        /// place au garage.
        /// </summary>
        void StartEvent(CampaignEvent ev)
        {
            _pendingEvent = ev;
            if (_context.LocalPlayers.Players.Count == 0)
            {
                Show(LobbyStage.Garage);
                return;
            }
            _context.ChooseEvent(ev);
            AppContext.Load(RaceBootstrap.Scene);
        }

        // --- Atelier -----------------------------------------------------------------------------

        /// <summary>Avec le doigt ou la souris, le plan et ses zones ; au clavier, toute la liste.</summary>
        void ShowWorkshop()
        {
            _workshopFrom = _stage;
            bool plan = _touch || PointerTarget.Enabled;
            _screen.LayoutWorkshop(plan);
            _screen.ShowBlueprint(_previews != null ? _previews.Texture(0) : null);
            FillWorkshop(plan ? Engine : -1);
            Show(LobbyStage.Workshop);
        }

        /// <summary>Les achats d'une zone du plan (moteur, roues, armes, mods), ou de toutes (-1).</summary>
        void FillWorkshop(int zone)
        {
            var arsenal = _context.Arsenal;
            var list = _screen.Workshop;
            list.Clear();
            _workshopRows.Clear();
            _workshopFocus = -1;
            void Row(string title, Func<string> value, Func<bool> buy, Func<int> price, Func<string> detail, Sprite icon)
            {
                list.Add(title, value, validate: () => Buy(buy, price()), sprite: icon);
                _workshopRows.Add((detail, icon));
            }
            string Price(int cost) => cost < 0 ? "max" : cost.ToString();

            foreach (var part in Parts.All)
            {
                if (zone >= 0 && zone != (part == PartKind.Engine ? Engine : Wheels)) continue;
                Row(Parts.Label(part), () => Parts.TierName(part, arsenal.PartLevel(part)) + " · " + Price(arsenal.NextPartCost(part)),
                    () => arsenal.UpgradePart(part), () => arsenal.NextPartCost(part),
                    () => Parts.Describe(part, arsenal.PartLevel(part)), UiIcons.For(UiIcon.Workshop));
            }
            if (zone < 0 || zone == Weapons)
            {
                foreach (var item in WeaponUpgrades.Weapons)
                {
                    Row(ItemNames.Label(item), () => $"niv. {arsenal.Level(item)} · {Price(arsenal.NextCost(item))}",
                        () => arsenal.Upgrade(item), () => arsenal.NextCost(item),
                        () => WeaponUpgrades.Describe(item, arsenal.Level(item)), ItemIcons.For(item));
                }
                foreach (var item in WeaponUpgrades.Extras)
                {
                    Row(ItemNames.Label(item), () => arsenal.IsUnlocked(item) ? "acquise" : WeaponUpgrades.ExtraPrice(item).ToString(),
                        () => arsenal.BuyWeapon(item), () => arsenal.IsUnlocked(item) ? -1 : WeaponUpgrades.ExtraPrice(item),
                        () => WeaponUpgrades.DescribeExtra(item), ItemIcons.For(item));
                }
                Row("Seconde case d'objet", () => arsenal.HasSecondItemSlot ? "acquise" : WeaponUpgrades.SecondSlotPrice.ToString(),
                    arsenal.BuySecondItemSlot, () => arsenal.HasSecondItemSlot ? -1 : WeaponUpgrades.SecondSlotPrice,
                    () => "Un second objet gardé en réserve", UiIcons.For(UiIcon.ItemEmpty));
            }
            if (zone < 0 || zone == Modules)
            {
                foreach (var mod in Mods.All)
                {
                    // Un mod acquis s'équipe ou se range.
                    Row(Mods.Label(mod), () => arsenal.Owns(mod) ? (arsenal.IsEquipped(mod) ? "équipé" : "rangé") : Mods.Price(mod).ToString(),
                        () => arsenal.Owns(mod) ? arsenal.Toggle(mod) : arsenal.Buy(mod), () => arsenal.Owns(mod) ? -1 : Mods.Price(mod),
                        () => Mods.Describe(mod), UiIcons.For(UiIcon.Power));
                }
                Row("Emplacements de mods", () => $"{arsenal.Slots} / {Arsenal.MaxSlots} · " + Price(arsenal.Slots < Arsenal.MaxSlots ? Arsenal.SlotPrice : -1),
                    arsenal.BuySlot, () => arsenal.Slots < Arsenal.MaxSlots ? Arsenal.SlotPrice : -1,
                    () => $"{arsenal.Equipped.Count} mod(s) équipé(s) sur {arsenal.Slots}", UiIcons.For(UiIcon.Power));
            }
            ShowWorkshopDetail();
        }

        /// <summary>Un achat réussi est gardé aussitôt ; un achat refusé dit pourquoi.</summary>
        void Buy(Func<bool> buy, int price)
        {
            if (buy())
            {
                _context.Save();
                _workshopMessage = "C'est fait !";
            }
            else
            {
                _workshopMessage = price > _context.Arsenal.Scrap ? $"Pas assez de ferraille : il en faut {price}" : "";
            }
        }

        void ShowWorkshopDetail()
        {
            var list = _screen.Workshop;
            if (list.Focus != _workshopFocus)
            {
                _workshopFocus = list.Focus;
                _workshopMessage = null;
            }
            var row = _workshopFocus < _workshopRows.Count ? _workshopRows[_workshopFocus] : default;
            string detail = row.detail?.Invoke() ?? "";
            _screen.ShowWorkshop("Ferraille : " + _context.Arsenal.Scrap, string.IsNullOrEmpty(_workshopMessage) ? detail : detail + "\n" + _workshopMessage, row.icon);
        }
    }
}
