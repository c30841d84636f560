/*
 * These tests build small FUK archives in memory, write them to a temporary folder, run the
 * program's entry point with the console redirected, and then check either the extracted files or
 * the error text. Fuk lays out the header, entry records, name block and 16-byte-aligned data in
 * the same order the reader expects. The per-instance folder, the console writers and the current
 * directory are all shared state, and each is restored or deleted after use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace FukUnpacker.Tests
{
	// runs the program's own Main; Console is shared, so all tests stay in this class
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// xUnit creates one instance per test, so each test gets its own fresh folder, which
		/// Dispose removes recursively.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("fuk").FullName;

		static readonly byte[] A = { 1, 2, 0, 3 };
		/// <summary>
		/// B is 37 bytes long, so the file after it needs padding to reach the next 16-byte
		/// boundary.
		/// </summary>
		static readonly byte[] B = Enumerable.Range(0, 37).Select(i => (byte)i).ToArray();
		static readonly byte[] C = { 0, 255, 0 };

		// a.bin, dir/b.bin, dir/sub/c.bin
		static readonly (int Next, int Child, int Parent, string Name, byte[] Data)[] Tree =
		{
			(1, -1, -1, "a.bin", A),
			(-1, 2, -1, "dir", null),
			(3, -1, 1, "b.bin", B),
			(-1, 4, 1, "sub", null),
			(-1, -1, 3, "c.bin", C),
		};

		public void Dispose()
		{
			Directory.Delete(this.dir, true);
		}

		// writes an archive in the layout FukUnpacker.ReadFuk reads
		static byte[] Fuk(uint version, params (int Next, int Child, int Parent, string Name, byte[] Data)[] entries)
		{
			// Version 0x20 selects the PR3 layout, which has two extra header words and an offset
			// table; every other version is written in the P4 layout.
			bool pr3 = version == 0x20;
			int fileCount = entries.Count(e => e.Data != null);
			byte[] names = Encoding.ASCII.GetBytes(string.Concat(entries.Select(e => e.Name + "\0")));

			int[] offsets = new int[entries.Length];
			// Each entry takes 28 bytes. For Tree in P4 the data starts after 16 + 140 + 26 name
			// bytes = 182; in PR3 it starts after 24 + 140 + 12 + 26 = 202.
			int pos = (pr3 ? 24 : 16) + entries.Length * 28 + (pr3 ? fileCount * 4 : 0) + names.Length;
			for (int i = 0; i < entries.Length; i++)
			{
				if (entries[i].Data == null)
					continue;
				// This rounds up to a multiple of 16. In P4, A lands at 192, B at 208 and C at
				// 256.
				pos = (pos + 15) & ~15;
				offsets[i] = pos;
				pos += entries[i].Data.Length;
			}

			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(0x12345678u);
			bw.Write(version);
			bw.Write(entries.Length);
			if (pr3)
				bw.Write(fileCount);
			bw.Write(names.Length);
			if (pr3)
				bw.Write(0u);

			int nameOffset = 0;
			foreach (var e in entries)
			{
				bw.Write(e.Next);
				bw.Write(e.Child);
				bw.Write(e.Parent);
				bw.Write(nameOffset);
				nameOffset += e.Name.Length + 1;
			}
			for (int i = 0; i < entries.Length; i++)
			{
				int length = entries[i].Data?.Length ?? 0;
				bw.Write(length);
				bw.Write(length);
				// PR3 stores only 1 for a file or 0 for a folder here, and the real offset goes in
				// the table below.
				bw.Write(pr3 ? Math.Sign(offsets[i]) : offsets[i]);
			}
			if (pr3)
			{
				// Folders keep offset 0, so only file offsets remain, in entry order. Alignment
				// makes the shift right by 4 lossless.
				foreach (int offset in offsets.Where(o => o != 0))
					bw.Write(offset >> 4);
			}
			bw.Write(names);
			for (int i = 0; i < entries.Length; i++)
			{
				if (entries[i].Data == null)
					continue;
				// Moving the position past the end of a MemoryStream and then writing fills the
				// gap with zero bytes.
				ms.Position = offsets[i];
				bw.Write(entries[i].Data);
			}
			return ms.ToArray();
		}

		static (string Out, string Err) Run(params string[] args)
		{
			StringWriter output = new StringWriter();
			StringWriter error = new StringWriter();
			TextWriter oldOut = Console.Out;
			TextWriter oldError = Console.Error;
			Console.SetOut(output);
			Console.SetError(error);
			try
			{
				// The finally block restores the console even if Main throws, which Invoke wraps
				// in TargetInvocationException.
				Assembly.Load("FukUnpacker").EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(oldOut);
				Console.SetError(oldError);
			}
			return (output.ToString(), error.ToString());
		}

		string Archive(string name, byte[] data)
		{
			string path = Path.Combine(this.dir, name);
			File.WriteAllBytes(path, data);
			return path;
		}

		static void AssertTree(string root)
		{
			Assert.Equal(A, File.ReadAllBytes(Path.Combine(root, "a.bin")));
			Assert.Equal(B, File.ReadAllBytes(Path.Combine(root, "dir", "b.bin")));
			Assert.Equal(C, File.ReadAllBytes(Path.Combine(root, "dir", "sub", "c.bin")));
		}

		[Fact]
		public void NoArgumentsPrintsUsage()
		{
			Assert.Contains("Usage:", Run().Out);
		}

		[Fact]
		public void UnpacksP4IntoGivenFolder()
		{
			string output = Path.Combine(this.dir, "out");
			var result = Run(this.Archive("p4.fuk", Fuk(0, Tree)), output);

			Assert.Contains("Extraction successful.", result.Out);
			AssertTree(output);
		}

		[Fact]
		public void UnpacksPR3IntoFolderNamedAfterArchive()
		{
			string archive = this.Archive("pr3.fuk", Fuk(0x20, Tree));
			string current = Environment.CurrentDirectory;
			// With no output argument, the result lands in a folder named after the archive in the
			// current directory. That directory is process-wide, so it is reset afterwards.
			Environment.CurrentDirectory = this.dir;
			try
			{
				Assert.Contains("Extraction successful.", Run(archive).Out);
			}
			finally
			{
				Environment.CurrentDirectory = current;
			}
			AssertTree(Path.Combine(this.dir, "pr3"));
		}

		[Fact]
		public void ReportsWhatWentWrong()
		{
			string output = Path.Combine(this.dir, "out");

			Assert.Contains("Input file does not exist!", Run(Path.Combine(this.dir, "none.fuk"), output).Err);

			byte[] bad = Fuk(0, Tree);
			// This breaks the first byte of the signature.
			bad[0] = 0;
			string error = Run(this.Archive("bad.fuk", bad), output).Err;
			Assert.Contains("Extraction failed!", error);
			Assert.Contains("Invalid file signature", error);

			byte[] unknown = Fuk(0, Tree);
			// Byte 4 is the low byte of the version field, so the version becomes 1.
			unknown[4] = 1;
			Assert.Contains("Unknown FUK file version: 1", Run(this.Archive("unknown.fuk", unknown), output).Err);

			Assert.Contains("FUK file is empty!", Run(this.Archive("empty.fuk", Fuk(0)), output).Err);

			// The name "../x" would resolve to one folder above "out", so it must be rejected
			// before any file is written there.
			error = Run(this.Archive("escape.fuk", Fuk(0, (-1, -1, -1, "../x", A))), output).Err;
			Assert.Contains("Entry name points outside the output folder", error);
			Assert.False(File.Exists(Path.Combine(this.dir, "x")));
		}
	}
}
