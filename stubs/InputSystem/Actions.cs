// Stand-in for Unity's Input System actions: bindings resolved to device controls, binding processors, callbacks, interactive rebinding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public interface IInputActionCollection
    {
        ReadOnlyArray<InputDevice>? devices { get; set; }
        void Enable();
        void Disable();
    }

    public class InputActionMap : IInputActionCollection
    {
        private readonly List<InputAction> actions = new List<InputAction>();

        public ReadOnlyArray<InputDevice>? devices { get; set; }
        internal IEnumerable<InputDevice> Devices => (IEnumerable<InputDevice>)devices ?? InputState.devices;

        public InputAction AddAction(string name)
        {
            InputAction action = new InputAction(name, this);
            actions.Add(action);
            return action;
        }

        public void Enable() => actions.ForEach(a => a.Enable());
        public void Disable() => actions.ForEach(a => a.Disable());
    }

    public class InputAction
    {
        // A plain binding has a path; a 2D-vector composite has its parts up, down, left, right.
        internal class Binding
        {
            internal string path, overridePath, processors;
            internal Binding[] parts;
            internal string effectivePath => overridePath ?? path;

            // The one processor the asset uses, as it writes it: "scaleVector2(x=2,y=3)" scales a Vector2 value.
            internal object Process(object value)
            {
                if (processors == null || !(value is Vector2 v)) return value;
                // Only the first bracketed argument list is read, and only Vector2 values change.
                // Unity applies each processor in a comma-separated chain in turn, including
                // processors on floats.
                float[] scale = processors.Split('(', ')')[1].Split(',').Select(p => float.Parse(p.Split('=')[1], CultureInfo.InvariantCulture)).ToArray();
                return new Vector2(v.x * scale[0], v.y * scale[1]);
            }
        }

        public struct CompositeSyntax
        {
            private static readonly string[] partNames = { "up", "down", "left", "right" };
            private readonly Binding composite;

            internal CompositeSyntax(Binding composite) { this.composite = composite; }

            public CompositeSyntax With(string name, string binding)
            {
                composite.parts[Array.IndexOf(partNames, name.ToLowerInvariant())] = new Binding { path = binding };
                return this;
            }
        }

        public struct CallbackContext
        {
            private readonly int phase;
            private readonly object value;

            internal CallbackContext(int phase, InputControl control, object value)
            {
                this.phase = phase;
                this.control = control;
                this.value = value;
            }

            public InputControl control { get; }
            public bool started => phase == 1;
            public bool canceled => phase == 3;
            /// <summary>
            /// A value of another type reads as default here, whereas Unity throws when the
            /// requested type does not match the control's value.
            /// </summary>
            public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
            public bool ReadValueAsButton() => IsPressed(value);
        }

        internal readonly List<Binding> bindings = new List<Binding>();
        private readonly InputActionMap actionMap;
        private bool inProgress;
        private object value;

        public string name { get; }
        public bool enabled { get; private set; }
        public InputControl activeControl { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;

        internal InputAction(string name, InputActionMap actionMap)
        {
            this.name = name;
            this.actionMap = actionMap;
        }

        public void AddBinding(string path, string processors = null) => bindings.Add(new Binding { path = path, processors = processors });

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            Binding binding = new Binding { path = composite, parts = new Binding[4] };
            bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        internal IEnumerable<Binding> Leaves => bindings.SelectMany(b => b.parts?.Where(p => p != null) ?? new[] { b });
        internal IEnumerable<InputControl> Controls => Leaves.SelectMany(Resolve);
        public ReadOnlyArray<InputControl> controls => new ReadOnlyArray<InputControl>(Controls.ToArray());

        private IEnumerable<InputControl> Resolve(Binding binding) => actionMap.Devices.SelectMany(d => d.controls).Where(c => c.Matches(binding.effectivePath));

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputState.enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputState.enabledActions.Remove(this);
            if (inProgress) Cancel(null);
        }

        public TValue ReadValue<TValue>() where TValue : struct => enabled && Evaluate() is TValue v ? v : default;

        // The value of the most actuated binding (its control the active one); null while none is actuated.
        private object Evaluate()
        {
            object best = null;
            float bestMagnitude = 0f;
            activeControl = null;
            foreach (Binding binding in bindings)
            {
                object candidate;
                InputControl control = null;
                if (binding.parts != null)
                {
                    float Part(int i) => binding.parts[i] != null && Resolve(binding.parts[i]).Any(c => c.Magnitude >= 0.5f) ? 1f : 0f;
                    candidate = new Vector2(Part(3) - Part(2), Part(0) - Part(1)).normalized;
                }
                else
                {
                    control = Resolve(binding).OrderByDescending(c => c.Magnitude).FirstOrDefault();
                    candidate = binding.Process(control?.Value);
                }
                float magnitude = Magnitude(candidate);
                if (magnitude > bestMagnitude)
                {
                    best = candidate;
                    bestMagnitude = magnitude;
                    activeControl = control;
                }
            }
            return best;
        }

        internal void OnControlChanged(InputControl control)
        {
            object newValue = Evaluate();
            if (newValue == null)
            {
                if (inProgress) Cancel(control);
                return;
            }
            bool changed = !newValue.Equals(value);
            value = newValue;
            if (!inProgress)
            {
                inProgress = true;
                started?.Invoke(new CallbackContext(1, activeControl, value));
                performed?.Invoke(new CallbackContext(2, activeControl, value));
            }
            else if (changed)
            {
                performed?.Invoke(new CallbackContext(2, activeControl, value));
            }
        }

        private void Cancel(InputControl control)
        {
            inProgress = false;
            value = null;
            canceled?.Invoke(new CallbackContext(3, control, null));
        }

        private static float Magnitude(object value) => value is float f ? Math.Abs(f) : value is Vector2 v ? v.magnitude : 0f;
        private static bool IsPressed(object value) => Magnitude(value) >= 0.5f;
    }

    public static class InputActionRebindingExtensions
    {
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action) => new RebindingOperation(action);

        // Completed by the next press of a button that is not excluded: the action's first binding then points at it.
        public class RebindingOperation : IDisposable
        {
            private readonly InputAction action;
            private readonly List<string> excludedPaths = new List<string>();
            private string cancelPath;
            private Action<RebindingOperation> onComplete, onCancel;

            internal RebindingOperation(InputAction action) { this.action = action; }

            public bool canceled { get; private set; }
            public InputControl selectedControl { get; private set; }

            public RebindingOperation WithControlsExcluding(string path)
            {
                excludedPaths.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string path)
            {
                cancelPath = path;
                return this;
            }

            /// <summary>
            /// The wait is ignored, so this stub completes on the first qualifying press, whereas
            /// Unity waits the given seconds for a better match.
            /// </summary>
            public RebindingOperation OnMatchWaitForAnother(float seconds) => this;

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                onComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                onCancel = callback;
                return this;
            }

            public RebindingOperation Start()
            {
                if (action.enabled) throw new InvalidOperationException($"Cannot rebind action '{action.name}' while it is enabled");
                InputState.rebinds.Add(this);
                return this;
            }

            internal void OnPress(InputControl control)
            {
                if (cancelPath != null && control.Matches(cancelPath))
                {
                    canceled = true;
                    InputState.rebinds.Remove(this);
                    onCancel?.Invoke(this);
                }
                else if (control is ButtonControl && !excludedPaths.Any(control.Matches))
                {
                    selectedControl = control;
                    action.Leaves.First().overridePath = control.path;
                    InputState.rebinds.Remove(this);
                    onComplete?.Invoke(this);
                }
            }

            public void Dispose() => InputState.rebinds.Remove(this);
        }
    }
}
