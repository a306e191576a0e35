using Pigeon;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// The game's state is static, as in Unity: the tests run one at a time, each on a scene built afresh.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestSupport
{
    // A user's key or button press: down for a frame, then up for a frame.
    public static void Tap(ButtonControl button)
    {
        // Between press and release one frame runs, so the game sees the button held for a frame.
        // The frame after the release lets it see the release before the next input.
        Host.Press(button);
        Host.RunFrames(1);
        Host.Release(button);
        Host.RunFrames(1);
    }

    // A user's mouse move that puts a UI cursor, moving at its sensitivity, on a screen point.
    public static void Point(Transform cursor, Vector2 to, float sensitivity)
    {
        // The delta undoes the parent's scale and the sensitivity. For example, 100 px at scale
        // 0.5 and sensitivity 2 is a delta of 100.
        Host.SetValue(Mouse.current.delta, (to - (Vector2)cursor.position) / cursor.parent.lossyScale.x / sensitivity);
        Host.RunFrames(1);
        // The delta is zeroed after one frame so the cursor stops instead of moving again on later
        // frames.
        Host.SetValue(Mouse.current.delta, Vector2.zero);
    }

    // A user's drag of a slider: pressed at its centre, dragged to the value's place along it (past its end for a value out of range).
    public static void Slide(EasySlider slider, float value) => Drag(slider, (value - slider.minValue) / (slider.maxValue - slider.minValue), (slider as ColorPicker)?.ValueY ?? 0.5f);

    // A user's drag of a colour picker's brightness (up it), its saturation kept.
    public static void SlideY(ColorPicker picker, float value) => Drag(picker, picker.Value, value);

    static void Drag(EasySlider slider, float x, float y)
    {
        Rect rect = ((RectTransform)slider.transform).rect;
        // x and y are fractions of the rect measured from its lower-left corner, so 0.5 is the
        // middle and a value past 1 lands beyond the end.
        Vector2 to = slider.transform.TransformPoint(new Vector2(rect.x + rect.width * x, rect.y + rect.height * y));
        // The press starts at the slider's centre, whatever value is asked.
        Host.SendPointerEvent(slider.gameObject, PointerEventType.Down, slider.transform.position);
        Host.SendPointerEvent(slider.gameObject, PointerEventType.Drag, to);
    }
}
