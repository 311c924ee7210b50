/* Bridge.cs
 *
 * This is a singleton for ccid.DrariLioBridge.TCP
 */

using DrariLioBridge;
using System;

namespace scCcidTray
{
    public sealed class Bridge
    {
        private static object syncRoot = new Object();
        private static TCP instance = null;
        private static uint instance_driver = 0;
        private Bridge()
        {
        }

        public static TCP Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Only the first call while no instance exists builds the TCP object; later calls return
        /// without effect and their value and feedback arguments are discarded.
        /// </summary>
        public static void Create(uint value, IUserInterface feedback)
        {
            lock (syncRoot)
            {
                if (instance is null)
                {
                    instance_driver = value;
                    instance = new TCP(instance_driver, feedback);
                }
            }
        }

        /// <summary>
        /// Clearing the reference under the same lock lets a following Create build a fresh TCP
        /// instance.
        /// </summary>
        public static void Destroy()
        {
            lock (syncRoot)
            {
                instance = null;
            }
        }
    }
}
