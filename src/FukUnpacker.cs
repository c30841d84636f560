/*
 * Reads an archive stream that starts with a fixed signature and one of two accepted version
 * values, then writes its contents as folders and files under an output directory. ReadFuk reads
 * the header and the entry, file and string tables strictly in file order. ConstructEntries joins
 * those tables into a flat array of entries linked to one another by index, and ReadData then
 * seeks to each file's bytes. ExtractFuk starts from every entry without a parent, and Extract
 * walks child and next links recursively. GetEntryPath resolves each path and rejects any that
 * lands outside the output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using cope.Extensions;

namespace FukUnpacker
{
	static class FukUnpacker
	{
		const uint FUK_ID = 0x12345678;

		const uint VERSION_PR3 = 0x20;
		const uint VERSION_P4 = 0;

		/// <summary>
		/// Each entry takes four ints in entryData (next, child, parent, name offset) and three in
		/// fileData (two lengths, offset), so entry 2 uses entryData[8..11] and fileData[6..8];
		/// every name offset must be a key made by CreateStringLookup, or the lookup throws.
		/// </summary>
		static FukEntry[] ConstructEntries(int[] entryData, int[] fileData, int[] fileOffsets, IDictionary<int, string> stringLookup)
		{
			// partition entries
			int entryCount = entryData.Length / 4;
			FukEntry[] entries = new FukEntry[entryCount];

			int fileOffsetIndex = 0;

			// parse entries
			for (int i = 0; i < entryCount; i++)
			{
				int entryIndex = i * 4;
				int fileIndex = i * 3;

				// grab entry data
				FukEntry entry = new FukEntry()
				{
					Next = entryData[entryIndex + 0],
					Child = entryData[entryIndex + 1],
					Parent = entryData[entryIndex + 2],
					FileLength1 = fileData[fileIndex + 0],
					FileLength2 = fileData[fileIndex + 1],
				};

				int entryNameOffset = entryData[entryIndex + 3];
				entry.Name = stringLookup[entryNameOffset];
				entry.FileOffset = fileData[fileIndex + 2];

				// get offset if PR3 file
				if (fileOffsets != null)
				{
					// In PR3 files a nonzero offset only marks the entry as a file: the real
					// offset is the next unused fileOffsets value times 16, so 0x20 becomes 0x200;
					// zero-offset entries consume no slot, and the number of marked entries must
					// not exceed fileCount.
					if (entry.FileOffset != 0)
					{
						entry.FileOffset = fileOffsets[fileOffsetIndex] << 4;
						fileOffsetIndex++;
					}
				}

				// save entry
				entries[i] = entry;
			}

			return entries;
		}

		/// <summary>
		/// Keys each string by where it starts in the blob, counting its characters plus one
		/// terminator, so "ab" then "cde" get keys 0 and 3; the capacity is only a size guess.
		/// </summary>
		static Dictionary<int, string> CreateStringLookup(BinaryReader br, int stringBlobLength)
		{
			int stringBlobPosition = 0; // track current position

			// create string blob reader
			Dictionary<int, string> stringLookup = new Dictionary<int, string>(stringBlobLength / 6); // 5 chars + 1 null char

			while (stringBlobPosition < stringBlobLength)
			{
				string str = br.ReadCString();
				stringLookup.Add(stringBlobPosition, str);
				stringBlobPosition += str.Length + 1; // for null
			}

			return stringLookup;
		}

		/// <summary>
		/// Must run after the tables and string blob are read, since it moves the stream position;
		/// it reads the larger of the two stored lengths.
		/// </summary>
		static void ReadData(IEnumerable<FukEntry> entries, BinaryReader br)
		{
			foreach (FukEntry entry in entries)
			{
				if (!entry.IsFile)
					continue;

				br.BaseStream.Position = entry.FileOffset;
				entry.FileData = br.ReadBytes(Math.Max(entry.FileLength1, entry.FileLength2));
			}
		}

		/// <summary>
		/// The read order mirrors the header layout: signature, version, entry count, a file count
		/// and a reserved word only for PR3, and the string blob length, followed by the tables.
		/// </summary>
		static FukEntry[] ReadFuk(Stream str)
		{
			BinaryReader br = new BinaryReader(str);
			uint id = br.ReadUInt32();

			if (id != FUK_ID)
				throw new Exception("Invalid file signature: " + id.ToString("X8"));

			uint fileVersion = br.ReadUInt32();

			switch (fileVersion)
			{
				case VERSION_P4:
				case VERSION_PR3:
					bool isPR3 = fileVersion == VERSION_PR3;

					int entryCount = br.ReadInt32();
					int fileCount = 0;

					if (isPR3)
						fileCount = br.ReadInt32();

					// Since && binds tighter than ||, this rejects a nonpositive entry count in
					// either version, and a nonpositive file count only for PR3.
					if (entryCount <= 0 || isPR3 && fileCount <= 0)
						throw new Exception("FUK file is empty!");

					int stringBlobLength = br.ReadInt32();

					if (isPR3)
						br.ReadUInt32(); // reserved if PR3

					// read into arrays
					int[] entryData = br.ReadInt32Array(entryCount * 4);
					int[] fileData = br.ReadInt32Array(entryCount * 3);

					int[] fileOffsets = null;
					if (isPR3)
						fileOffsets = br.ReadInt32Array(fileCount);

					// create string lookup
					Dictionary<int, string> stringLookup = CreateStringLookup(br, stringBlobLength);

					// partition entries
					FukEntry[] entries = ConstructEntries(entryData, fileData, fileOffsets, stringLookup);

					// read files
					ReadData(entries, br);

					return entries;
			}

			// Reached only when the version matches neither case.
			throw new Exception("Unknown FUK file version: " + fileVersion);
		}

		public static void ExtractFuk(Stream str, string outputPath)
		{
			FukEntry[] entries;
			try
			{
				entries = ReadFuk(str);
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to read FUK file!", ex);
			}
			
			string fullOutputPath = Path.GetFullPath(outputPath);

			try
			{
				for (int i = 0; i < entries.Length; i++)
				{
					FukEntry entry = entries[i];

					// Entries with a parent are written when recursion reaches them from their
					// root.
					if (entry.HasParent)
						continue;

					Extract(entries, entry, fullOutputPath);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to write contents from FUK file to output path!", ex);
			}
		}

		/// <summary>
		/// A file entry is written to disk, while a directory is created and its first child is
		/// extracted inside it; in both cases the next sibling follows at the same base path, so
		/// recursion depth grows with chain length.
		/// </summary>
		static void Extract(FukEntry[] entries, FukEntry currentEntry, string outputPath)
		{
			string path = GetEntryPath(outputPath, currentEntry.Name);

			if (currentEntry.IsFile)
			{
				FileStream outputFile = null;

				try
				{
					// create file
					outputFile = File.Open(path, FileMode.Create, FileAccess.Write);

					// write to file
					outputFile.Write(currentEntry.FileData, 0, currentEntry.FileData.Length);

					// ensure EOF
					outputFile.Flush();
				}
				catch(Exception ex)
				{
					throw new Exception("Failed to write file!", ex);
				}
				finally
				{
					if (outputFile != null)
						outputFile.Close();
				}
			}
			else
			{
				// create directory
				Directory.CreateDirectory(path);
				
				// process child
				if (currentEntry.HasChild)
					Extract(entries, entries[currentEntry.Child], path);
			}

			if (currentEntry.HasNext)
				Extract(entries, entries[currentEntry.Next], outputPath);
		}

		/// <summary>
		/// Accepts the base itself or anything beneath it: for base C:\out, the name "..\x"
		/// resolves to C:\x, fails both tests and throws.
		/// </summary>
		static string GetEntryPath(string outputPath, string name)
		{
			string basePath = Path.GetFullPath(outputPath);
			string path = Path.GetFullPath(Path.Combine(basePath, name));
			string trimmedBase = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string prefix = trimmedBase + Path.DirectorySeparatorChar;

			if (!string.Equals(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), trimmedBase, StringComparison.OrdinalIgnoreCase)
				&& !path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				throw new Exception("Entry name points outside the output folder: " + name);

			return path;
		}

		class FukEntry
		{
			public int Next { get; set; }
			public int Child { get; set; }
			public int Parent { get; set; }
			public string Name { get; set; }

			/// <summary>
			/// A negative index means there is no link, and an entry whose offset is zero counts as
			/// a directory.
			/// </summary>
			public bool HasNext { get { return this.Next >= 0; } }
			public bool HasChild { get { return this.Child >= 0; } }
			public bool HasParent { get { return this.Parent >= 0; } }
			public bool IsFile { get { return this.FileOffset != 0; } }

			public int FileLength1 { get; set; }
			public int FileLength2 { get; set; }
			public int FileOffset { get; set; }
			public byte[] FileData { get; set; }
		}
	}
}
