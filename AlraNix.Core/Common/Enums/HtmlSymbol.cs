/*
 * Flags enum: members from Gt on are distinct bits combinable with OR; Lt is zero.
 */
using System;

namespace AlraNix.Common.Enums
{
	[Flags]
	public enum HtmlSymbol
	{
		Lt = 0x0,
		Gt = 0x1,
		Nbsp = 0x2,
		Amp = 0x4,
		Quot = 0x8,
		Charp8594 = 0x10,
		Charp171 = 0x20,
		Charp187 = 0x40,
		Charp43 = 0x80,
		Charp39 = 0x100
	}
}
