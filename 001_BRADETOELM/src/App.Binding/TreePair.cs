namespace App.Binding
{
	/// <summary>
	/// Literal/length tree and distance tree used together when decoding.
	/// </summary>
	internal sealed class TreePair
	{
		internal HuffmanTree Literals;

		internal HuffmanTree Distances;
	}
}
