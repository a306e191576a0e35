/*
 * A Graphic that only carries the thickness OutlineThicknessButton animates.
 */
using UnityEngine.UI;

namespace Pigeon
{
    public class RectOutline : Graphic
    {
        public float thickness = 1f;
    }
}
