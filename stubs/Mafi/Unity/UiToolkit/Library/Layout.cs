// Stand-in for the game's UI library (Mafi.Unity.UiToolkit.Library): the layout components Column
// and Row (with a gap between children) and Window (a title row, a body, and dragging by the title).
// Written from the mod's callers; not the real API.
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Library
{
    /// <summary>Children top to bottom, <c>gap</c> apart; <c>padding</c> on every side.</summary>
    public class Column : UiComponent
    {
        private readonly Px? m_gap;

        public Column(Px? gap = null, Px? padding = null)
            : this(FlexDirection.Column, gap, padding)
        {
        }

        private protected Column(FlexDirection direction, Px? gap, Px? padding)
        {
            m_gap = gap;
            RootElement.style.flexDirection = direction;
            if (padding.HasValue)
            {
                StyleLength p = padding.Value.ToStyleLength();
                RootElement.style.paddingLeft = p;
                RootElement.style.paddingTop = p;
                RootElement.style.paddingRight = p;
                RootElement.style.paddingBottom = p;
            }
        }

        /// <summary>The gap is the leading margin of every child but the first, unless the child
        /// already has its own.</summary>
        protected override void OnChildAdding(UiComponent child)
        {
            if (!m_gap.HasValue || RootElement.childCount == 0)
            {
                return;
            }
            IStyle style = child.RootElement.style;
            bool row = RootElement.style.flexDirection.value == FlexDirection.Row;
            if (row && style.marginLeft.keyword == StyleKeyword.Null)
            {
                style.marginLeft = m_gap.Value.ToStyleLength();
            }
            else if (!row && style.marginTop.keyword == StyleKeyword.Null)
            {
                style.marginTop = m_gap.Value.ToStyleLength();
            }
        }
    }

    /// <summary>Children left to right, <c>gap</c> apart.</summary>
    public class Row : Column
    {
        public Row(Px? gap = null)
            : base(FlexDirection.Row, gap, null)
        {
        }
    }

    /// <summary>
    /// A window: a title row above a body that holds the content. Once made movable, dragging
    /// the title row with the pointer moves the window (absolute position, style.left/top).
    /// </summary>
    public class Window : Column
    {
        private readonly Row m_titleRow;
        private readonly Title m_title;
        private Vector2 m_dragStart;
        private float m_dragStartLeft;
        private float m_dragStartTop;
        private float m_left;
        private float m_top;
        private bool m_movable;

        public Window(LocStrFormatted title)
        {
            m_title = new Title(title);
            m_titleRow = new Row();
            m_titleRow.Add(m_title);
            Body = new Column();
            Add(m_titleRow);
            Add(Body);
        }

        /// <summary>Where the content goes.</summary>
        public Column Body { get; }

        public void SetTitle(LocStrFormatted title)
        {
            m_title.Value(title);
        }

        public void MakeMovable()
        {
            if (m_movable)
            {
                return;
            }
            m_movable = true;
            RootElement.style.position = Position.Absolute;
            RootElement.style.left = m_left;
            RootElement.style.top = m_top;
            VisualElement handle = m_titleRow.RootElement;
            handle.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0)
                {
                    return;
                }
                m_dragStart = evt.position;
                m_dragStartLeft = m_left;
                m_dragStartTop = m_top;
                handle.CapturePointer(evt.pointerId);
                evt.StopPropagation();
            });
            handle.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (!handle.HasPointerCapture(evt.pointerId))
                {
                    return;
                }
                Vector2 delta = (Vector2)evt.position - m_dragStart;
                m_left = m_dragStartLeft + delta.x;
                m_top = m_dragStartTop + delta.y;
                RootElement.style.left = m_left;
                RootElement.style.top = m_top;
                evt.StopPropagation();
            });
            handle.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (!handle.HasPointerCapture(evt.pointerId))
                {
                    return;
                }
                handle.ReleasePointer(evt.pointerId);
                evt.StopPropagation();
            });
        }
    }
}
