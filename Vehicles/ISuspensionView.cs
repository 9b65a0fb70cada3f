using UnityEngine;

namespace ZaltaRel.Vehicles
{
    /// <summary>
    /// Optional per-vehicle hook the view spawner calls each frame to drive visual
    /// wheel/lean animations off the body's kinematic state.
    /// </summary>
    public interface ISuspensionView
    {
        /// <summary>Current steer angle in degrees.</summary>
        float SteerAngle { get; }
        /// <summary>
        /// Suspension offset of the wheel at index, read every frame by the view spawner to animate
        /// that wheel.
        /// </summary>
        float WheelOffset(int index);
    }
}
