/*
 * Tests Module helpers directly and runs Program.Validate on a generated two-certificate chain.
 * Chain builds the XML from shared RSA keys and Sign fills in digests and signatures.
 * BrokenRuleFailsChain edits one part of a fresh chain, re-signs it unless the case needs stale
 * values, and expects at least one invalid result.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ATL;
using HeadingForTomorrow;
using Xunit;

public unsafe class ModuleTests
{
	/// <summary>
	/// Three 1024-bit keys shared by all tests. Key 0 is the first certificate's public key, key 1
	/// signs it and is the second's public key, and key 2 signs the second.
	/// </summary>
	static readonly RSACryptoServiceProvider[] Keys = Array.ConvertAll(new int[3], i => new RSACryptoServiceProvider(1024));

	[Fact]
	public void Base64DecodeFillsBufferAndReportsNeededLength()
	{
		sbyte[] src = Ascii("SGVsbG8=");
		byte[] dest = new byte[5];
		int len = 5;
		fixed (sbyte* s = src) fixed (byte* d = dest)
		{
			// "SGVsbG8=" is 8 characters and decodes to 5 bytes. It returns 1 when the buffer is
			// large enough and writes the decoded length to len.
			Assert.Equal(1, Module.Base64Decode(s, 8, d, &len));
			Assert.Equal("Hello", Encoding.ASCII.GetString(dest));
			Assert.Equal(5, len);
			len = 4;
			// With a 4-byte limit it returns 0 but still reports the 5 bytes it needs.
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
			// Returns 0 when found and points position at the text between the tags, here 4 bytes.
			// Returns 1 when the start tag is absent.
			Assert.Equal(0, Module.GetElement(&manager, xml, start, end, &position, &size));
			Assert.Equal("text", new string(position, 0, (int)size));
			Assert.Equal(1, Module.GetElement(&manager, xml, none, end, &position, &size));
		}
	}

	[Fact]
	public void ValidChainPasses()
	{
		XmlDocument chain = Chain();
		Assert.Equal(new[] { true, true }, Program.Validate(chain.DocumentElement.ChildNodes));
	}

	[Theory]
	[InlineData("c:Data changed after signing")]
	[InlineData("c:Data changed, digest recomputed")]
	[InlineData("exponent not 65537")]
	[InlineData("modulus under 128 bytes")]
	[InlineData("repeated child in c:Data")]
	[InlineData("index 0 without c:EncryptKey")]
	[InlineData("c:Version not 2.0")]
	[InlineData("one Transform")]
	[InlineData("public key not the previous KeyInfo key")]
	[InlineData("lower c:SecurityLevel")]
	public void BrokenRuleFailsChain(string rule)
	{
		XmlDocument chain = Chain();
		XmlNode first = chain.DocumentElement.FirstChild, second = chain.DocumentElement.LastChild;
		XmlNode firstKey = first["c:Data"]["c:PublicKey"]["KeyValue"]["RSAKeyValue"];
		XmlNode transforms = first["Signature"]["SignedInfo"]["Reference"]["Transforms"];
		switch (rule)
		{
			case "c:Data changed after signing":
			// Both cases change the same value. The first keeps the old digest, and the second
			// recomputes only the digest, leaving a SignatureValue over the old SignedInfo.
			case "c:Data changed, digest recomputed": first["c:Data"]["c:SecurityLevel"].InnerText = "0"; break;
			case "exponent not 65537": firstKey["Exponent"].InnerText = "Aw=="; break;
			case "modulus under 128 bytes": firstKey["Modulus"].InnerText = Convert.ToBase64String(new byte[127]); break;
			case "repeated child in c:Data": first["c:Data"].AppendChild(first["c:Data"]["c:Features"].CloneNode(true)); break;
			case "index 0 without c:EncryptKey": first["c:Data"]["c:KeyUsage"].RemoveAll(); break;
			case "c:Version not 2.0": first.Attributes["c:Version"].Value = "1.0"; break;
			case "one Transform": transforms.RemoveChild(transforms.FirstChild); break;
			case "public key not the previous KeyInfo key": second["c:Data"]["c:PublicKey"].InnerXml = first["c:Data"]["c:PublicKey"].InnerXml; break;
			case "lower c:SecurityLevel": second["c:Data"]["c:SecurityLevel"].InnerText = "0"; break;
		}
		// Every other case re-signs fully, so the edited rule is the only thing that is broken.
		if (rule != "c:Data changed after signing")
		{
			Sign(chain, rule != "c:Data changed, digest recomputed");
		}
		// Only requires some certificate to fail, not a particular one.
		Assert.Contains(false, Program.Validate(chain.DocumentElement.ChildNodes));
	}

	static XmlDocument Chain()
	{
		XmlDocument chain = new XmlDocument();
		chain.LoadXml("<c:Chain xmlns:c='urn:certificate-chain'>"
			+ Certificate(Keys[0], Keys[1], "<c:Features/><c:KeyUsage><c:EncryptKey/></c:KeyUsage><c:SecurityLevel>1</c:SecurityLevel>")
			+ Certificate(Keys[1], Keys[2], "<c:KeyUsage><c:SignCertificate/></c:KeyUsage><c:SecurityLevel>1</c:SecurityLevel>")
			+ "</c:Chain>");
		Sign(chain, true);
		return chain;
	}

	static string Certificate(RSA publicKey, RSA signerKey, string data)
	{
		return "<c:Certificate c:Version='2.0'><c:Data><c:PublicKey><KeyValue>" + publicKey.ToXmlString(false) + "</KeyValue></c:PublicKey>" + data
			+ "</c:Data><Signature><SignedInfo><CanonicalizationMethod/><SignatureMethod/><Reference><Transforms><Transform/><Transform/></Transforms>"
			+ "<DigestValue/></Reference></SignedInfo><SignatureValue/><KeyInfo><KeyValue>" + signerKey.ToXmlString(false) + "</KeyValue></KeyInfo></Signature></c:Certificate>";
	}

	static void Sign(XmlDocument chain, bool withSignerKeys)
	{
		int signer = 1;
		foreach (XmlNode certificate in chain.DocumentElement.ChildNodes)
		{
			// The digest is SHA-1 over the UTF-8 bytes of c:Data's outer XML, so any change inside
			// c:Data changes it.
			byte[] hash = new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(certificate["c:Data"].OuterXml));
			certificate["Signature"]["SignedInfo"]["Reference"]["DigestValue"].InnerText = Convert.ToBase64String(hash);
			if (withSignerKeys)
			{
				byte[] signedInfo = Encoding.UTF8.GetBytes(certificate["Signature"]["SignedInfo"].OuterXml);
				// signer starts at 1 and advances per certificate. Certificate 0 is signed with
				// key 1 and certificate 1 with key 2, matching each KeyInfo.
				certificate["Signature"]["SignatureValue"].InnerText = Convert.ToBase64String(Keys[signer++].SignData(signedInfo, new SHA1CryptoServiceProvider()));
			}
		}
	}

	static sbyte[] Ascii(string text)
	{
		// Appends a NUL terminator for native string scanning, and goes through object so the
		// runtime reinterprets the byte array as sbyte[].
		return (sbyte[])(object)Encoding.ASCII.GetBytes(text + "\0");
	}
}
