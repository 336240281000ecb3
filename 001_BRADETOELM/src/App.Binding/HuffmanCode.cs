namespace App.Binding
{
	/// <summary>
	/// Bits is the code value, read most significant bit first over Length bits. Length 0 marks an
	/// unused symbol.
	/// </summary>
	internal struct HuffmanCode
	{
		internal int Bits;

		internal int Length;
	}
}
