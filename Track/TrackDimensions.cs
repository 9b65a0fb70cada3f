namespace ZaltaRel.Track
{
    public readonly struct TrackDimensions
    {
        public readonly float RoadWidth;
        public readonly float ShoulderWidth;
        public readonly float WallOffset;

        public TrackDimensions(float roadWidth, float shoulderWidth, float wallOffset)
        {
            RoadWidth = roadWidth;
            ShoulderWidth = shoulderWidth;
            WallOffset = wallOffset;
        }

        /// <summary>Half the width the track takes up, wall and one metre of margin included.</summary>
        public float HalfFootprint => RoadWidth * 0.5f + ShoulderWidth + WallOffset + 1f;
    }
}
