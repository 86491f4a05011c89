// Stand-in for the Modest framework's Modest.CommandLine namespace, written from what mcma calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Modest.Modularity;
using Modest.ModelChecking;

namespace Modest.CommandLine
{
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ParameterAttribute : Attribute
	{
		public ParameterAttribute(string name)
		{
			this.Name = name;
		}

		public string Name { get; private set; }
		public string Shortcut { get; set; }
		public string Placeholder { get; set; }
		public bool AllowMultipleValues { get; set; }
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class InputToolchainAttribute : Attribute
	{
	}

	public sealed class CommandLineParser
	{
		private readonly PropertyInfo[] properties;

		public CommandLineParser(Type type)
		{
			this.properties = type.GetProperties().Where(property => property.IsDefined(typeof(ParameterAttribute))).ToArray();
		}

		public void Parse(object target, string[] args)
		{
			var values = new Dictionary<PropertyInfo, List<string>>();
			for (int i = 0; i < args.Length; i++) {
				PropertyInfo property = this.Find(args[i]);
				var parameter = property.GetCustomAttribute<ParameterAttribute>();
				if (property.PropertyType == typeof(bool)) {
					property.SetValue(target, true);
					continue;
				}
				if (parameter.Name != null && ++i == args.Length) throw new ParsingException("Option \"" + args[i - 1] + "\" requires a value.");
				if (parameter.Name == null || parameter.AllowMultipleValues) {
					if (!values.ContainsKey(property)) values[property] = new List<string>();
					values[property].Add(args[i]);
				}
				else if (property.IsDefined(typeof(InputToolchainAttribute))) {
					property.SetValue(target, ParseInputToolchain(args[i]));
				}
				else {
					property.SetValue(target, args[i]);
				}
			}
			foreach (var value in values) {
				value.Key.SetValue(target, value.Value.ToArray());
			}
		}

		private PropertyInfo Find(string argument)
		{
			Func<ParameterAttribute, bool> matches = parameter => parameter.Name == null;
			if (argument.StartsWith("--")) {
				matches = parameter => parameter.Name == argument.Substring(2);
			}
			else if (argument.StartsWith("-") && argument.Length > 1) {
				matches = parameter => parameter.Shortcut == argument.Substring(1);
			}
			PropertyInfo property = this.properties.FirstOrDefault(candidate => matches(candidate.GetCustomAttribute<ParameterAttribute>()));
			if (property == null) throw new ParsingException("Unknown option \"" + argument + "\".");
			return property;
		}

		private static Guid ParseInputToolchain(string value)
		{
			Guid id;
			if (Guid.TryParse(value, out id)) return id;
			id = Components.Instance.GetId(value);
			if (!(Components.Instance.Get(id) is IInputToolchain)) throw new ParsingException("Unknown input formalism \"" + value + "\".");
			return id;
		}

		public void PrintUsageInformation()
		{
			PropertyInfo files = this.properties.First(property => property.GetCustomAttribute<ParameterAttribute>().Name == null);
			Console.WriteLine("Usage: {0} [options] <{1}>", CommandLineHelper.ExecutableName, files.GetCustomAttribute<ParameterAttribute>().Placeholder);
			foreach (var category in this.properties.Except(new[] { files }).GroupBy(property => property.GetCustomAttribute<CategoryAttribute>().Category)) {
				Console.WriteLine();
				Console.WriteLine("{0}:", category.Key == "" ? "Options" : category.Key);
				foreach (PropertyInfo property in category) {
					var parameter = property.GetCustomAttribute<ParameterAttribute>();
					string option = (parameter.Shortcut == null ? "    --" : "-" + parameter.Shortcut + ", --") + parameter.Name;
					if (property.PropertyType != typeof(bool)) option += " <" + (parameter.Placeholder ?? "value") + ">";
					Console.WriteLine("  {0,-34} {1}", option, property.GetCustomAttribute<DescriptionAttribute>().Description);
				}
			}
		}

		public sealed class ParsingException : Exception
		{
			public ParsingException(string message)
				: base(message)
			{
			}
		}
	}

	public static class CommandLineHelper
	{
		public static string ExecutableName
		{
			get { return Assembly.GetEntryAssembly().GetName().Name; }
		}

		private static void Report(string message, string document)
		{
			ConsoleOutputHandler.Instance.Add(new Error(String.Empty, message, Severity.Error, new DocumentLocation(document), Guid.Empty));
		}

		private static bool HasFiles(string[] files)
		{
			if (files == null || files.Length == 0) {
				Report("No input file specified.", ExecutableName);
				return false;
			}
			return true;
		}

		public static IInputToolchain SelectInputToolchain(string[] files)
		{
			if (!HasFiles(files)) return null;
			string extension = Path.GetExtension(files[0]);
			IInputToolchain toolchain = Components.Instance.All.OfType<IInputToolchain>().FirstOrDefault(candidate => candidate.FileExtensions.Contains(extension));
			if (toolchain == null) Report("No input formalism reads \"" + extension + "\" files, use --input.", files[0]);
			return toolchain;
		}

		public static void BindToConsole(OperationState operationState)
		{
			long lastUpdate = 0;
			operationState.Changed += (sender, e) => {
				long now = Environment.TickCount64;
				if (operationState.IsCompleted || now - lastUpdate >= operationState.UpdateInterval) {
					lastUpdate = now;
					Console.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0,3:0}% {1}", operationState.Progress * 100, operationState.Status));
				}
			};
		}

		public static void UsingInputStreams(string[] files, Action<Stream[]> action)
		{
			if (!HasFiles(files)) return;
			var streams = new List<Stream>();
			try {
				foreach (string file in files) {
					try {
						streams.Add(File.OpenRead(file));
					}
					catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
						Report("Cannot read file: " + e.Message, file);
						return;
					}
				}
				action(streams.ToArray());
			}
			finally {
				streams.ForEach(stream => stream.Dispose());
			}
		}

		public static Stream OpenOutputStream(string file, bool promptOverwrite)
		{
			if (promptOverwrite && File.Exists(file)) {
				Console.Write("File \"{0}\" already exists. Overwrite? (y/n) ", file);
				if (!String.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase)) return null;
			}
			try {
				return new FileStream(file, FileMode.Create, FileAccess.Write);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				Report("Cannot write file: " + e.Message, file);
				return null;
			}
		}

		public static bool CanWriteFile(string file)
		{
			try {
				if (!File.Exists(file)) return Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(file)));
				new FileStream(file, FileMode.Open, FileAccess.Write).Dispose();
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return false;
			}
		}

		public static bool CanReadFile(string file)
		{
			try {
				File.OpenRead(file).Dispose();
				return true;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return false;
			}
		}
	}

	public sealed class ConsoleOutputHandler : IErrorHandler
	{
		public static readonly ConsoleOutputHandler Instance = new ConsoleOutputHandler();

		public void Add(Error error)
		{
			Console.Error.WriteLine("{0}: {1}: {2}", error.Location, error.Severity.ToString().ToLowerInvariant(), error.Message);
		}

		public void WriteResults(IAnalysisResults results)
		{
			Console.WriteLine(results);
		}
	}
}
