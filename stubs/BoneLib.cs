// Stand-in for BoneLib: the local player's rig and controllers, and BoneMenu's pages and elements,
// which the host presses as a player would.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }

        /// <summary>
        /// Host call: no player spawned and BoneMenu not open.
        /// </summary>
        public static void Reset()
        {
            RigManager = null;
            LeftController = null;
            RightController = null;
            BoneMenu.Page.Root = null;
        }
    }
}

namespace BoneLib.BoneMenu
{
    public class Page
    {
        public Page(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Null until the host opens the menu.
        /// </summary>
        public static Page Root { get; set; }

        public string Name { get; set; }
        public List<object> Elements { get; } = new List<object>();

        public Page CreatePage(string name, Color color)
        {
            return Add(new Page(name));
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, startValue, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, callback));
        }

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
        {
            return Add(new IntElement(name, startValue, increment, minValue, maxValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
        {
            return Add(new FloatElement(name, startValue, increment, minValue, maxValue, callback));
        }

        private T Add<T>(T element)
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        protected Element(string name)
        {
            ElementName = name;
        }

        public string ElementName { get; set; }
        public string Tooltip { get; private set; }

        public void SetTooltip(string text)
        {
            Tooltip = text;
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;

        public FunctionElement(string name, Action callback) : base(name)
        {
            _callback = callback;
        }

        /// <summary>
        /// Host call: the player presses the element.
        /// </summary>
        public void Press()
        {
            _callback();
        }
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, bool startValue, Action<bool> callback) : base(name)
        {
            Value = startValue;
            _callback = callback;
        }

        public bool Value { get; set; }

        /// <summary>
        /// Host call: the player presses the checkbox, which flips it and reports the new value.
        /// </summary>
        public void Press()
        {
            Value = !Value;
            _callback(Value);
        }
    }

    /// <summary>
    /// An element whose value the player steps up or down, within its bounds.
    /// </summary>
    public abstract class ValueElement<T> : Element
    {
        private readonly Func<T, int, T> _step;
        private readonly Action<T> _callback;

        protected ValueElement(string name, T startValue, Func<T, int, T> step, Action<T> callback) : base(name)
        {
            Value = startValue;
            _step = step;
            _callback = callback;
        }

        public T Value { get; private set; }

        /// <summary>
        /// Host calls: the player steps the value up or down by its increment, then it is reported.
        /// </summary>
        public void Increment()
        {
            Step(1);
        }

        public void Decrement()
        {
            Step(-1);
        }

        private void Step(int direction)
        {
            Value = _step(Value, direction);
            _callback(Value);
        }
    }

    public class IntElement : ValueElement<int>
    {
        public IntElement(string name, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
            : base(name, startValue, (value, direction) => Math.Clamp(value + direction * increment, minValue, maxValue), callback)
        {
        }
    }

    public class FloatElement : ValueElement<float>
    {
        public FloatElement(string name, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            : base(name, startValue, (value, direction) => Math.Clamp(value + direction * increment, minValue, maxValue), callback)
        {
        }
    }
}
