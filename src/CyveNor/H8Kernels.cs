// PLACEHOLDER: the H8 boot kernels are H8 machine code that these sources do not hold. Each array
// has the 0x400-byte length that h83664Prgrm uploads and is all zeros: it is no working kernel.
namespace PrgmKernels
{
	public static class H8Kernels
	{
		public static readonly byte[] Kern3664_14 = new byte[0x400];
		public static readonly byte[] kern3687_18 = new byte[0x400];
	}
}
