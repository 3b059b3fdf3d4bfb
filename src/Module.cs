/*
 * Validates a chain of XML certificates, holding their state in natively allocated structures
 * whose fields are 4-byte slots addressed by byte offset. Each *Construct function allocates its
 * children with @new, builds them, and reports success through a bool out-parameter. Each matching
 * *Destruct function releases those children with delete. CertificateValidate checks one
 * certificate by walking the Data, Signature, SignedInfo, Reference, KeyInfo and PublicKey
 * validators, and any missing node or exception makes it return false. Certificates must be
 * validated in chain order, because the Certificate carries the signing key and the Data carries
 * the security level from one call to the next.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using ATL;
using Microsoft.VisualC;
using System.Xml;
using System.Security.Cryptography;
using HeadingForTomorrow;
using WallsOfJericho;
using System.Collections.Specialized;

class Module
{
	/// <summary>
	/// The C runtime imports from msvcr80.dll use Cdecl, and SuppressUnmanagedCodeSecurity removes
	/// the runtime's security stack walk on each call to these entry points.
	/// </summary>
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern int memcmp(void * p0, void * p1, uint p2) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void delete(void * p0) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void _CxxThrowException(void * p0, _s__ThrowInfo * p1) ;
	
	[DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION * p0) ;
	
	/// <summary>
	/// The CoppCtrl.dll entries use ThisCall, so the CryptoHelper pointer in the first parameter is
	/// passed as the native this pointer.
	/// </summary>
	[DllImport("CoppCtrl.dll", CallingConvention = CallingConvention.ThisCall, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern int dt(CryptoHelper * p0, byte * p1, uint p2, byte * p3, uint p4) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern uint strlen(sbyte * p0) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern sbyte * strstr(sbyte * p0, sbyte * p1) ;
	
	[DllImport("CoppCtrl.dll", CallingConvention = CallingConvention.ThisCall, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern int du(CryptoHelper * p0, byte * p1, uint p2) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void free(void * p0) ;
	
	[DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void CoTaskMemFree(void * p0) ;
	
	[DllImport("CoppCtrl.dll", CallingConvention = CallingConvention.ThisCall, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern int dv(CryptoHelper * p0, byte * p1, uint p2, byte * p3, uint p4) ;
	
	[DllImport("CoppCtrl.dll", CallingConvention = CallingConvention.ThisCall, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern int dw(CryptoHelper * p0, byte * p1, uint p2) ;
	
	[DllImport("CoppCtrl.dll", CallingConvention = CallingConvention.ThisCall, BestFitMapping = true) ]
	[System.Runtime.CompilerServices.SpecialName]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern CryptoHelper * dx(CryptoHelper * p0, byte * p1, uint p2, byte * p3, uint p4, int * p5) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void * dy(uint p0) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern void * @new(uint p0) ;
	
	[DllImport("msvcr80.dll", CallingConvention = CallingConvention.Cdecl, BestFitMapping = true) ]
	[System.Security.SuppressUnmanagedCodeSecurity]
	public static unsafe extern int dz(void * p0, uint p1, void * p2) ;
	

	/// <summary>
	/// Compares all 16 bytes of the two GUIDs with memcmp and returns 1 when they are identical and
	/// 0 otherwise; both pointers must point at 16 readable bytes.
	/// </summary>
	public static unsafe int IsEqualGUID( _GUID * rguid1, _GUID * rguid2 ) 
	{
	  return Module.memcmp( rguid1, rguid2, 16u ) == 0 ? 1 : 0 ;
	}

	/// <summary>
	/// Initialises the critical section in place, treating the start of the CComCriticalSection as
	/// the native _RTL_CRITICAL_SECTION, and returns an HRESULT that is 0 on success.
	/// </summary>
	public static unsafe int InitCriticalSection ( ATL.CComCriticalSection * @this )
	{
		int         i32Result = 0;
		try
		{
			Module.InitializeCriticalSection((_RTL_CRITICAL_SECTION*)@this);
		}
		catch
		{
			// A native exception code of 0xC0000017 (out of memory) becomes E_OUTOFMEMORY
			// (0x8007000E), and any other code becomes E_FAIL (0x80004005).
			uint code = ((uint)(Marshal.GetExceptionCode()));
			if (code != 0xC0000017 )
			{
				i32Result = unchecked((int)0x80004005);
			}
			else
			{
				i32Result = unchecked((int)0x8007000E);
			}
		}
		return i32Result ;
	}

	/// <summary>
	/// Decodes nSrcLen Base64 characters from szSrc into pbDest, reading the capacity from
	/// *pnDestLen. On return *pnDestLen holds the full decoded length, even when that did not fit.
	/// Returns 1 when every byte was written. Returns 0 on overflow, on a null pbDest (a
	/// length-only query), or on a null szSrc or pnDestLen, and in that last case writes nothing.
	/// </summary>
	public static unsafe int Base64Decode ( sbyte * szSrc , int nSrcLen , byte * pbDest , int * pnDestLen )
	{
		if (szSrc != null && pnDestLen != null)
		{
			uint nValue;
			int nBits,nCh,nCount;
			uint nCharData;
			int bOverflow,nDestLen;
			sbyte * szSrcEnd = szSrc + nSrcLen;

			nDestLen=0;
			// A null destination starts in overflow mode, so the loop only counts bytes.
			bOverflow = (pbDest == null)?1:0;

			while (szSrc < szSrcEnd)
			{
				// Each outer pass gathers up to four alphabet characters into nValue, six bits
				// apiece, with the earliest character in the highest bits.
				nValue=0U;
				nBits=0;
				nCount=0;

				while (szSrc < szSrcEnd)
				{//data to decode
					// Maps A-Z to 0-25, a-z to 26-51 and 0-9 to 52-61; for example 'a' is 97 - 71
					// = 26 and '0' is 48 + 4 = 52. Any other character, including '=' padding and
					// whitespace, yields -1.
					nCharData=(uint)*szSrc;

					if (nCharData >= 65 && nCharData <= 90) /* Upper case */
						nCh = (int)(nCharData - 65);
					else if (nCharData >= 97 && nCharData <= 122) /* Lower case */
						nCh = (int)(nCharData - 71);
					else if (nCharData >= 48 && nCharData <= 57)      /* digits */
						nCh = (int)(nCharData + 4);
					else if (nCharData==43)                  /* '+' */
						nCh = 62;
					else if (nCharData==47)                  /* '/' */
						nCh = 63;
					else
						nCh = -1;
					// A skipped character cancels the nCount increment below, so it does not take
					// one of the four slots in the group.
					szSrc++;
					/* skip over non-code */
					if (nCh==-1)
					{
						// Value -1 is ignored data 
						nCount--;
					}
					else
					{
						nValue = (nValue<<6)|(uint)nCh;
						nBits+=6;
					}
					/* four input characters make one group */
					nCount++;
					if (nCount>=4)
						break;
				}

				// The overflow test uses this group's whole byte count. Once the bytes would
				// exceed the capacity, writing stops for the rest of the input, but nDestLen keeps
				// growing.
				if (bOverflow==0 && nBits/8+nDestLen>(*pnDestLen))
					bOverflow=1;

				// Left-aligns the gathered bits in a 24-bit window. For example, three characters
				// give 18 bits, which are shifted by 6 and yield 18/8 = 2 output bytes, with the 2
				// leftover bits dropped. A lone trailing character gives 6 bits and therefore 0
				// bytes.
				nValue<<=(24-nBits);

				if ((nCount=nBits/8)>0)
				{
					// Each byte is taken from bits 23-16 of nValue, and the shift by 8 after it
					// moves the next byte into that position.
					for (nDestLen+=nCount;nCount>0;nCount--)
					{
						if (bOverflow==0)
						{
							*(sbyte*)pbDest=((sbyte)(nValue>>16));
							pbDest++;
						}
						//Get the next byte
						nValue<<=(8);
					}
				}
			}
			*pnDestLen=nDestLen;
			// For example, 8 characters with a capacity of 5 decode to 6 bytes: the second group
			// is not written, *pnDestLen becomes 6, and the result is 0.
			return (bOverflow==0)?1:0;
		}
		return 0;
	}
	
  /// <summary>
  /// Zeroes the three 4-byte fields at offsets 0, 4 and 8 and returns the same pointer.
  /// </summary>
  [System.Runtime.CompilerServices.SpecialName]
  public static unsafe CoppManager * CoppManagerConstruct ( CoppManager * @ptr )
	{
		*(int*)(@ptr) = 0;
		*(int*)((byte*)@ptr + 4) = 0;
		*(int*)((byte*)@ptr + 8) = 0;
		return @ptr;
	}

	/// <summary>
	/// Locates the text between tagStart and tagEnd in inXml. It writes a pointer just past the
	/// start tag to *elementPosition and the byte distance to the end tag to *elementSize. Returns
	/// 0 on success, and 1 when any argument is null or either tag is absent. For example,
	/// "&lt;a&gt;xy&lt;/a&gt;" with "&lt;a&gt;" and "&lt;/a&gt;" gives the position inXml + 3 and
	/// the size 2.
	/// </summary>
	public static unsafe int GetElement ( CoppManager * @this , sbyte * inXml , sbyte * tagStart , sbyte * tagEnd , sbyte ** elementPosition , uint * elementSize )
	{
		if (inXml != null && tagStart != null && tagEnd != null && elementPosition != null && elementSize != null)
		{
			sbyte * elementStart, elementEnd;
			
			*(int*)(elementPosition) = 0;
			*(int*)(elementSize) = 0;
			// The outputs were cleared above, so a failed search leaves them at zero. Both
			// searches start at the beginning of inXml, so the first occurrence of each tag is the
			// one used.
			elementStart = Module.strstr(inXml, tagStart);
			elementEnd = Module.strstr(inXml, tagEnd);
			if (elementStart != null && elementEnd != null)
			{
				elementStart = elementStart + Module.strlen(tagStart);
				*(int*)(elementPosition) = (int)(elementStart);
				*(int*)(elementSize) = (int)(elementEnd - elementStart);
				return 0;
			}
			else
			{
				return 1;
			}
		}
		return 1;
	}

  /// <summary>
  /// Keeps a single Certificate pointer at offset 0. It allocates a 12-byte Certificate, constructs
  /// it, and sets *ret true only when the allocation succeeded and CertificateConstruct also
  /// reported success.
  /// </summary>
  [System.Runtime.CompilerServices.SpecialName]
  public static unsafe CertificateValidator * CertificateValidatorConstruct ( CertificateValidator * @this , bool * ret )
	{
		*(int*)(@this) = 0;
		Certificate* certificate = null;
		Certificate* allocated = (Certificate*)Module.@new(12u);
		bool constructed = false;
		
		// If CertificateConstruct throws, constructed stays false, and the finally block releases
		// the raw allocation as the exception propagates. On success, this validator owns the
		// Certificate.
		try
		{
			if (allocated != null)
			{
				certificate = Module.CertificateConstruct ( allocated , ret );
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module.delete(allocated);
			}
		}
		
		*(int*)(@this) = (int)(certificate);
		*(sbyte*)ret = (sbyte)((certificate != null && *ret) ? 1 : 0);
		return @this;
	}

	/// <summary>
	/// Destroys and frees the owned Certificate, then clears the slot so that a repeated call finds
	/// null and does nothing.
	/// </summary>
	public static unsafe void CertificateValidatorDestruct ( CertificateValidator * @this )
	{
		Certificate* certificate = (Certificate*)*(int*)(@this);
		if (certificate != null)
		{
				Module.CertificateDestruct ( certificate );
				Module.delete(certificate);
		}
		*(int*)(@this) = 0;
	}

  /// <summary>
  /// Lays out a Certificate as three slots: the Data pointer at 0, the Signature pointer at 4, and
  /// a CoTaskMem key string at 8. It builds a 16-byte Data and, only if that succeeded, an 8-byte
  /// Signature; *ret ends true only when both are in place. A failed Data leaves the Signature slot
  /// at zero, which CertificateDestruct skips.
  /// </summary>
  [System.Runtime.CompilerServices.SpecialName]
	public static unsafe Certificate* CertificateConstruct ( Certificate * @this, bool * ret )
	{
		*(int*)(@this) = 0;
		*(int*)((byte*)@this + 4) = 0;
		*(int*)((byte*)@this + 8) = 0;
		
		Data* data = null;
		Data* allocatedData = (Data*)Module.@new(16u);
		bool dataConstructed = false;
		try
		{
			if (allocatedData != null)
			{
				data = Module.DataConstruct(allocatedData, ret);
			}
			dataConstructed = true;
		}
		finally
		{
			if (!dataConstructed)
			{
				Module.delete(allocatedData);
			}
		}
		*(int*)(@this) = (int)(data);
		
		if (data != null && *ret)
		{
			Signature * signature = null;
			Signature * allocatedSignature = (Signature*)Module.@new(8u);
			bool signatureConstructed = false;
			try
			{
				if (allocatedSignature != null)
				{
					signature = Module.SignatureConstruct ( allocatedSignature , ret );
				}
				signatureConstructed = true;
			}
			finally
			{
				if (!signatureConstructed)
				{
					Module.delete(allocatedSignature);
				}
			}
			*(int*)((byte*)@this + 4) = (int)(signature);
			if (signature != null && *ret)
			{
				*(sbyte*)ret = 1;
			}
			else
			{
				*(sbyte*)ret = 0;
			}
		}
		else
		{
			*(sbyte*)ret = 0;
		}
		return @this;
	}

	/// <summary>
	/// Releases the children in construction order, skipping any null slot, so a partly built
	/// Certificate can still be destroyed. The key string at offset 8 comes from
	/// Marshal.StringToCoTaskMemAuto in CertificateValidate and is freed here with FreeCoTaskMem.
	/// </summary>
	public static unsafe void CertificateDestruct ( Certificate * @this )
	{
		Data * data = (Data*)*(int*)(@this);
		if (data != null)
		{
				Module.DataDestruct(data);
				Module.delete(data);
		}
		Signature * signature = (Signature*)*(int*)((byte*)@this + 4);
		if (signature != null)
		{
				Module.SignatureDestruct(signature);
				Module.delete(signature);
		}
		
		IntPtr keyValue = new System.IntPtr(*(int*)((byte*)@this + 8));
		System.Runtime.InteropServices.Marshal.FreeCoTaskMem(keyValue);
	}

	/// <summary>
	/// Checks one certificate node of a chain, where certificateElemCount is its position and 0
	/// marks the first. Returns false for a null node, an unbuilt Data or Signature, a c:Version
	/// that is present but not "2.0", a failed Data or Signature check, or any exception. A missing
	/// c:Version is accepted.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe bool CertificateValidate ( Certificate * @this , XmlNode certificateNode , int certificateElemCount )
	{
		if ( null == certificateNode )
		{
			return false;
		}
		if ( 0 != *(int*)(@this) && 0 != *(int*)((byte*)@this + 4) )
		{
			try
			{
				XmlAttributeCollection attributes = certificateNode.Attributes;
				if ( null == attributes )
				{
					return false;
				}
				XmlAttribute version = attributes["c:Version"];
				if ( null != version && 0 != version.Value.CompareTo("2.0") )
				{
					return false;
				}
				bool result = Module.DataValidate ( (Data*)*(int*)(@this), certificateNode["c:Data"], certificateElemCount );
				if ( !result )
				{
					return false;
				}
				// The signature checks receive the OuterXml of c:Data, and ReferenceValidate
				// compares its SHA-1 digest with the Reference's DigestValue.
				result = Module.SignatureValidate ( (Signature*)*(int*)((byte*)@this + 4), certificateNode["Signature"],
				                                    certificateElemCount, certificateNode["c:Data"].OuterXml );
				if ( !result )
				{
					return false;
				}
				string publicKeyValue = Module.DataGetPublicKeyValue ( (Data*)*(int*)(@this), certificateNode["c:Data"] );
				if ( null == publicKeyValue )
				{
					System.Diagnostics.Debug.WriteLine("could not get RsaKeyValue from Data");
					return false;
				}
				// For every certificate after the first, this certificate's public key text must
				// equal the signing key stored by the previous call. For example, the c:PublicKey
				// of certificate 1 must match the KeyInfo key that signed certificate 0.
				if ( 0 != certificateElemCount )
				{
					string previousKeyValue = Marshal.PtrToStringAuto(new System.IntPtr(*(int*)((byte*)@this + 8)));
					if ( 0 != publicKeyValue.CompareTo(previousKeyValue) )
					{
						System.Diagnostics.Debug.WriteLine("current RsaKeyValue isn't identical to previous one.");
						return false;
					}
				}
				// Replaces the stored key with this certificate's signing key for the next call.
				// The old CoTaskMem string is freed first, so the slot at offset 8 owns only one
				// copy.
				string signatureKeyValue = Module.SignatureExtractKeyValue ( (Signature*)*(int*)((byte*)@this + 4), certificateNode["Signature"] );
				Marshal.FreeCoTaskMem(new System.IntPtr(*(int*)((byte*)@this + 8)));
				System.IntPtr storedKeyValue = Marshal.StringToCoTaskMemAuto(signatureKeyValue);
				*(int*)((byte*)@this + 8) = (int)storedKeyValue.ToPointer();
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.Message);
				return false;
			}
			return true;
		}
		return false;
	}
	
  /// <summary>
  /// Lays out a Signature as the SignedInfo pointer at 0 and the KeyInfo pointer at 4. It builds
  /// SignedInfo first and the 1-byte KeyInfo only if that succeeded, and sets *ret true only when
  /// both exist.
  /// </summary>
  [System.Runtime.CompilerServices.SpecialName]
	public static unsafe Signature * SignatureConstruct ( Signature * @this , bool * ret )
	{
		*(int*)(@this) = 0;
		*(int*)((byte*)@this + 4) = 0;
		SignedInfo * signedInfo = null;
		SignedInfo * allocatedSignedInfo = (SignedInfo*)Module.@new(4u);
		bool signedInfoConstructed = false;
		
		try
		{
			if (allocatedSignedInfo != null)
			{
				signedInfo = Module.SignedInfoConstruct(allocatedSignedInfo, ret);
			}
			signedInfoConstructed = true;
		}
		finally
		{
			if (!signedInfoConstructed)
			{
				Module.delete(allocatedSignedInfo);
			}
		}
		
		*(int*)(@this) = (int)(signedInfo);
		if (signedInfo != null && *ret)
		{
			KeyInfo * keyInfo = null;
			KeyInfo * allocatedKeyInfo = (KeyInfo*)Module.@new(1u);
			bool keyInfoConstructed = false;
			
			try
			{
				if (allocatedKeyInfo != null )
				{
					keyInfo = Module.KeyInfoConstruct(allocatedKeyInfo);
				}
				keyInfoConstructed = true;
			}
			finally
			{
				if (!keyInfoConstructed)
				{
					Module.delete(allocatedKeyInfo);
				}
			}
			
			*(int*)((byte*)@this + 4) = (int)keyInfo;
			*(sbyte*)ret = (sbyte)((keyInfo == null) ? 0 : 1);
		}
		else
		{
			*(sbyte*)ret = 0;
		}
		return @this;
	}
	
	/// <summary>
	/// Frees the SignedInfo and then the KeyInfo, each only when its slot is non-null.
	/// </summary>
	public static unsafe void SignatureDestruct ( Signature * @this )
	{
		KeyInfo * keyInfo;
		SignedInfo * signedInfo = (SignedInfo*)*(int*)(@this);
		if (signedInfo != null)
		{
				Module.SignedInfoDestruct(signedInfo);
				Module.delete(signedInfo);
		}
		keyInfo = (KeyInfo*)*(int*)((byte*)@this + 4);
		if (keyInfo != null)
		{
				Module.KeyInfoDestruct(keyInfo);
				Module.delete(keyInfo);
		}
	}
		
	/// <summary>
	/// Validates SignedInfo, which includes the data digest, and the presence of KeyInfo. It then
	/// verifies SignatureValue as an RSA signature with SHA-1 over the UTF-8 bytes of SignedInfo's
	/// OuterXml. Any missing node, bad Base64 or cryptographic error is caught and yields false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe  bool SignatureValidate ( Signature * @this , XmlNode signatureNode ,
	                                int certificateElemCount , string dataElement )
	{
		if ( null != signatureNode && null != dataElement) 
		{
			try
			{
				bool result = Module.SignedInfoValidate(
				               (SignedInfo*)*(int*)(@this),
				               signatureNode["SignedInfo"], dataElement);
				if (!result)
				{
					return false;
				}
				result = Module.KeyInfoValidate(
				               (KeyInfo*)*(int*)((byte*)@this + 4),
				               signatureNode["KeyInfo"]);
				if (!result)
				{
					return false;
				}
				// The verifying key is read from KeyInfo/KeyValue/RSAKeyValue in this same node.
				// CertificateValidate ties it to the chain separately, by comparing key texts
				// across calls.
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.FromXmlString(signatureNode["KeyInfo"]["KeyValue"]["RSAKeyValue"].OuterXml);
				result = rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(signatureNode["SignedInfo"].OuterXml),
				                        new SHA1CryptoServiceProvider(),
				                        Convert.FromBase64String(signatureNode["SignatureValue"].InnerText));
				if (!result)
				{
					return false;
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Debug.WriteLine( ex.Message ) ;
				return false;
			}
			return true;
		}
		return false ;
	}
    
  /// <summary>
  /// Returns the InnerText of KeyInfo/KeyValue/RSAKeyValue, which joins the Modulus and Exponent
  /// text. Returns null when the node is null, when either Signature slot is empty, or when the
  /// lookup throws.
  /// </summary>
  public static unsafe string SignatureExtractKeyValue ( Signature * @this , XmlNode signatureNode )
	{
		if ( null == signatureNode) 
		{
			return null;
		}
		if (0 != *(int*)((byte*)@this + 4) && 0 != *(int*)(@this))
		{
			string keyValue;
			try
			{
				keyValue = Module.KeyInfoExtractKeyValue (
					(KeyInfo*)*(int*)((byte*)@this + 4),
					signatureNode["KeyInfo"]);
			}
			catch ( System.Exception ex )
			{
				System.Diagnostics.Debug.WriteLine(ex.Message ) ;
				keyValue = null;
			}
			return keyValue ;
		}
		return null ;
	}
	
  /// <summary>
  /// Lays out Data as the PublicKey, Features and KeyUsage pointers at 0, 4 and 8, plus the
  /// security level int at 12, all zeroed first. The children are built in that order, and the
  /// first failure sets *ret false and returns, leaving the later slots at zero.
  /// </summary>
  [System.Runtime.CompilerServices.SpecialName]
  public static unsafe Data * DataConstruct ( Data * @this, bool * ret )
	{
		*(int*)(@this) = 0;
		*(int*)((byte*)@this + 4) = 0;
		*(int*)((byte*)@this + 8) = 0;
		*(int*)((byte*)@this + 12) = 0;
		
		PublicKey * publicKey = null;
		PublicKey * allocatedPublicKey = (PublicKey*)Module.@new(1u);
		bool publicKeyConstructed = false;
		try
		{
			if (allocatedPublicKey != null )
			{
				publicKey = Module.PublicKeyConstruct(allocatedPublicKey);
			}
			publicKeyConstructed = true;
		}
		finally
		{
			if (!publicKeyConstructed)
			{
				Module.delete(allocatedPublicKey);
			}
		}
		*(int*)(@this) = (int)publicKey;
		if (publicKey == null)
		{
			*(sbyte*)ret = 0;
			return @this;
		}
		
		Features * features = null;
		Features * allocatedFeatures = (Features*)Module.@new(1u);
		bool featuresConstructed = false;
		try
		{
			if (allocatedFeatures != null )
			{
				features = Module.FeaturesConstruct(allocatedFeatures);
			}
			featuresConstructed = true;
		}
		finally
		{
			if (!featuresConstructed)
			{
				Module.delete(allocatedFeatures);
			}
		}
		*(int*)((byte*)@this + 4) = (int)features;
		if (features == null)
		{
			*(sbyte*)ret = 0;
			return @this;
		}
		
		KeyUsage * keyUsage = null;
		KeyUsage * allocatedKeyUsage = (KeyUsage*)Module.@new(1u);
		bool keyUsageConstructed = false;
		try
		{
			if (allocatedKeyUsage != null)
			{
				keyUsage = Module.KeyUsageConstruct(allocatedKeyUsage);
			}
			keyUsageConstructed = true;
		}
		finally
		{
			if (!keyUsageConstructed)
			{
				Module.delete(allocatedKeyUsage);
			}
		}
		*(int*)((byte*)@this + 8) = (int)keyUsage;
		*(sbyte*)ret = (sbyte)((keyUsage == null)?0:1);
		return @this;
	}
	
	/// <summary>
	/// Releases each non-null child slot; the security level at offset 12 needs no release.
	/// </summary>
	public static unsafe void DataDestruct ( Data * @this )
	{
		PublicKey * publicKey = (PublicKey*)*(int*)(@this);
		if (publicKey != null)
		{
				Module.PublicKeyDestruct ( publicKey );
				Module.delete(publicKey);
		}
		Features * features = (Features*)*(int*)((byte*)@this + 4);
		if (features != null)
		{
				Module.FeaturesDestruct ( features );
				Module.delete(features);
		}
		KeyUsage * keyUsage = (KeyUsage*)*(int*)((byte*)@this + 8);
		if (keyUsage != null)
		{
				Module.KeyUsageDestruct ( keyUsage );
				Module.delete(keyUsage);
		}
	}

	/// <summary>
	/// Validates c:PublicKey, c:Features (only for the first certificate), c:KeyUsage and
	/// c:SecurityLevel. The level is carried between calls at offset 12, and a later certificate
	/// fails when its level is lower than the stored one. For example, a stored 150 followed by 100
	/// fails, while 150 followed by 200 passes and stores 200.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe  bool DataValidate ( Data * @this , XmlNode dataNode ,
	                               int certificateElemCount )
	{
		if ( null == dataNode )
		{
			return false;
		}
		if ( 0 != *(int*)(@this)
		&& 0 != *(int*)((byte*)@this + 4)
		&& 0 != *(int*)((byte*)@this + 8) )
		{
			try
			{
				bool result;
				// Names are compared across all direct children, so a node with two c:PublicKey
				// elements, for example, is rejected before any other check.
				if ( dataNode.HasChildNodes )
				{
					int i;
					StringCollection stringCollection = new StringCollection();
					stringCollection.Clear();
					i = 0 ;
					while ( i < dataNode.ChildNodes.Count )
					{
						string name = dataNode.ChildNodes[i].Name ;
						if ( stringCollection.Contains(name) )
						{
							return false;
						}
						stringCollection.Add(name) ;
						i += 1 ;
					}
				}
				result = Module.PublicKeyValidate ( (PublicKey*)*(int*)(@this) , dataNode["c:PublicKey"]);
				if ( !result )
				{
					return false;
				}
				if ( 0 == certificateElemCount )
				{
					result = Module.FeaturesValidate ( (Features*)*(int*)((byte*)@this + 4),
					                                   dataNode["c:Features"]);
					if ( !result )
					{
						return false;
					}
				}
				result = Module.KeyUsageValidate ( (KeyUsage*)*(int*)((byte*)@this + 8), dataNode["c:KeyUsage"],
				                                   certificateElemCount);
				if ( !result )
				{
					return false;
				}
				
				// int.Parse throws on a missing or non-numeric level, and the catch below turns
				// that into false.
				int num = int.Parse(dataNode["c:SecurityLevel"].InnerText);
				if ( 0 != certificateElemCount &&
				                 (*(int*)((byte*)@this + 12)) > num )
				{
					return false;
				}
				*(int*)((byte*)@this + 12) = num;
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.Message );
				return false;
			}
			return true;
		}
		return false ;
	}

	/// <summary>
	/// Returns the public key text from c:PublicKey in the same InnerText form that
	/// SignatureExtractKeyValue produces, so CertificateValidate can compare the two strings
	/// directly.
	/// </summary>
	public static unsafe string DataGetPublicKeyValue ( Data * @this , XmlNode dataNode )
	{
		if ( null == dataNode )
		{
			return null;
		}
		if ( 0 == *(int*)(@this) )
		{
			return null;
		}
		return Module.PublicKeyExtractKeyValue ( (PublicKey*)*(int*)(@this) ,
		                                         dataNode["c:PublicKey"] );
	}

  /// <summary>
  /// KeyInfo, KeyUsage, Features, PublicKey and Reference store no fields, so their construct and
  /// destruct functions only return or accept the pointer.
  /// </summary>
  [ System.Runtime.CompilerServices.SpecialName ]
  public static unsafe KeyInfo * KeyInfoConstruct ( KeyInfo * @this )
	{
		return @this ;
	}

	public static unsafe void KeyInfoDestruct ( KeyInfo * @this )
	{
	}

	/// <summary>
	/// Requires only that the KeyInfo node is present; SignatureValidate reads the key inside it
	/// later.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe bool KeyInfoValidate ( KeyInfo * @this ,  XmlNode keyInfoNode )
	{
		return null != keyInfoNode ;
	}

	/// <summary>
	/// A missing KeyValue or RSAKeyValue element causes a NullReferenceException, which is caught
	/// and reported as a null result.
	/// </summary>
	public static unsafe string KeyInfoExtractKeyValue ( KeyInfo * @this , XmlNode keyInfoNode )
	{
		string keyValue;
		try
		{
			keyValue = string.Copy(keyInfoNode["KeyValue"]["RSAKeyValue"].InnerText);
		}
		catch (System.Exception ex )
		{
			System.Diagnostics.Debug.WriteLine (ex.Message );
			keyValue = null;
		}
		return keyValue ;
	}

  /// <summary>
  /// Keeps a single Reference pointer at offset 0 and sets *ret to whether the Reference was
  /// created.
  /// </summary>
  [System.Runtime.CompilerServices.SpecialName]
  public static unsafe SignedInfo * SignedInfoConstruct ( SignedInfo * @this , bool * ret )
	{
		*(int*)(@this) = 0;
		Reference* reference = null;
		Reference* allocatedReference = (Reference*)Module.@new(1u);
		bool constructed = false;
		
		try
		{
			if ( allocatedReference != null )
			{
				reference = Module.ReferenceConstruct(allocatedReference);
			}
			constructed = true;
		}
		finally
		{
			if (!constructed)
			{
				Module.delete(allocatedReference);
			}
		}
		
		*(int*)(@this) = (int)reference;
		*(sbyte*)ret = (sbyte)((reference == null) ? 0 : 1);
		return @this;
	}

	public static unsafe void SignedInfoDestruct ( SignedInfo* @this )
	{
		Reference* reference = (Reference*)*(int*)(@this);

		if ( reference == null ) return ;

		Module.ReferenceDestruct(reference);
		Module.delete(reference);
	}

	/// <summary>
	/// Requires at least one CanonicalizationMethod child and one SignatureMethod child, matched by
	/// name only, then delegates to ReferenceValidate with the first Reference child. Any exception
	/// yields false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe  bool SignedInfoValidate ( SignedInfo* @this , XmlNode signedInfoNode , string dataElement)
	{
		if (null == signedInfoNode )
		{
			return false;
		}
		if (0 == *(int*)(@this))
		{
			return false;
		}
		byte valid;
		
		try
		{
			System.Xml.XmlNodeList nodeList = signedInfoNode.ChildNodes;
			bool hasSignatureMethod;
			bool hasCanonicalizationMethod = false;
			
			for (int i = 0; i < nodeList.Count; i = i + 1)
			{
				if (0 == nodeList[i].Name.CompareTo("CanonicalizationMethod"))
				{
					hasCanonicalizationMethod = true;
				}
			}
			if ( !hasCanonicalizationMethod )
			{
				return false;
			}
			hasSignatureMethod = false;
			for (int i = 0; i < nodeList.Count; i = i + 1)
			{
				if (0 == nodeList[i].Name.CompareTo("SignatureMethod"))
				{
					hasSignatureMethod = true;
				}
			}
			if ( !hasSignatureMethod )
			{
				return false;
			}
			valid = (byte)(Module.ReferenceValidate ( (Reference*)*(int*)(@this),
			                                     signedInfoNode["Reference"],
			                                     dataElement )  ? 1 : 0);
		}
		catch (System.Exception ex)
		{
			System.Diagnostics.Debug.WriteLine(ex.Message );
			valid = 0;
		}
		return valid != 0;
	}

  [System.Runtime.CompilerServices.SpecialName]
	public static unsafe  KeyUsage * KeyUsageConstruct ( KeyUsage * @this )
	{
		return @this ;
	}

	public static unsafe void KeyUsageDestruct ( KeyUsage * @this )
	{
	}

	/// <summary>
	/// The first certificate (count 0) must carry c:EncryptKey, and every later one must carry
	/// c:SignCertificate. Only the presence of the child element is checked.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe bool KeyUsageValidate ( KeyUsage * @this , XmlNode keyUsageNode ,
	                              int certificateElemCount)
	{
		if (null ==keyUsageNode)	return false;
		try
		{
			if (0 == certificateElemCount)
			{
				if ( (keyUsageNode["c:EncryptKey"] == null) ) return false;
			}
			else
			{
				if (keyUsageNode["c:SignCertificate"] == null) return false;
			}
		}
		catch (System.Exception ex)
		{
			System.Diagnostics.Debug.WriteLine(ex.Message );
			return false;
		}
		return true;
	}

    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe Features* FeaturesConstruct(Features* @this)
    {
        return @this;
    }

    public static unsafe void FeaturesDestruct(Features* @this)
    {
    }

	[return: MarshalAs(UnmanagedType.U1)]
    public static unsafe bool FeaturesValidate(Features* @this, XmlNode featuresNode)
	{
		return featuresNode != null ;
	}

  [System.Runtime.CompilerServices.SpecialName]
	public static unsafe PublicKey * PublicKeyConstruct ( PublicKey * @this )
	{
		return @this ;
	}

	public static unsafe void PublicKeyDestruct(PublicKey* @this)
	{
	}
	
	/// <summary>
	/// Requires an RSA modulus of at least 128 decoded bytes and a public exponent equal to 65537.
	/// Missing elements or bad Base64 throw, and the catch turns that into false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe bool PublicKeyValidate ( PublicKey * @this , XmlNode publickeyNode )
	{
		if ( null == publickeyNode )
		{
			return false;
		}
		try
		{
			XmlNode rsaKeyValue = publickeyNode["KeyValue"]["RSAKeyValue"];
			XmlNode modulusNode = rsaKeyValue["Modulus"];
			XmlElement exponentNode = rsaKeyValue["Exponent"];
			string modulusText = modulusNode.InnerText;
			string exponentText = exponentNode.InnerText;
			if ( Convert.FromBase64String(modulusText).Length < 128 )
			{
				return false;
			}
			byte[] exponentBytes = Convert.FromBase64String(exponentText);
			// The exponent bytes are read big-endian. For example, the bytes 01 00 01 give 1, then
			// 256, then 65537.
			int exponent = 0;
			for ( int i = 0; i < exponentBytes.Length; i = i + 1 )
			{
				exponent = exponent << 8;
				exponent = exponent | exponentBytes[i];
			}
			if ( 65537 != exponent )
			{
				return false;
			}
		}
		catch (System.Exception ex )
		{
			System.Diagnostics.Debug.WriteLine(ex.Message ) ;
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Returns the InnerText of KeyValue/RSAKeyValue under c:PublicKey, or null when the node is
	/// null or any step of the lookup throws.
	/// </summary>
	public static unsafe string PublicKeyExtractKeyValue ( PublicKey * @this , XmlNode publickeyNode )
	{
		if ( null == publickeyNode )
		{
			return null;
		}
		string keyValue;
		try
		{
			keyValue =  string.Copy(
					           publickeyNode["KeyValue"][ "RSAKeyValue" ].InnerText);
		} catch (System.Exception ex )
		{
			System.Diagnostics.Debug.WriteLine(ex.Message ) ;
			keyValue = null;
		}
		return keyValue;
	}

  [System.Runtime.CompilerServices.SpecialName]
	public static unsafe Reference* ReferenceConstruct (Reference * @this )
	{
		return @this ;
	}

	public static unsafe void ReferenceDestruct ( Reference* @this )
	{
	}

	/// <summary>
	/// Requires a Transforms element with exactly two Transform children, and a DigestValue equal
	/// to the Base64 SHA-1 hash of dataElement's UTF-8 bytes. Every failure, including a caught
	/// exception, jumps to Done with valid set to 0.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static unsafe bool ReferenceValidate ( Reference* @this, XmlNode referenceNode,
	                             string dataElement )
	{
		if ( null != referenceNode && null != dataElement )
		{
			byte valid;
		
			try
			{
				XmlNode transformNode;
				transformNode = referenceNode["Transforms"];
				if ( null == transformNode ) 
				{
					valid = 0;
					goto Done;
				}
				int i;
				int transformCount = 0;
				for (i = 0; i < transformNode.ChildNodes.Count; i++)
				{
					if (0 == transformNode.ChildNodes[i].Name.CompareTo("Transform"))
					{
						transformCount = transformCount + 1;
					}
				}
				if (2 != transformCount)
				{
					valid = 0;
					goto Done;
				}
				XmlNode digVal;
				digVal = referenceNode["DigestValue"];
				if (null == digVal)
				{
					valid = 0;
					goto Done;
				}
				string digValText;
				Byte[] hashValue;

				digValText = digVal.InnerText ;
				// dataElement is the OuterXml of c:Data passed down from CertificateValidate, so
				// the digest covers that exact serialisation.
				hashValue = new SHA1CryptoServiceProvider().ComputeHash(
				                                  System.Text.Encoding.UTF8.GetBytes(dataElement));
				if ( 0 != digValText.CompareTo(Convert.ToBase64String(hashValue)) )
				{
					valid = 0;
					goto Done;
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Debug.WriteLine(ex.Message);
				valid = 0;
				goto Done;
			}
      // Reached only when every check above has passed.
      valid = 1;
      
			Done:
			return valid != 0 ;
		}
		return false ;
	}
}
