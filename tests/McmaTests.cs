/*
 * Runs the built mcma.dll through dotnet as a child process in a temporary folder, writes its
 * standard input and captures standard output and error, then checks the messages and the IMCA
 * file it writes. xUnit creates a new instance for each test, so the constructor writes fresh
 * model files into a new folder every time and Dispose deletes that folder. Most tests export with
 * -X -O out.imca and compare the file with Example, or assert that no file was written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public sealed class McmaTests : IDisposable
{
	/// <summary>
	/// Two modules share the send action, and sender also has a Markovian "&lt;&gt;" command with
	/// rate 2; this text plus the delivered property produces Example.
	/// </summary>
	private const string Modules = "// comment\nmodule sender\n  s : [0..1] init 0;\n  [send] s=0 -> (s'=1);\n  <> s=1 -> 2 : (s'=0);\nendmodule\n"
		+ "module channel\n  c : [0..2] init 0;\n  [send] c=0 -> 0.9 : (c'=1) + 0.1 : (c'=2);\n  [] c=2 -> (c'=0);\nendmodule\n";
	/// <summary>
	/// Traced from Modules: s0 is s=0,c=0; send leads to s1 (s=1,c=1) with 0.9 or s2 (s=1,c=2) with
	/// 0.1. The goals s1 and s3 are the states with c=1. s2 lists only its tau step, yet s4
	/// (s=0,c=2), the target of its Markovian step, is still numbered and listed.
	/// </summary>
	private const string Example = "#INITIALS\ns0\n#GOALS\ns1\ns3\n#TRANSITIONS\ns0 send\n* s1 0.9\n* s2 0.1\ns1 !\n* s3 2\ns2 tau\n* s5 1\ns4 tau\n* s0 1\ns5 !\n* s0 2\n";

	/// <summary>
	/// Every relative path given to mcma resolves here, because Start uses this folder as the
	/// working directory.
	/// </summary>
	private readonly string folder = Directory.CreateTempSubdirectory("mcma").FullName;

	public McmaTests()
	{
		this.Write("modules.gc", Modules);
		this.Write("model.gc", Modules + "\"delivered\": Pmax=? [F c=1];\n");
		this.Write("model.txt", Modules + "\"delivered\": Pmax=? [F c=1];\n");
		// The first property uses G and the second uses time, so mcma warns about both and keeps
		// neither.
		this.Write("skipped.gc", "\"safe\": Pmin=? [G s=0];\n\"timed\": Pmax=? [F c=1 & time < 3];\n");
		// Only the first property survives in export mode, and a warning names the second.
		this.Write("delivered.gc", "\"delivered\": Pmax=? [F c=1];\n\"again\": Pmax=? [F s=1];\n");
	}

	public void Dispose()
	{
		Directory.Delete(this.folder, true);
	}

	private void Write(string name, string text)
	{
		File.WriteAllText(Path.Combine(this.folder, name), text);
	}

	private string Read(string name)
	{
		string path = Path.Combine(this.folder, name);
		return File.Exists(path) ? File.ReadAllText(path) : null;
	}

	private Process Start(params string[] args)
	{
		var start = new ProcessStartInfo("dotnet") { WorkingDirectory = this.folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mcma.dll"));
		foreach (string arg in args) {
			start.ArgumentList.Add(arg);
		}
		return Process.Start(start);
	}

	/// <summary>
	/// Standard error is read asynchronously while standard output is read to the end, so neither
	/// pipe can fill up and block the child. Closing standard input means any prompt reads end of
	/// input.
	/// </summary>
	private (string Output, string Errors) Run(string input, params string[] args)
	{
		using (Process process = this.Start(args)) {
			process.StandardInput.Write(input);
			process.StandardInput.Close();
			Task<string> errors = process.StandardError.ReadToEndAsync();
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (output, errors.Result);
		}
	}

	[Fact]
	public void HelpListsEveryOptionByCategory()
	{
		string help = this.Run("", "--help").Output;
		Assert.Contains("Usage: mcma [options] <files>", help);
		Assert.Contains("Export mode:\n  -X, --export", help);
		Assert.Contains("  -O, --output <file>                Specifies the file to write the generated IMCA state space to.", help);
		Assert.Contains("      --open-system ", help);
		Assert.Contains("Analysis mode:\n  -E, --experiment <constants>", help);
		// -? must give exactly the same text as --help.
		Assert.Equal(help, this.Run("", "-?").Output);
	}

	/// <summary>
	/// Each case gives the expected start of standard error; StartsWith accepts any text that
	/// follows.
	/// </summary>
	[Theory]
	[InlineData("Unknown option \"-Z\".\nUse mcma --help to show usage information.\n", "-Z")]
	[InlineData("Option \"-O\" requires a value.\nUse mcma --help to show usage information.\n", "model.gc", "-X", "-O")]
	[InlineData("Unknown input formalism \"xyz\".\nUse mcma --help to show usage information.\n", "--input", "xyz", "model.gc")]
	[InlineData("An output file cannot be specified in analysis mode.\nUse mcma --help to show usage information.\n", "-O", "out.imca", "model.gc")]
	[InlineData("An output model file must be specified in export mode.\n", "-X", "model.gc")]
	[InlineData("Experiments cannot be specified in export mode.\n", "-X", "-O", "out.imca", "-E", "N=3", "model.gc")]
	[InlineData("Open systems cannot be analysed, only valid in export mode.\n", "--open-system", "model.gc")]
	[InlineData("Files cannot be overwritten in analysis mode.\n", "-Y", "model.gc")]
	[InlineData("File \"x.gc\" not found.\n", "x.gc")]
	[InlineData("mcma: error: No input file specified.\n", "-X", "-O", "out.imca")]
	[InlineData("model.txt: error: No input formalism reads \".txt\" files, use --input.\n", "-X", "-O", "out.imca", "model.txt")]
	[InlineData("Error: Could not load component, check your mcma installation.\n       Missing component is 11111111-2222-3333-4444-555555555555.\n", "--input", "11111111-2222-3333-4444-555555555555", "model.gc")]
	[InlineData("model.gc: error: Analysis mode is not implemented.\n", "model.gc")]
	[InlineData("skipped.gc:1:1: warning: Skipping unsupported property \"safe\".\nskipped.gc:2:26: warning: Unsupported use of global time, skipping property \"timed\".\nmodules.gc: error: No property to check.\n", "-X", "-O", "out.imca", "modules.gc", "skipped.gc")]
	public void RefusedRunsSayWhyAndWriteNothing(string errors, params string[] args)
	{
		var result = this.Run("", args);
		Assert.StartsWith(errors, result.Errors);
		// Cases without -O also pass this check, because out.imca never exists beforehand in a
		// fresh folder.
		Assert.Null(this.Read("out.imca"));
	}

	[Fact]
	public void ExportWritesTheExampleStateSpaceAndReportsProgress()
	{
		// The progress report on standard output must end with the completed line.
		Assert.EndsWith("100% Done.\n", this.Run("", "model.gc", "-X", "-O", "out.imca").Output);
		Assert.Equal(Example, this.Read("out.imca"));
	}

	[Fact]
	public void OpenSystemKeepsMarkovianTransitionsBesideInteractiveOnes()
	{
		this.Run("", "model.gc", "-X", "-O", "out.imca", "--open-system");
		// Compared with Example, only s2 gains its Markovian step to s4 with rate 2 next to its
		// tau step.
		Assert.Equal(Example.Replace("* s5 1\n", "* s5 1\ns2 !\n* s4 2\n"), this.Read("out.imca"));
	}

	[Fact]
	public void InputFormalismCanBeNamedAndModelsSpanFiles()
	{
		// Naming the formalism lets the .gc reader accept a .txt file that would otherwise be
		// refused.
		this.Run("", "--input", "gc", "model.txt", "-X", "-O", "out.imca");
		Assert.Equal(Example, this.Read("out.imca"));
		// Modules, the skipped properties and two more properties are spread over three files, yet
		// the result equals the single-file export.
		string errors = this.Run("", "-X", "-O", "two.imca", "modules.gc", "skipped.gc", "delivered.gc").Errors;
		Assert.Equal(Example, this.Read("two.imca"));
		Assert.EndsWith("delivered.gc:2:1: warning: Can only handle a single property at a time in export mode, skipping property \"again\".\n", errors);
	}

	[Theory]
	[InlineData("--export")]
	[InlineData("-F")]
	public void SynchronisationCombinesEnabledCommandsWithAndWithoutFlattening(string option)
	{
		// Module a has two go commands that are both enabled at x=0, and each combines with module
		// c's single go command. The expected file therefore has two go transitions from s0. The
		// unweighted branch x'=2 takes the remaining 0.5.
		this.Write("sync.gc", "module a\n  x : [0..2] init 0;\n  b : bool init false;\n  [go] x=0 -> 0.5 : (x'=1) + (x'=2);\n  [go] x=0 -> (b'=true);\n"
			+ "  <> x>0 & !b -> 1 : (b'=true) + 3 : (x'=0);\nendmodule\nmodule c\n  y : [0..1] init 0;\n  [go] y=0 -> (y'=1);\nendmodule\n\"p\": Pmin=? [F b];\n");
		// The expected output is the same with or without -F.
		this.Run("", "sync.gc", "-X", "-O", "out.imca", option);
		Assert.Equal("#INITIALS\ns0\n#GOALS\ns3\ns4\ns6\n#TRANSITIONS\ns0 go\n* s1 0.5\n* s2 0.5\ns0 go\n* s3 1\ns1 !\n* s4 1\n* s5 3\ns2 !\n* s6 1\n* s5 3\n", this.Read("out.imca"));
	}

	[Theory]
	[InlineData("  [] x<2 -> (x'=x+1)\nendmodule\n", "bad.gc:4:1: error: Syntax error at \"endmodule\", expected \";\".\n")]
	[InlineData("  [] y<2 -> (x'=x+1);\nendmodule\n", "bad.gc:3:6: error: Unknown variable \"y\".\n")]
	[InlineData("  [] true -> (x'=x+1);\nendmodule\n\"p\": Pmax=? [F x=2];\n", "bad.gc:3:15: error: Value 3 is outside the range of variable \"x\".\n")]
	public void ModelErrorsAreReportedAtTheirLocation(string commands, string error)
	{
		// In the third case, x reaches 2, and the update x+1 gives 3; the error points at that
		// update, at column 15.
		this.Write("bad.gc", "module m\n  x : [0..2] init 0;\n" + commands);
		Assert.Equal(error, this.Run("", "bad.gc", "-X", "-O", "out.imca").Errors);
		Assert.Null(this.Read("out.imca"));
	}

	[Fact]
	public void AnExistingOutputFileIsOverwrittenOnlyWhenConfirmed()
	{
		this.Write("out.imca", "old");
		// Answering n keeps the old contents, and the prompt goes to standard output.
		Assert.Contains("Overwrite? (y/n)", this.Run("n\n", "model.gc", "-X", "-O", "out.imca").Output);
		Assert.Equal("old", this.Read("out.imca"));
		this.Run("y\n", "model.gc", "-X", "-O", "out.imca");
		Assert.Equal(Example, this.Read("out.imca"));
		this.Write("out.imca", "old");
		// -Y overwrites without asking, even though standard input is empty.
		this.Run("", "model.gc", "-X", "-O", "out.imca", "-Y");
		Assert.Equal(Example, this.Read("out.imca"));
	}

	[Fact]
	public void InterruptCancelsExplorationWithoutWritingTheFile()
	{
		// The counter has far more states than exploration can finish before the interrupt
		// arrives.
		this.Write("big.gc", "module m\n  x : [0..100000000] init 0;\n  [] x<100000000 -> (x'=x+1);\nendmodule\n\"p\": Pmax=? [F x=0];\n");
		using (Process process = this.Start("big.gc", "-X", "-O", "out.imca")) {
			// The test waits for this status line so that SIGINT lands during exploration rather
			// than during parsing.
			while (!process.StandardOutput.ReadLine().Contains("Exploring state space")) {
			}
			Process.Start("kill", "-INT " + process.Id).WaitForExit();
			Assert.True(process.WaitForExit(20000));
			// Interrupted runs must exit with 0 within 20 seconds and leave no output file.
			Assert.Equal(0, process.ExitCode);
		}
		Assert.Null(this.Read("out.imca"));
	}
}
