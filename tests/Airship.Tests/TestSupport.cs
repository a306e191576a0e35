using Pigeon;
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

    // A user's drag of a slider: it takes the value and tells its listeners (setting Value alone is silent).
    public static void Slide(EasySlider slider, float value)
    {
        slider.Value = value;
        slider.OnValueChanged.Invoke(slider.Value);
    }

    // A user's drag of a colour picker's brightness.
    public static void SlideY(ColorPicker picker, float value)
    {
        picker.ValueY = value;
        picker.OnValueChanged.Invoke(picker.Value);
    }
}
