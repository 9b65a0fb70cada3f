/*
 * Assembles a whole race scene under the given root transform and returns handles to its main
 * parts. The theme comes from the seed; the track prefab is instantiated and built from it, and
 * the theme's ambience is applied to the track area. The RaceDirector is created next and fed
 * players, bots, loadouts, ground rules and hazards. Every later piece takes that director: track
 * objects get closures that read its race time and standings, then audio, split screen, weather,
 * reflection, weapons, touch controls and HUD are created in that order. Physics.gravity is
 * global, so each build overwrites it.
 */
using System.Collections.Generic;
using System.Linq;
using ZaltaRel.AI;
using ZaltaRel.Core;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.Track;
using ZaltaRel.UI;
using ZaltaRel.Vehicles;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace ZaltaRel.App
{
    /// <summary>
    /// Décor d'une course : circuit, ciel et lumières du thème, voitures, caméras et HUD.
    /// </summary>
    public sealed class RaceWorld
    {
        /// <summary>
        /// Static switch shared by every build; traffic is created only when it is true, the theme
        /// asks for traffic and the track is generated.
        /// </summary>
        public static bool DevTraffic = true;

        public RaceDirector Director { get; private set; }
        public SplitScreenController SplitScreen { get; private set; }
        public HudRoot Hud { get; private set; }
        public TrackBuilder Track { get; private set; }
        public TrackTheme Theme { get; private set; }
        public RaceAudio Audio { get; private set; }
        public TouchDriveControls TouchControls { get; private set; }

        /// <summary>
        /// Pads the layout's extents by 170 on both x and z (85 on each side) and gives a fixed
        /// height of 20, centred at y 0 on the layout's midpoint. Example: lo (0,0) and hi
        /// (100,200) give centre (50,0,100) and size (270,20,370).
        /// </summary>
        public static Bounds AreaOf(TrackLayout layout)
        {
            layout.Bounds(out var lo, out var hi);
            var ext = hi - lo + new float2(170f, 170f);
            return new Bounds(new Vector3((lo.x + hi.x) * 0.5f, 0f, (lo.y + hi.y) * 0.5f),
                new Vector3(ext.x, 20f, ext.y));
        }

        /// <summary>
        /// The generateTrack flag goes to Track.Build and also gates traffic. A null link marks a
        /// local race: only then are loadouts, class, start place, event car, nemesis and boss
        /// applied.
        /// </summary>
        public static RaceWorld Build(AppContext context, RaceSetup setup, Transform root,
            bool generateTrack = true, IRaceLink link = null)
        {
            var config = context.Config;
            var world = new RaceWorld();
            world.Theme = config.ThemeFor(setup.Seed);

            world.Track = Object.Instantiate(config.TrackPrefab, root);
            var theme = world.Theme;
            // The track is built for at least 8 grid slots, even when the rules ask for a smaller
            // grid.
            var layout = world.Track.Build(Mathf.Max(setup.Rules.GridSize, 8), theme, setup.Seed, generateTrack);
            if (theme != null)
            {
                Presentation.Ambience.Apply(theme, root, AreaOf(layout));
            }
            else
            {
                var sun = new GameObject("Soleil").AddComponent<Light>();
                sun.type = LightType.Directional;
            }

            // Sets the static help flag before the director exists, because the binding handler
            // below reads TouchAssist.Help whenever a binding is added.
            TouchAssist.SetHelp(DrivingAid.On(context.Progress.Form));

            var vehicles = new GameObject("Voitures").transform;
            vehicles.SetParent(root, false);

            world.Director = new GameObject("Race Director").AddComponent<RaceDirector>();
            world.Director.transform.SetParent(root, false);
            var raceClass = VehicleClasses.OfTheme(setup.Seed.Params.Theme);
            world.Director.BotCar = id => context.BotCar(id, raceClass);
            world.Director.Initialize(setup, layout, context.Registry, context.LocalPlayers,
                new LocalVehicleFactory(config.CarPrefab, vehicles), context.CarFor, config.Weapons,
                link);
            // The driving aid steers the touch player's car along the road as a bot would; only
            // its steering counts (no top speed: it never asks for the throttle, so never reverses).
            if (context.TouchInput != null)
            {
                // Clears any aid left from an earlier race; a new one is set only for a binding
                // whose input is the touch input, and only while help is on.
                context.TouchInput.Aid = null;
                world.Director.BindingAdded += binding =>
                {
                    if (TouchAssist.Help && binding.InputProvider() == context.TouchInput)
                        context.TouchInput.Aid = new BotDriver(layout, () => binding.Vehicle.State, 0f, 1f, 0f);
                };
            }
            if (link == null)
            {
                foreach (var player in context.LocalPlayers.Players)
                {
                    player.Participant.Loadout = context.Arsenal.CurrentLoadout();
                }
                world.Director.BotLoadout = context.BotLoadout();
                context.ApplyClass(raceClass);
                world.Director.LocalStartPlace = context.StartPlace();
                // The event's car replaces every local player's car only when the config can find
                // that car id; otherwise players keep their own cars.
                var eventCar = context.CurrentEvent?.Car;
                if (eventCar != null && config.FindCar(eventCar) != null)
                {
                    foreach (var player in context.LocalPlayers.Players)
                    {
                        player.Participant.CarId = eventCar;
                    }
                }
                // A nemesis needs bot filling and at least one local player. It is picked from the
                // cup title when the event belongs to a cup, else from the numeric seed. A boss is
                // added only in a cup race run without a ghost.
                if (setup.Rules.FillWithBots && context.LocalPlayers.Players.Count > 0)
                {
                    world.Director.Nemesis = context.CurrentEvent?.Cup != null
                        ? BotRoster.NemesisFor(context.CurrentEvent.Cup.Title)
                        : BotRoster.NemesisFor(setup.Seed.Seed);
                    if (context.CurrentEvent?.Cup != null && context.Ghost == null)
                    {
                        world.Director.Boss = context.Progress.BossFor(context.CurrentEvent);
                    }
                }
            }
            // Gravity is applied as a downward y value, using the theme's value or the Earth
            // constant when no theme was found.
            Physics.gravity = new Vector3(0f, -(theme != null ? theme.Gravity : TrackTheme.EarthGravity), 0f);
            if (theme != null)
            {
                world.Director.SetGround(world.Track.IcePatches, theme.ShoulderSlowdown, theme.ShoulderGrip);
                if (theme.OpenTrack)
                {
                    // Open tracks allow 8 seconds out of bounds before the director acts.
                    world.Director.OutOfBoundsDelay = 8f;
                }
                world.Director.FallRespawn = theme.FloatingTrack;
            }

            if (layout.CastlePlan is { } castle)
            {
                Debug.Log($"Circuit-château : {layout.Length:0} m, rampe {castle.RampStart:0} m, muraille "
                    + $"{castle.WallStart:0}-{castle.WallEnd:0} m, descente jusqu'à {castle.DescentEnd:0} m, "
                    + $"château {2 * castle.OuterX:0} × {2 * castle.OuterZ:0} m");
            }
            if (layout.Castle is { } run)
            {
                Debug.Log($"Traversée du château : rampe {run.RampStart:0} m, muraille {run.WallStart:0}-"
                    + $"{run.WallEnd:0} m, cour {run.WallEnd:0}-{run.Exit:0} m "
                    + $"(donjon {(run.KeepSide > 0 ? "à droite" : "à gauche")})");
            }
            // Walks the centre points, adding up the distance driven so far. On each side it logs
            // a pocket where the width reaches 8 or more and the previous point's was under 8. The
            // index (i - 1 + n) % n wraps, so with n = 5 point 0 is compared with point 4, closing
            // the loop.
            if (layout.HasPockets)
            {
                var marks = new List<string>();
                int n = layout.Points.Count;
                float at = 0f;
                for (int i = 0; i < n; i++)
                {
                    if (i > 0) at += Vector3.Distance(layout.Points[i - 1], layout.Points[i]);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        if (layout.Pocket(i, side) >= 8f
                            && layout.Pocket((i - 1 + n) % n, side) < 8f)
                        {
                            marks.Add($"{(side < 0 ? "gauche" : "droite")} {at:0} m ({layout.Pocket(i, side):0} m)");
                        }
                    }
                }
                Debug.Log("Poches : " + string.Join(" ; ", marks));
            }
            if (world.Track.RoadObjects.Count > 0)
            {
                Debug.Log("Aménagements : " + string.Join(" ; ", world.Track.RoadObjects.Select(o => $"{o.Kind} {o.Start:0} m")));
            }
            Debug.Log("Graine : " + setup.Seed.ToCode());
            if (layout.Features.Count > 0)
            {
                Debug.Log("Ouvrages : " + string.Join(" ; ", layout.Features.Select(f => $"{f.Kind} {f.Start:0}-{f.End:0} m")));
            }
            // Each clocked object gets a closure rather than a value, so it reads the director's
            // race time live during the race.
            if (world.Track.Clocked.Length > 0)
            {
                foreach (var clocked in world.Track.Clocked)
                {
                    clocked.Clock = () => world.Director.RaceTime;
                }
            }
            if (world.Track.Lapped.Length > 0)
            {
                foreach (var lapped in world.Track.Lapped)
                {
                    lapped.Laps = world.Director.Rules.Laps;
                    // Returns the leader's current lap number: the highest completed lap count
                    // plus one. Laps 2 and 3 in the standings give 4; empty standings give 1.
                    lapped.LeaderLap = () =>
                    {
                        int best = 0;
                        foreach (var p in world.Director.Progress.Standings) best = Mathf.Max(best, p.CompletedLaps);
                        return best + 1;
                    };
                }
            }
            if (world.Track.LavaFlows.Count > 0)
            {
                // The director gets the lava flows for gameplay; the log lists each flow's span,
                // side, inner reach from the centre and rise time.
                world.Director.SetLava(world.Track.LavaFlows);
                Debug.Log("Coulées de lave : " + string.Join(" ; ",
                    world.Track.LavaFlows.Select(f => $"{f.Start:0}-{f.End:0} m "
                        + $"{(f.Side > 0 ? "à droite" : "à gauche")} jusqu'à {f.Inner:0.0} m du milieu, à {f.RiseAt:0} s")));
                if (world.Track.LavaView != null)
                {
                    world.Track.LavaView.Clock = () => world.Director.RaceTime;
                }
            }
            // Stays null without a theme. Traffic is built only when a theme exists, so
            // TrafficPresenter always receives a created dressing.
            ThemeDressing dressing = null;
            if (theme != null)
            {
                dressing = new GameObject("Habillage").AddComponent<ThemeDressing>();
                dressing.transform.SetParent(root, false);
                dressing.Initialize(world.Director, theme);
            }

            if (theme != null && theme.Traffic && generateTrack && DevTraffic)
            {
                // Traffic is seeded with the race seed, so the same seed gives the same traffic,
                // and it runs on the track's opposite carriageway.
                world.Director.Traffic = new TrafficFlow(layout, setup.Seed.Seed,
                    world.Track.OppositeCarriageway,
                    DecorBuilder.OppositeInner(world.Track.WallLine));
                TrafficPresenter.Create(root, world.Director, world.Director.Traffic, config, theme, dressing);
            }

            world.Audio = new GameObject("Sons de la course").AddComponent<RaceAudio>();
            world.Audio.transform.SetParent(root, false);
            world.Audio.Initialize(world.Director, context.Sounds, config.FindCar);

            // The split screen must exist before the weather, reflection, weapons and HUD, which
            // all take it.
            world.SplitScreen = new GameObject("Écran partagé").AddComponent<SplitScreenController>();
            world.SplitScreen.transform.SetParent(root, false);
            world.SplitScreen.Initialize(world.Director, config.SplitScreen);
            // Dry weather adds no effect; any other weather attaches one to the split-screen
            // views.
            if (theme != null && theme.Weather != Weather.Dry)
            {
                WeatherEffect.Attach(world.SplitScreen, theme, root);
            }
            PlanarReflection.Attach(root, theme, world.SplitScreen);

            var weapons = new GameObject("Armes").AddComponent<WeaponsPresenter>();
            weapons.transform.SetParent(root, false);
            weapons.Initialize(world.Director, world.SplitScreen, config.WeaponVisuals, theme);

            if (context.TouchInput != null)
            {
                // Touch controls are created before the HUD, which takes them; they stay null when
                // there is no touch input.
                world.TouchControls = TouchDriveControls.Create(root, context.TouchInput);
            }

            world.Hud = new GameObject("HUD").AddComponent<HudRoot>();
            world.Hud.transform.SetParent(root, false);
            world.Hud.Initialize(world.Director, world.SplitScreen, context.LocalPlayers, world.TouchControls);

            return world;
        }
    }
}
