using System;

namespace Ixnevia.Client
{
	// Token: 0x02000002 RID: 2
	internal class VersionNumber
	{
		// Token: 0x04000002 RID: 2
		public const string VERSION_MAJ = "0";

		// Token: 0x04000003 RID: 3
		public const string VERSION_MIN = "300";

		// Token: 0x04000004 RID: 4
		public const string VERSION_REL = "0";

		// Token: 0x04000005 RID: 5
		public const string VERSION_BLD = "11";

		// Token: 0x04000006 RID: 6
		public const string VERSION_NUMBER = "0.300.0.11";

		// Token: 0x04000007 RID: 7
		public const string VERSION_NUMBER_SHORT = "0.300.0";

		// Token: 0x04000008 RID: 8
		public const string COMPANY_NAME = "Ixnevia LTD";

		// Token: 0x04000009 RID: 9
		public const string COPYRIGHT = "Copyright Ixnevia © 2026";

		// Token: 0x0400000A RID: 10
		public const string PRODUCT_NAME = "Ixnevia";

		// Token: 0x0400000B RID: 11
		public const string ASSEMBLY_CONFIGURATION = "Release";

		// Token: 0x0400000C RID: 12
		public static readonly Version Version = new Version("0.300.0.11");
	}
}
