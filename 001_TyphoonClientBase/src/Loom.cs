using System;
using System.Collections.Generic;

namespace Typhoon.Client.Base
{
    /// <summary>
    /// Runs actions queued from any thread on the thread of the game's frame loop, which calls
    /// Update once a frame.
    /// </summary>
    public static class Loom
    {
        private static List<Action> m_actions = new List<Action>();

        public static void QueueOnMainThread(Action action)
        {
            lock (m_actions)
            {
                m_actions.Add(action);
            }
        }

        public static void Update()
        {
            List<Action> actions;
            lock (m_actions)
            {
                actions = new List<Action>(m_actions);
                m_actions.Clear();
            }
            foreach (Action action in actions)
            {
                action();
            }
        }
    }
}
