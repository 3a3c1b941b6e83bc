// Stand-in for the game's UI library (Mafi.Unity.UiToolkit.Component): the UiComponent base that
// wraps a UI Toolkit VisualElement and keeps its own child/parent tree, plus the fluent style
// methods the mod calls (size, margins, colour, alignment, tooltip, visibility).
// Written from the mod's callers; not the real API.
using System.Collections.Generic;
using Mafi;
using Mafi.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Component
{
    /// <summary>
    /// A piece of UI around one VisualElement. Adding a component to another puts its element
    /// under the other's element and records the parent, so the component tree mirrors the
    /// element tree.
    /// </summary>
    public class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();

        public UiComponent() : this(new VisualElement())
        {
        }

        protected UiComponent(VisualElement rootElement)
        {
            RootElement = rootElement;
        }

        public VisualElement RootElement { get; }

        public Option<UiComponent> Parent { get; private set; }

        public IEnumerable<UiComponent> AllChildren => m_children.ToArray();

        public void Add(UiComponent child)
        {
            if (child.Parent.HasValue)
            {
                child.Parent.Value.Remove(child);
            }
            OnChildAdding(child);
            m_children.Add(child);
            child.Parent = this;
            RootElement.Add(child.RootElement);
        }

        public void Add(params UiComponent[] children)
        {
            foreach (UiComponent child in children)
            {
                Add(child);
            }
        }

        public void Remove(UiComponent child)
        {
            if (!m_children.Remove(child))
            {
                return;
            }
            child.Parent = Option<UiComponent>.None;
            child.RootElement.RemoveFromHierarchy();
        }

        /// <summary>Removes every child, components and plain elements alike.</summary>
        public void Clear()
        {
            foreach (UiComponent child in m_children)
            {
                child.Parent = Option<UiComponent>.None;
            }
            m_children.Clear();
            RootElement.Clear();
        }

        /// <summary>Called before a child's element goes under this one (layouts apply their gap).</summary>
        protected virtual void OnChildAdding(UiComponent child)
        {
        }
    }

    /// <summary>The fluent style setters; each returns the component for chaining.</summary>
    public static class UiComponentExtensions
    {
        public static T Width<T>(this T component, Px width) where T : UiComponent
        {
            component.RootElement.style.width = width.ToStyleLength();
            return component;
        }

        public static T Width<T>(this T component, Percent width) where T : UiComponent
        {
            component.RootElement.style.width = Length.Percent(width.ToIntPercentRounded());
            return component;
        }

        public static T Height<T>(this T component, Px height) where T : UiComponent
        {
            component.RootElement.style.height = height.ToStyleLength();
            return component;
        }

        public static T MaxWidth<T>(this T component, Px maxWidth) where T : UiComponent
        {
            component.RootElement.style.maxWidth = maxWidth.ToStyleLength();
            return component;
        }

        /// <summary>Px.Auto gives an auto margin, which pushes the component to the far end of a row.</summary>
        public static T MarginLeft<T>(this T component, Px margin) where T : UiComponent
        {
            component.RootElement.style.marginLeft = margin.ToStyleLength();
            return component;
        }

        public static T Color<T>(this T component, ColorRgba color) where T : UiComponent
        {
            component.RootElement.style.color = new StyleColor(color.ToColor());
            return component;
        }

        public static T AlignItemsCenter<T>(this T component) where T : UiComponent
        {
            component.RootElement.style.alignItems = Align.Center;
            return component;
        }

        public static T AlignItemsStretch<T>(this T component) where T : UiComponent
        {
            component.RootElement.style.alignItems = Align.Stretch;
            return component;
        }

        /// <summary>Sets the hover text. The mod passes true for the flag; the stand-in has no
        /// tooltip rendering for it to change.</summary>
        public static T Tooltip<T>(this T component, LocStrFormatted text, bool flag = false) where T : UiComponent
        {
            component.RootElement.tooltip = text.Value;
            return component;
        }

        /// <summary>Hides the component without taking it out of the layout (visibility, not display).</summary>
        public static T VisibleForRender<T>(this T component, bool visible) where T : UiComponent
        {
            component.RootElement.style.visibility = visible ? Visibility.Visible : Visibility.Hidden;
            return component;
        }

        internal static StyleLength ToStyleLength(this Px px)
        {
            return px.IsAuto ? new StyleLength(StyleKeyword.Auto) : new StyleLength(px.Value);
        }

        internal static Color ToColor(this ColorRgba c)
        {
            return new Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
        }
    }
}
