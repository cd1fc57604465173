/*
 * A List of CartControlState, with a constructor that starts the list holding one given state.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SyveTo.LegacyCart {
    /// <summary>
    /// List of CartControlState.
    /// </summary>
    public class CartControlList : List<CartControlState> {
        public CartControlList() {
        }

        public CartControlList(CartControlState s) {
            Add(s);
        }
    }
}
