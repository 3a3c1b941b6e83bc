// Stand-in for the game's UI library (Mafi.Unity, Mafi.Unity.InputControl): the Esc stack. Windows
// push a handler when they open and clear it when they close; Esc runs the newest handler.
// Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;
using Mafi.Unity.InputControl;

namespace Mafi.Unity
{
    public interface IRootEscapeManager
    {
        void AddEscHandler(object owner, Action onEsc);

        void ClearEscHandler(object owner);
    }
}

namespace Mafi.Unity.InputControl
{
    public class RootEscapeManager : IRootEscapeManager
    {
        private readonly List<(object Owner, Action OnEsc)> m_handlers = new List<(object, Action)>();

        /// <summary>Puts the owner's handler on top (an earlier one of the same owner is dropped).</summary>
        public void AddEscHandler(object owner, Action onEsc)
        {
            m_handlers.RemoveAll(h => h.Owner == owner);
            m_handlers.Add((owner, onEsc));
        }

        /// <summary>Removes the owner's handler; one that is not on top is logged as out of order.</summary>
        public void ClearEscHandler(object owner)
        {
            int index = m_handlers.FindIndex(h => h.Owner == owner);
            if (index < 0)
            {
                return;
            }
            if (index != m_handlers.Count - 1)
            {
                Log.Error("Clearing esc handlers out of order: " + owner.GetType().Name);
            }
            m_handlers.RemoveAt(index);
        }

        /// <summary>Host-facing: the player pressed Esc. Runs the top handler; false if there is none.</summary>
        public bool HandleEsc()
        {
            if (m_handlers.Count == 0)
            {
                return false;
            }
            m_handlers[m_handlers.Count - 1].OnEsc();
            return true;
        }
    }
}
