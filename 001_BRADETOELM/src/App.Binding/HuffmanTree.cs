namespace App.Binding
{
	/// <summary>
	/// Leaves carry Symbol. Inner nodes branch on the next bit through Zero or One.
	/// </summary>
	internal sealed class HuffmanTree
	{
		internal bool IsLeaf;

		internal int Symbol;

		internal HuffmanTree Zero;

		internal HuffmanTree One;
	}
}
