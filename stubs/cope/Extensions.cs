// stand-in for the cope library's extensions: only the members this program calls
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace cope.Extensions
{
	public static class Extensions
	{
		// reads bytes up to a terminating 0, one char per byte
		public static string ReadCString(this BinaryReader br)
		{
			StringBuilder sb = new StringBuilder();
			byte b;
			while ((b = br.ReadByte()) != 0)
				sb.Append((char)b);
			return sb.ToString();
		}

		public static int[] ReadInt32Array(this BinaryReader br, int count)
		{
			int[] values = new int[count];
			for (int i = 0; i < count; i++)
				values[i] = br.ReadInt32();
			return values;
		}

		// type and message of each exception in the chain, outermost first
		public static IEnumerable<string> GetInfo(this Exception ex)
		{
			for (; ex != null; ex = ex.InnerException)
				yield return ex.GetType().Name + ": " + ex.Message;
		}

		public static void WriteLines(this TextWriter writer, IEnumerable<string> lines)
		{
			foreach (string line in lines)
				writer.WriteLine(line);
		}
	}
}
