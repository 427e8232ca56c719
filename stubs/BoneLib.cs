/*
 * Stand-in for the BoneLib modding library, not the real one: the game hooks, the player, on-screen
 * notifications (written to standard output) and the wrist menu (BoneMenu), with the host controls
 * that raise the hooks, set the player and open and press the menu.
 */
namespace BoneLib
{
    using System;
    using Il2CppSLZ.Marrow;
    using UnityEngine;

    public static class Hooking
    {
        public static event Action? OnUIRigCreated;

        public static event Action? OnLevelUnloaded;

        /// <summary>Host control: the game created its UI rig.</summary>
        public static void RaiseUIRigCreated() => OnUIRigCreated?.Invoke();

        /// <summary>Host control: the game is leaving the level.</summary>
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
    }

    /// <summary>The player's rig and hands; the host sets them.</summary>
    public static class Player
    {
        public static RigManager? RigManager { get; set; }

        public static Hand LeftHand { get; } = new Hand();

        public static Hand RightHand { get; } = new Hand();

        public static GameObject? GetObjectInHand(Hand hand) => hand.HeldObject;
    }
}

namespace BoneLib.Notifications
{
    using System;

    public enum NotificationType
    {
        Information,
        Warning,
        Error,
        Success,
    }

    public class Notification
    {
        public string Title { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public NotificationType Type { get; set; }

        public bool ShowTitleOnPopup { get; set; }

        public float PopupLength { get; set; }
    }

    public static class Notifier
    {
        /// <summary>Writes the notification's type, title and message to standard output.</summary>
        public static void Send(Notification notification)
        {
            Console.WriteLine("[" + notification.Type + "] " + notification.Title + ": " + notification.Message);
        }
    }
}

namespace BoneLib.BoneMenu
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using UnityEngine;

    /// <summary>One line of a menu page.</summary>
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; set; }

        public Color ElementColor { get; set; }

        public string Tooltip { get; private set; } = string.Empty;

        public void SetTooltip(string text) => Tooltip = text;

        /// <summary>Host control: the player presses the element.</summary>
        public virtual void Press()
        {
        }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _action;

        public FunctionElement(string name, Color color, Action action) : base(name, color)
        {
            _action = action;
        }

        public override void Press() => _action();
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; set; }

        /// <summary>Flips the value and calls back with it.</summary>
        public override void Press()
        {
            Value = !Value;
            _callback(Value);
        }
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            IncrementValue = increment;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        public float Value { get; set; }

        public float IncrementValue { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        /// <summary>Host control: steps up (or down) by the increment within the range and calls back.</summary>
        public void Step(bool up)
        {
            Value = Mathf.Clamp(Value + (up ? IncrementValue : -IncrementValue), MinValue, MaxValue);
            _callback(Value);
        }
    }

    public sealed class IntElement : Element
    {
        private readonly Action<int> _callback;

        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        public int Value { get; set; }

        public int Increment { get; set; }

        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        /// <summary>Host control: steps up (or down) by the increment within the range and calls back.</summary>
        public void Step(bool up)
        {
            Value = Math.Clamp(Value + (up ? Increment : -Increment), MinValue, MaxValue);
            _callback(Value);
        }
    }

    /// <summary>A menu page: its elements in order and the pages under it.</summary>
    public sealed class Page
    {
        private readonly List<Page> _children = new();

        public Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        /// <summary>The wrist menu's root page; null until the host sets it.</summary>
        public static Page? Root { get; set; }

        public string Name { get; }

        public Color Color { get; }

        public List<Element> Elements { get; } = new();

        public bool TryGetChildPage(string name, [MaybeNullWhen(false)] out Page page)
        {
            page = _children.Find(p => p.Name == name);
            return page != null;
        }

        public void RemoveAll() => Elements.Clear();

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(name, color);
            _children.Add(page);
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action action) => Add(new FunctionElement(name, color, action));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement(name, color, value, increment, min, max, callback));

        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            => Add(new IntElement(name, color, value, increment, min, max, callback));

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public static class Menu
    {
        public static Page? CurrentPage { get; private set; }

        /// <summary>Host control: shows the page in the wrist menu.</summary>
        public static void OpenPage(Page? page) => CurrentPage = page;
    }
}
