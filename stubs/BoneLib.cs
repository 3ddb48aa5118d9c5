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

    public class IntElement : Element
    {
        private readonly int _increment;
        private readonly int _minValue;
        private readonly int _maxValue;
        private readonly Action<int> _callback;

        public IntElement(string name, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
            : base(name)
        {
            Value = startValue;
            _increment = increment;
            _minValue = minValue;
            _maxValue = maxValue;
            _callback = callback;
        }

        public int Value { get; private set; }

        /// <summary>
        /// Host calls: the player steps the value up or down by its increment, within its bounds.
        /// </summary>
        public void Increment()
        {
            Step(_increment);
        }

        public void Decrement()
        {
            Step(-_increment);
        }

        private void Step(int delta)
        {
            Value = Math.Clamp(Value + delta, _minValue, _maxValue);
            _callback(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly float _increment;
        private readonly float _minValue;
        private readonly float _maxValue;
        private readonly Action<float> _callback;

        public FloatElement(string name, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            : base(name)
        {
            Value = startValue;
            _increment = increment;
            _minValue = minValue;
            _maxValue = maxValue;
            _callback = callback;
        }

        public float Value { get; private set; }

        public void Increment()
        {
            Step(_increment);
        }

        public void Decrement()
        {
            Step(-_increment);
        }

        private void Step(float delta)
        {
            Value = Math.Clamp(Value + delta, _minValue, _maxValue);
            _callback(Value);
        }
    }
}
