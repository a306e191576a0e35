/*
 * Eases a RectOutline's thickness toward a resting, hover or click value, with click winning over
 * hover.
 */
using UnityEngine;

namespace Pigeon
{
    public class OutlineThicknessButton : Button
    {
        public RectOutline outline;
        public float thickness = 4f;
        public float hoverThickness = 8f;
        public float clickThickness = 12f;
        public float speed = 4f;

        float startThickness;
        float targetThickness;
        float time = 1f;

        void Awake()
        {
            if (outline == null) outline = GetComponent<RectOutline>();
            // Starts at the outline's current thickness so nothing animates until the state
            // changes.
            targetThickness = outline.thickness;
        }

        void Update()
        {
            float target = Clicked ? clickThickness : Hovered ? hoverThickness : thickness;
            if (target != targetThickness)
            {
                // A new target restarts the ease from wherever the thickness is now, even midway.
                // At speed 4 each ease takes 0.25 s of unscaled time, so it also runs while time
                // is scaled to zero.
                startThickness = outline.thickness;
                targetThickness = target;
                time = 0f;
            }

            if (time < 1f)
            {
                time = Mathf.Min(1f, time + speed * Time.unscaledDeltaTime);
                outline.thickness = Mathf.Lerp(startThickness, targetThickness, EaseFunctions.EaseOutQuintic(time));
            }
        }
    }
}
