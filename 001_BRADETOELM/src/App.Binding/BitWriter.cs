using System.Collections.Generic;

namespace App.Binding
{
	/// <summary>
	/// Collects code-length symbols and their extra values as ints, in the order written.
	/// </summary>
	internal sealed class BitWriter
	{
		private List<int> values = new List<int>();

		internal void Write(int value)
		{
			this.values.Add(value);
		}

		internal int[] ToArray()
		{
			return this.values.ToArray();
		}
	}
}
