using UnityEngine;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The game's state is static, as in Unity: the tests run one at a time, each on a scene built afresh.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestSupport
{
    // A user's key or button press: down for a frame, then up for a frame.
    public static void Tap(ButtonControl button)
    {
        Host.Press(button);
        Host.RunFrames(1);
        Host.Release(button);
        Host.RunFrames(1);
    }
}
