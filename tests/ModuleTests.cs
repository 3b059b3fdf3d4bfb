using System.Text;
using Xunit;

public unsafe class ModuleTests
{
	[Fact]
	public void Base64DecodeFillsBufferAndReportsNeededLength()
	{
		sbyte[] src = (sbyte[])(object)Encoding.ASCII.GetBytes("SGVsbG8=");
		byte[] dest = new byte[5];
		int len = 5;
		fixed (sbyte* s = src) fixed (byte* d = dest)
		{
			Assert.Equal(1, Module.Base64Decode(s, src.Length, d, &len));
			Assert.Equal("Hello", Encoding.ASCII.GetString(dest));
			Assert.Equal(5, len);
			len = 4;
			Assert.Equal(0, Module.Base64Decode(s, src.Length, d, &len));
			Assert.Equal(5, len);
		}
	}
}
