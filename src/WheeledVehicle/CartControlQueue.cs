using System.Collections.Generic;

namespace SyveTo.WheeledVehicle {
	public class CartControlQueue : Queue<CartControlState>
	{
		// This function takes a list of states and return the delayed state at the same time
		public CartControlList
		Delay(CartControlList state, double delay)
		{
			double maxtime = 0;
			foreach (CartControlState s in state) {
				Enqueue(s);
				if (s.time > maxtime)
					maxtime = s.time;
			}
			
			CartControlList res = new CartControlList();
			// States leave only when older than the newest input time minus the delay. With newest
			// 10.0 and delay 2.5, states below 7.5 come out in queue order. An empty input keeps
			// maxtime at 0, so nothing with a non-negative time is released.
			while (Count > 0 && Peek().time < maxtime - delay)
				res.Add(Dequeue());
			
			return res;
		}
	}
}
