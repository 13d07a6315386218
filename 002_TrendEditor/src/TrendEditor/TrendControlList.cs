/*
 * A typed list of TrendControl objects that keeps a Panel's child controls in step with its
 * entries: adding puts a control in both, and removing takes it out of both. Index lookups return
 * null on a bad index instead of throwing.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace TrendEditor { 
public class TrendControlList : CollectionBase{
	private Panel ctrlPanel;

	public TrendControlList(Panel ctrlPanel)
	{
	  this.ctrlPanel = ctrlPanel;
	}

	public TrendControl this[int index] {
		get {
			// An out-of-range index logs the stack trace, index and count, then yields null.
			try {
				return (TrendControl)List[index];
			}
			catch (Exception ex) {
				Console.WriteLine("TrendControlList.cs  EXCEPTION using TrendControl[index] syntax: " + ex.StackTrace);
				Console.WriteLine("\t TrendControlList.cs  index: " + index + "\t Count: " + List.Count);
				return null;
			}
		} 
		
		set { 
			List[index] = value; }
		}

		public void Add(TrendControl trendControl)
		{
			List.Add(trendControl);
			ctrlPanel.Controls.Add(trendControl);
			// Every newly added control shows its X axis.
			trendControl.GraphPane.XAxis.IsVisible = true;
		}

	    public void Remove(int index)
	    {
			ctrlPanel.Controls.Remove(this[index]);
		    List.RemoveAt(index);
	    }

        public void Remove(string id)
        {
				for (int i = 0; i < Count; i++)
				{
					if (this[i].ID.Equals(id))
					{
					// When the last of several entries is removed, the one before it becomes last
					// and gets its X axis shown.
					if (List.Count > 1 && i == List.Count - 1) ((TrendControl)List[i - 1]).GraphPane.XAxis.IsVisible = true;
						ctrlPanel.Controls.Remove(this[i]);
						// The entry that slides into slot i is checked next.
						List.RemoveAt(i);
						i--;
                    }
	            }
        }

		public int IndexOfId(int id) {
            for (int i = 0; i < Count; i++)
			{
				// The int id is compared as text, so 7 matches an ID of "7"; -1 means no match.
				if (this[i].ID.Equals(Convert.ToString(id)))
				{
					return i;
				}
			}
			return -1;
		}
    }
}
