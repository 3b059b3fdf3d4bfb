/*
 * Loads the XML file named by the first argument and validates each child of its root in order. It
 * prints one line per certificate and exits with 0 only when every result is valid, otherwise 1.
 */
using System;
using System.Xml;
using WallsOfJericho;

// Validates the certificate chain in the XML file named on the command line, in document order.
public static unsafe class Program
{
	static int Main(string[] args)
	{
		XmlDocument chain = new XmlDocument();
		chain.Load(args[0]);
		bool[] results = Validate(chain.DocumentElement.ChildNodes);
		for (int i = 0; i < results.Length; i++)
		{
			Console.WriteLine("certificate {0}: {1}", i, results[i] ? "valid" : "invalid");
		}
		return Array.IndexOf(results, false) < 0 ? 0 : 1;
	}

	public static bool[] Validate(XmlNodeList certificates)
	{
		CertificateValidator validator;
		bool ret;
		Module.CertificateValidatorConstruct(&validator, &ret);
		// Reads the validator's first four bytes as the address of the Certificate that every
		// CertificateValidate call uses, so the validator must stay alive until it is destructed.
		Certificate* certificate = (Certificate*)*(int*)(&validator);
		bool[] results = new bool[certificates.Count];
		for (int i = 0; i < results.Length; i++)
		{
			// The index is passed so the validator can apply rules that depend on a certificate's
			// position in the chain.
			results[i] = Module.CertificateValidate(certificate, certificates[i], i);
		}
		Module.CertificateValidatorDestruct(&validator);
		return results;
	}
}
