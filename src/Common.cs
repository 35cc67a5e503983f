/*
 * Per-type constants named as null markers: zero for each numeric type and DateTime.MinValue for
 * dates, plus DateTimeMin and DateTimeMax bounds of 1 Jan 1900 and 1 Jan 9999.
 */
using System;

namespace ALBELOR.Data;
public class Common
{
	public const int IntNull = 0;
	public static readonly decimal MoneyNull = 0;
	public static readonly decimal DecimalNull = 0;
	public const byte ByteNull = 0;
	public const short ShortNull = 0;
	public static readonly DateTime DateTimeNull = DateTime.MinValue;
	public static readonly DateTime DateTimeMax = new DateTime(9999,1,1);
	public static readonly DateTime DateTimeMin = new DateTime(1900,1,1);
	public const float FloatNull = 0;
	public const double DoubleNull = 0;
}
