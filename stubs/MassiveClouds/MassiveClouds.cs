// Stand-in for Mewlist MassiveClouds (cloud renderer): plain state, the passes keep the resolution they are given.
using UnityEngine;

namespace Mewlist.MassiveClouds
{
    public class MassiveCloudsPhysicsCloud : MonoBehaviour
    {
        public PhysicsCloudPass PhysicsCloudPass { get; } = new PhysicsCloudPass();
        public LayeredCloudPass LayeredCloudPass { get; } = new LayeredCloudPass();
    }

    public class PhysicsCloudPass
    {
        public float resolution = 1f;
    }

    public class LayeredCloudPass
    {
        public float resolution = 1f;
    }
}
