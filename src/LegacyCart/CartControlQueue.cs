using UnityEngine;
using System.Collections.Generic;

namespace SyveTo.LegacyCart {
    /// <summary>
    /// Queue of CartControlState
    /// </summary>
    public class CartControlQueue : Queue<CartControlState> {
        /// <summary>
        /// Delay the control state enqueueing
        /// </summary>
        /// <param name="state"></param>
        /// <param name="delay"></param>
        /// <returns>the appropriate control state</returns>
        public CartControlList Delay(CartControlList state, double delay) {
            // Enqueues every state, then releases queued states older than the newest time minus
            // delay. With newest 10.0 and delay 2.5, states before 7.5 come out. The queue must
            // stay in time order, because release stops at the first state still too new.
            double latestTime = 0.0;
            foreach (CartControlState s in state) {
                Enqueue(s);
                if (s.time > latestTime) {
                    latestTime = s.time;
                }
            }

            CartControlList cs = new CartControlList();
            while (Count > 0 && Peek().time < latestTime - delay) {
                cs.Add(Dequeue());
            }

            return cs;
        }
    }
}
