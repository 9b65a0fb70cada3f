/*
 * Checks the core rules directly, without scenes or frames: track codes, campaign unlocks, the
 * arsenal, loadouts, replays, lap counting and friend codes. Each test builds its objects and
 * usually round-trips them through their own encoding. It then asserts on the result. Only the lap
 * test shares a helper, Circle, which builds a flat circular TrackLayout.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using Xunit;
using ZaltaRel.Core;

namespace ZaltaRel.Tests
{
    public class CoreRulesTests
    {
        // Un cercle de 200 m de rayon, un point tous les 2 m environ.
        static TrackLayout Circle(int checkpoints = 8)
        {
            var points = new List<float3>();
            // 628 points on a radius of 200 m: the circumference is 2π·200 ≈ 1256.6 m, so
            // consecutive points are about 2.0 m apart.
            for (int i = 0; i < 628; i++)
            {
                float a = 2f * math.PI * i / 628;
                points.Add(new float3(200f * math.cos(a), 0f, 200f * math.sin(a)));
            }
            return new TrackLayout(points, 12f, checkpoints, 8, 4f);
        }

        [Fact]
        public void TrackCodeRoundTripsAndRefusesBadChecksum()
        {
            var seed = new TrackSeed(0xDEADBEEF, new TrackParams(120, 200, 7));
            string code = seed.ToCode();
            // The lower-cased code must still parse to an equal seed, so parsing ignores letter
            // case.
            Assert.True(TrackSeed.TryParse(code.ToLowerInvariant(), out var back));
            Assert.Equal(seed, back);
            char last = code[^1];
            // Swapping the last character between '0' and '1' always changes it, and the altered
            // code must be refused.
            string bad = code[..^1] + (last == '0' ? '1' : '0');
            Assert.False(TrackSeed.TryParse(bad, out _));
        }

        [Fact]
        public void CampaignOpensTheNextCupAtItsPodiumCount()
        {
            var progress = new CampaignProgress();
            var cup = Campaign.Cups[1];
            Assert.False(progress.IsOpen(cup));
            progress.Record("d1", 3, 61.5f, 1);
            progress.Record("d2", 1, 70f, 3);
            // Only the third Record's return value is kept; its unlock messages must include the
            // cup's opening.
            var unlocks = progress.Record("d3", 2, 80f, 2);
            Assert.Contains(cup.Title + " ouverte", unlocks);
        }

        [Fact]
        public void ArsenalBuysAnExtraWeaponAndKeepsItThroughSaving()
        {
            var arsenal = new Arsenal();
            arsenal.Earn(500);
            Assert.True(arsenal.BuyWeapon(ItemType.Smoke));
            Assert.Equal(500 - 120, arsenal.Scrap);

            // Serialize and Parse round-trip the arsenal, and the bought weapon must still be
            // unlocked afterwards.
            var back = Arsenal.Parse(arsenal.Serialize());
            Assert.True(back.IsUnlocked(ItemType.Smoke));
        }

        [Fact]
        public void LoadoutCodeRoundTrips()
        {
            var loadout = Loadout.Neutral.WithLevel(ItemType.Repair, 3).WithMod(ModKind.Rebound)
                .WithWeapon(ItemType.Magnet).WithSecondSlot().WithEngine(2).WithWheels(1);
            Assert.Equal(loadout, Loadout.Decode(loadout.Encode()));
            // A string that does not decode gives Loadout.Neutral rather than an exception.
            Assert.Equal(Loadout.Neutral, Loadout.Decode("zz"));
        }

        [Fact]
        public void ReplaySurvivesSaving()
        {
            var replay = new RaceReplay { SeedCode = "RD3-0000-0000-0000-0", Title = "essai", Start = 1.5f };
            var track = new ReplayTrack { Id = 2, Name = "Manu", CarId = "citadine", Livery = 3, Human = true };
            track.Poses.Add(new ReplayPose { Position = new float3(1, 2, 3), Rotation = quaternion.identity, Speed = 12.5f, Drifting = true });
            replay.Tracks.Add(track);
            replay.Events.Add(new ReplayEvent(4f, ReplayEventKind.Overtake, 2, 5));

            var back = RaceReplay.Deserialize(replay.Serialize());
            Assert.Equal("essai", back.Title);
            Assert.Equal(1.5f, back.Start);
            var pose = back.Track(2).Poses.Single();
            Assert.Equal(new float3(1, 2, 3), pose.Position);
            // The last argument asks xUnit to compare after rounding to 2 decimal places, so speed
            // may lose precision in storage.
            Assert.Equal(12.5f, pose.Speed, 2);
            Assert.True(pose.Drifting && !pose.Boosting);
            Assert.Equal(ReplayEventKind.Overtake, back.Events.Single().Kind);
            // A four-byte buffer beginning with 9 must come back as null, not throw.
            Assert.Null(RaceReplay.Deserialize(new byte[] { 9, 0, 0, 0 }));
        }

        [Fact]
        public void ProgressTrackerCountsLapsAndFinishes()
        {
            var layout = Circle();
            var tracker = new RaceProgressTracker(layout, 2);
            var id = new ParticipantId(1);
            int laps = 0, finished = 0;
            tracker.LapCompleted += (_, n) => laps = n;
            tracker.Finished += _ => finished++;
            // The car is registered 10 m before distance 0 and then moved in 5 m steps, each
            // offset 0.5 m sideways in z.
            tracker.Register(id, layout.PositionAt(-10f));
            // Tous les 5 m, de la grille jusqu'à deux tours et demi.
            int tick = 0;
            // On a track of about 1256.6 m, 2.5 laps is about 3142 m, so this makes about 631
            // updates, each with a new tick.
            for (float d = -10f; d < 2.5f * layout.Length; d += 5f)
                tracker.Update(id, layout.PositionAt(d) + new float3(0f, 0f, 0.5f), ++tick);
            Assert.Equal(2, laps);
            // Updates go on half a lap past the finish, yet Finished must have fired exactly once.
            Assert.Equal(1, finished);
            Assert.True(tracker.Get(id).Finished);
        }

        [Fact]
        public void FriendCodeIsNormalised()
        {
            // Lower case is raised, the space becomes a dash, and the letter 'o' in the second
            // group becomes the digit 0.
            Assert.Equal("MANU-7K30", FriendCodes.Normalize("manu 7k3o"));
            // The code is taken out of the surrounding text and link, and in its second group 'I',
            // 'S' and 'O' become 1, 5 and 0.
            Assert.Equal("ROUE-1500", FriendCodes.Extract("Ajoute-moi : zaltarel://ami?code=r0ue-ISOO&x=1"));
            // A second group of only three characters is refused with null.
            Assert.Null(FriendCodes.Normalize("ABCD-7K3"));
        }
    }
}
