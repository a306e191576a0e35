// Stand-in for Mewlist's AtmosPad (sky and time of day): plain state, keeps the hour it is given.
using UnityEngine;

namespace Mewlist.MassiveClouds
{
    public class AtmosPad : MonoBehaviour
    {
        public float hour = 12f;

        public void SetHour(float hour)
        {
            this.hour = hour;
        }
    }
}
