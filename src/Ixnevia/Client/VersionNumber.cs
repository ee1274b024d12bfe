/*
 * Holds the version parts as string constants plus a parsed Version. The full and short strings
 * and the Version literal repeat those parts, so changing one part means editing every copy.
 */
using System;

namespace Ixnevia.Client
{
	internal class VersionNumber
	{
		public const string VERSION_MAJ = "0";

		public const string VERSION_MIN = "300";

		public const string VERSION_REL = "0";

		public const string VERSION_BLD = "11";

		public const string VERSION_NUMBER = "0.300.0.11";

		public const string VERSION_NUMBER_SHORT = "0.300.0";

		public const string COMPANY_NAME = "Ixnevia LTD";

		public const string COPYRIGHT = "Copyright Ixnevia © 2026";

		public const string PRODUCT_NAME = "Ixnevia";

		public const string ASSEMBLY_CONFIGURATION = "Release";

		public static readonly Version Version = new Version("0.300.0.11");
	}
}
