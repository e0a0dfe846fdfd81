// A stand-in for the external QuEnc encoder, which can't be had here; it encodes nothing. It reads the
// AviSynth script named by -i, and the -cmatrix file (128 bytes) where there is one, and writes to the
// -o file the options it got and then the script's text.
using System;
using System.IO;

class QuEnc
{
	static int Main(string[] args)
	{
		try
		{
			int input = Array.IndexOf(args, "-i"), output = Array.IndexOf(args, "-o"), matrix = Array.IndexOf(args, "-cmatrix");
			if (input < 0 || output < 0)
				throw new ArgumentException("-i and -o are needed");
			string script = File.ReadAllText(args[input + 1]);
			if (matrix >= 0 && File.ReadAllBytes(args[matrix + 1]).Length != 128)
				throw new InvalidDataException(args[matrix + 1] + " does not hold 128 bytes");
			File.WriteAllText(args[output + 1], String.Join(" ", args) + Environment.NewLine + script);
			return 0;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine("QuEnc: " + ex.Message);
			return 1;
		}
	}
}
