/*
 * Command-line entry point that resolves the input file and an output folder, checks that the
 * input exists, and creates the folder if it is missing. It then opens the input read-only and
 * passes it to ExtractFuk, printing any failure to the error stream and closing the stream in
 * every case.
 */
using System;
using System.IO;
using FukUnpacker.Properties;
using cope.Extensions;

namespace FukUnpacker
{
	class Program
	{
		static void Main(string[] args)
		{
			// show usage if less than 1 parameter
			if (args.Length < 1)
			{
				Console.WriteLine(Resources.Usage);
				return;
			}

			string inputPath = Path.GetFullPath(args[0]);
			string outputPath;

			if (args.Length > 1)
			{
				outputPath = Path.GetFullPath(args[1]);
			}
			else
			{
				// With no second argument, "data.fuk" extracts to a "data" folder in the current
				// directory.
				string fukName = Path.GetFileNameWithoutExtension(inputPath);
				outputPath = Path.Combine(Environment.CurrentDirectory, fukName);
			}

			if (!File.Exists(inputPath))
			{
				Console.Error.WriteLine("Input file does not exist!");
				return;
			}

			// A failure here is printed but does not stop the run; extraction still proceeds.
			if (!Directory.Exists(outputPath))
			{
				try
				{
					Directory.CreateDirectory(outputPath);
				}
				catch (Exception ex)
				{
					Console.WriteLine("Failed to create output folder: " + ex.Message);
				}
			}

			Stream fukFile = null;

			try
			{
				fukFile = File.Open(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception ex)
			{
				if (fukFile != null)
					fukFile.Close();

				Console.Error.WriteLine("Failed to open input file: " + ex.Message);
				return;
			}

			try
			{
				FukUnpacker.ExtractFuk(fukFile, outputPath);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Extraction failed!");
				Console.Error.WriteLines(ex.GetInfo());
				return;
			}
			finally
			{
				if (fukFile != null)
					fukFile.Close();
			}
			Console.WriteLine("Extraction successful.");
		}
	}
}
