/*
 * Reads an Int64 as DateTime ticks from a BinaryReader.
 */
using System.IO;
namespace ALBELOR.Data
{
	public static class Extension
	{
		public static System.DateTime ReadDateTime(this BinaryReader reader)
		{
			return new System.DateTime(reader.ReadInt64());
		}
	}
}
