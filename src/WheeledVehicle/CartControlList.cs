/*
 * List of CartControlState, with a constructor that starts it holding one given state.
 */
using System.Collections.Generic;

namespace SyveTo.WheeledVehicle {
	public class CartControlList : List<CartControlState>  {
		public CartControlList()
		{
		}
		
		public CartControlList(CartControlState s)
		{
			Add(s);
		}
	}
}
