/*
 * Stand-in for Unity's Input System package (UnityEngine.InputSystem): a keyboard and a mouse whose
 * controls a caller sets (Keyboard.current and Mouse.current are null until set; a press set on a
 * button lasts until the end of the next engine frame), devices and controls, and the
 * CallbackContext that input actions pass to their handlers, made by a caller with a phase, a
 * control and a value.
 */
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>An input control; belongs to a device.</summary>
    public class InputControl
    {
        /// <summary>The device the control belongs to.</summary>
        public InputDevice device { get; internal set; }
    }

    /// <summary>An input device (itself a control).</summary>
    public class InputDevice : InputControl
    {
        internal readonly List<ButtonControl> buttons = new List<ButtonControl>();

        /// <summary>A device with no controls.</summary>
        public InputDevice() => device = this;

        internal T Add<T>(T c) where T : InputControl
        {
            c.device = this;
            if (c is ButtonControl b)
            {
                buttons.Add(b);
            }

            return c;
        }

        /// <summary>Ends the frame for a device's buttons: clears wasPressedThisFrame.</summary>
        internal static void EndFrame(InputDevice d) => d?.buttons.ForEach(b => b.wasPressedThisFrame = false);
    }

    /// <summary>The keyboard.</summary>
    public class Keyboard : InputDevice
    {
        /// <summary>Makes a keyboard with its keys.</summary>
        public Keyboard() => f7Key = Add(new KeyControl());

        /// <summary>The keyboard in use, or null; set by the caller.</summary>
        public static Keyboard current { get; set; }
        /// <summary>The F7 key.</summary>
        public KeyControl f7Key { get; }
    }

    /// <summary>The mouse.</summary>
    public class Mouse : InputDevice
    {
        /// <summary>Makes a mouse with its button and position.</summary>
        public Mouse()
        {
            leftButton = Add(new ButtonControl());
            position = Add(new Vector2Control());
        }

        /// <summary>The mouse in use, or null; set by the caller.</summary>
        public static Mouse current { get; set; }
        /// <summary>The left button.</summary>
        public ButtonControl leftButton { get; }
        /// <summary>Pointer position in screen pixels (origin bottom-left).</summary>
        public Vector2Control position { get; }
    }

    /// <summary>Phases of an action.</summary>
    public enum InputActionPhase
    {
        /// <summary>Not enabled.</summary>
        Disabled,
        /// <summary>Waiting for input.</summary>
        Waiting,
        /// <summary>Input began.</summary>
        Started,
        /// <summary>The action triggered.</summary>
        Performed,
        /// <summary>Input stopped.</summary>
        Canceled,
    }

    /// <summary>An input action.</summary>
    public class InputAction
    {
        /// <summary>What an action handler receives.</summary>
        public struct CallbackContext
        {
            private readonly object _value;

            /// <summary>A context for a phase, the control that caused it and its value.</summary>
            public CallbackContext(InputActionPhase phase, InputControl control, object value)
            {
                this.phase = phase;
                this.control = control;
                _value = value;
            }

            /// <summary>The phase.</summary>
            public InputActionPhase phase { get; }
            /// <summary>The control that triggered the action.</summary>
            public InputControl control { get; }
            /// <summary>True in the Started phase.</summary>
            public bool started => phase == InputActionPhase.Started;
            /// <summary>True in the Performed phase.</summary>
            public bool performed => phase == InputActionPhase.Performed;
            /// <summary>The value as T (default when it is not a T).</summary>
            public T ReadValue<T>() where T : struct => _value is T v ? v : default;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button; both flags are set by the caller.</summary>
    public class ButtonControl : InputControl
    {
        /// <summary>Went down this frame; cleared at the end of each engine frame.</summary>
        public bool wasPressedThisFrame { get; set; }
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
    }

    /// <summary>A 2D value control, such as a pointer position.</summary>
    public class Vector2Control : InputControl
    {
        /// <summary>The current value; set by the caller.</summary>
        public Vector2 value { get; set; }
        /// <summary>The current value.</summary>
        public Vector2 ReadValue() => value;
    }
}
