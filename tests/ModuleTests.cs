using System;
using System.Text;
using ATL;
using HeadingForTomorrow;
using Xunit;

public unsafe class ModuleTests
{
	[Fact]
	public void Base64DecodeFillsBufferAndReportsNeededLength()
	{
		sbyte[] src = Ascii("SGVsbG8=");
		byte[] dest = new byte[5];
		int len = 5;
		fixed (sbyte* s = src) fixed (byte* d = dest)
		{
			Assert.Equal(1, Module.Base64Decode(s, 8, d, &len));
			Assert.Equal("Hello", Encoding.ASCII.GetString(dest));
			Assert.Equal(5, len);
			len = 4;
			Assert.Equal(0, Module.Base64Decode(s, 8, d, &len));
			Assert.Equal(5, len);
		}
	}

	[Fact]
	public void IsEqualGUIDComparesAllBytes()
	{
		Guid a = Guid.NewGuid(), b = a, c = Guid.NewGuid();
		Assert.Equal(1, Module.IsEqualGUID((_GUID*)&a, (_GUID*)&b));
		Assert.Equal(0, Module.IsEqualGUID((_GUID*)&a, (_GUID*)&c));
	}

	[Fact]
	public void InitCriticalSectionSucceeds()
	{
		CComCriticalSection section;
		Assert.Equal(0, Module.InitCriticalSection(&section));
	}

	[Fact]
	public void GetElementFindsTextBetweenTags()
	{
		CoppManager manager;
		Module.CoppManagerConstruct(&manager);
		fixed (sbyte* xml = Ascii("<a><b>text</b></a>"), start = Ascii("<b>"), end = Ascii("</b>"), none = Ascii("<c>"))
		{
			sbyte* position;
			uint size;
			Assert.Equal(0, Module.GetElement(&manager, xml, start, end, &position, &size));
			Assert.Equal("text", new string(position, 0, (int)size));
			Assert.Equal(1, Module.GetElement(&manager, xml, none, end, &position, &size));
		}
	}

	static sbyte[] Ascii(string text)
	{
		return (sbyte[])(object)Encoding.ASCII.GetBytes(text + "\0");
	}
}
