// Stand-in for Unity's Input System users (device pairing for split screen) and its read-only collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Users
{
    public class InputUser
    {
        private static readonly List<InputUser> users = new List<InputUser>();
        private readonly List<InputDevice> pairedDevices = new List<InputDevice>();

        public static int listenForUnpairedDeviceActivity { get; set; }
        public static event Action<InputControl, InputEventPtr> onUnpairedDeviceUsed;

        public static InputUser PerformPairingWithDevice(InputDevice device)
        {
            InputUser user = new InputUser();
            user.pairedDevices.Add(device);
            users.Add(user);
            return user;
        }

        public static InputUser FindUserPairedToDevice(InputDevice device) => users.FirstOrDefault(u => u.pairedDevices.Contains(device));

        public void UnpairDevicesAndRemoveUser()
        {
            pairedDevices.Clear();
            users.Remove(this);
        }

        public void AssociateActionsWithUser(IInputActionCollection actions) => actions.devices = new ReadOnlyArray<InputDevice>(pairedDevices.ToArray());

        public static InputControlList<InputDevice> GetUnpairedInputDevices() => new InputControlList<InputDevice>(InputState.devices.Where(d => !IsPaired(d)));

        private static bool IsPaired(InputDevice device) => users.Any(u => u.pairedDevices.Contains(device));

        internal static void OnControlActuated(InputControl control)
        {
            // The event argument is always default here, whereas Unity passes the event that moved
            // the control. Only changes with a nonzero magnitude reach this check.
            if (listenForUnpairedDeviceActivity > 0 && !IsPaired(control.device)) onUnpairedDeviceUsed?.Invoke(control, default);
        }

        internal static void Reset()
        {
            users.Clear();
            listenForUnpairedDeviceActivity = 0;
            onUnpairedDeviceUsed = null;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        private readonly TValue[] array;

        public ReadOnlyArray(TValue[] array) { this.array = array; }

        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem
{
    public struct InputControlList<TControl> where TControl : InputControl
    {
        private readonly TControl[] items;

        internal InputControlList(IEnumerable<TControl> items) { this.items = items.ToArray(); }

        public int Count => items?.Length ?? 0;
        public TControl this[int index] => items[index];
    }
}
