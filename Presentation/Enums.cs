/*
 * Declares the graphics quality levels and the named interface sound cues.
 */
using UnityEngine;

namespace ZaltaRel.Presentation
{
    public enum GraphicsLevel { Auto, Low, Medium, High }
    public enum UiSound { Join, Leave, Confirm, Reroll, Theme, Star, Unlock }
}
