/*
 * Command-line tool that loads a model through an input toolchain chosen from the file names or
 * from an explicit option. In export mode it runs a fixed chain of transformations, picks one
 * supported reachability property, explores the state space of the compiled network and writes a
 * text state-space file. That file has sections for the initial state, the goal states and the
 * transitions. In analysis mode it only reports an error. Progress and cancellation flow through
 * OperationState objects that are split into weighted sub-steps, and Ctrl+C cancels the shared
 * token. McmaParams holds the options and re-checks their combinations whenever a property
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Modest.Modularity;
using Modest.CommandLine;

using Modest.Expressions;
using Modest.Exploration.Compiled;
using Modest.Exploration;
using Modest.Automaton;
using Modest.ModelChecking;

namespace Modest.Executables.Mcma
{
	internal sealed class Program
	{
		/// <summary>
		/// Plugins are loaded first, then the arguments are parsed, and help stops the run before
		/// any model work starts. Around Run only MissingComponentException is caught and reported;
		/// any other exception propagates out of Main.
		/// </summary>
		static void Main(string[] args)
		{
			//Load plugins
			Components.Instance.LoadPlugin("Modest.Language.dll");
			Components.Instance.LoadPlugin("Modest.Automaton.dll");
			Components.Instance.LoadPlugin("Modest.GuardedCommands.dll");
			Components.Instance.LoadPlugin("Modest.Uppaal.dll");

			//Load components from this executable (analysis tools, ...)
			Components.Instance.LoadPlugin(typeof(Program).Assembly);

			var program = new Program();

			//Parse command line
			var commandLineParameters = new McmaParams();
			// Parse failures arrive as ParsingException and go to UsageError. Option-combination
			// messages recorded by McmaParams are not thrown here; Run checks the Error property
			// before doing anything else.
			CommandLineParser parser = new CommandLineParser(typeof(McmaParams));
			try {
				parser.Parse(commandLineParameters, args);

				if (commandLineParameters.ShowHelp) {
					parser.PrintUsageInformation();
					return;
				}
			}
			catch (CommandLineParser.ParsingException e) {
				UsageError(e.Message);
				return;
			}

			//Run
			try {
				program.Run(commandLineParameters);
			}
			catch (MissingComponentException e) {
				// The executable name without its extension is printed as the installation name,
				// followed by the id of the component that could not be loaded.
				Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
				Console.Error.WriteLine("       Missing component is {0}.", e.ComponentId.ToString());
			}
		}

		/// <summary>
		/// Calls to this method are compiled in only when the DEBUG symbol is defined.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		private static void DebugReadKey()
		{
			Console.WriteLine("Press any key to continue.");
			Console.ReadKey();
		}

		/// <summary>
		/// Writes the message and a hint about --help to standard error; both parse errors and
		/// validation errors use it.
		/// </summary>
		private static void UsageError(string message)
		{
			Console.Error.WriteLine(message);
			Console.Error.WriteLine("Use " + CommandLineHelper.ExecutableName + " --help to show usage information.");
		}

		/// <summary>
		/// Steps run in a fixed order: validate the options, choose the toolchain, wire up progress
		/// and cancellation, load the model, then export or analyse. Each failed step returns
		/// early, and results are printed only after the progress state has been marked completed.
		/// </summary>
		private void Run(McmaParams parameters)
		{
			IErrorHandler errors = ConsoleOutputHandler.Instance;

			if (!String.IsNullOrEmpty(parameters.Error)) {
				UsageError(parameters.Error);
				return;
			}

			//Select input toolchain
			IInputToolchain inputToolchain;
			// Guid.Empty means no input option was given, so the toolchain is chosen from the
			// input file names; otherwise the id must name a registered component and is cast to
			// IInputToolchain.
			if (parameters.InputFormalism == Guid.Empty) {
				inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
			}
			else {
				inputToolchain = (IInputToolchain)Components.Instance.GetRequired(parameters.InputFormalism);
			}
			if (inputToolchain == null) {
				return;
			}

			//Set up progress reporting and cancellation
			var cts = new CancellationTokenSource();
			// Setting e.Cancel keeps the process alive after Ctrl+C. Cancellation then travels
			// through the token, and ExploreStateSpace's OperationCanceledException is caught in
			// ExportModel, which returns false.
			Console.CancelKeyPress += (sender, e) => {
				cts.Cancel();
				e.Cancel = true;
			};
			var operationState = new OperationState(cts.Token, 500);
			operationState.Status = "Initialising...";
			// Two sub-operations: index 0 is model loading with weight 1, and index 1 is export
			// (weight 49) or analysis (weight 99).
			OperationState[] stepOperationState = operationState.Bind(new float[] { 1f, parameters.ExportMode ? 49f : 99f });
			CommandLineHelper.BindToConsole(operationState);

			//Load model
			IParameterObject inputParams = inputToolchain.GetDefaultInputParameters();
			IModel staModel = null;
			// staModel is assigned inside the callback, so it stays null if the load fails or the
			// callback never runs; the null check below handles both cases.
			CommandLineHelper.UsingInputStreams(parameters.InputFiles, streams => {
				staModel = inputToolchain.Load(inputParams, streams, parameters.InputFiles.Select(file => Path.GetFileName(file)), stepOperationState[0], errors);
			});
			if (staModel == null) {
				return;
			}

			//Export or analyse
			bool success;
			IAnalysisResults results = null;
			if (parameters.ExportMode) {
				success = this.ExportModel(staModel, parameters, stepOperationState[1], errors);
			}
			else {
				results = this.AnalyseModel(staModel, parameters, stepOperationState[1], errors);
				success = results != null;
			}

			// Progress is forced to 1 and "Done." shown only on success, but MarkCompleted runs in
			// both cases.
			if (success) {
				operationState.Progress = 1f;
				operationState.Status = "Done.";
			}
			operationState.MarkCompleted();

			if (results != null) {
				ConsoleOutputHandler.Instance.WriteResults(results);
			}
		}

		/// <summary>
		/// Adds an error located at the model's document and returns null, so Run sets success to
		/// false and prints no results.
		/// </summary>
		private IAnalysisResults AnalyseModel(IModel nstaModel, McmaParams parameters, OperationState operationState, IErrorHandler errors)
		{
			errors.Add(new Error(String.Empty, "Analysis mode is not implemented.", Severity.Error, new DocumentLocation(nstaModel.OriginalDocument), Guid.Empty));
			return null;
		}

		/// <summary>
		/// Splits progress into four steps with weights 1.5, 0.5, 94 and 4: transformation,
		/// property selection, exploration and file writing. Any failure returns false, and the
		/// finally block marks the whole operation completed on every path, exceptions included.
		/// </summary>
		private bool ExportModel(IModel model, McmaParams parameters, OperationState operationState, IErrorHandler errors)
		{
			OperationState[] steps = operationState.Bind(new float[] { 1.5f, 0.5f, 94f, 4f });
			try {
				//Transform the model
				var transformations = new TransformationGraph(new Guid[] {
					new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278"),
					new Guid("420D1820-C184-4B9C-AD1C-FE9345479D28"),
					new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"),
					parameters.FlattenModel ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty,
					new Guid("10D9051D-FA26-468F-B138-60F26C729037")
				});
				// The transformation ids are fixed; FlattenModel adds one more id, and otherwise
				// Guid.Empty takes its slot. Each transformation gets its default parameters
				// through this lookup by id.
				Func<Guid, IParameterObject> transformationParameters = transformations.GetDefaultParameters();
				IModel[] transformedModels = transformations.Execute(model, transformationParameters, steps[0], errors);
				if (transformedModels == null) {
					return false;
				}
				// The first transformed model is cast to NSHAModel; a result of any other type
				// throws InvalidCastException here.
				var nshaModel = (NSHAModel)transformedModels[0];

				//Select the property to check
				steps[1].Status = "Preprocessing properties...";
				// An empty property list fails early with the same error that is reported after
				// the loop when no property qualifies.
				if (nshaModel.AutomataNetwork.Properties.Length == 0) {
					errors.Add(new Error(String.Empty, "No property to check.", Severity.Error, new DocumentLocation(nshaModel.OriginalDocument), Guid.Empty));
					return false;
				}

				Expression goalExpression = null;
				// The first property that is a reachability query of type PMin or PMax with no
				// global-time reference becomes the goal. Example: for A (PMax using global time),
				// B (PMax) and C (PMin), A is warned about, B is chosen and C is skipped with the
				// single-property warning.
				foreach (Property property in nshaModel.AutomataNetwork.Properties) {
					ReachabilityProperty reachabilityProperty;
					if (!ReachabilityPropertyClassification.IsReachabilityProperty(property, out reachabilityProperty, null)) {
						errors.Add(new Error(String.Empty, "Skipping unsupported property \"" + property.Name + "\".", Severity.Warning, property.Location, Guid.Empty));
						continue;
					}
					// This check comes before the query-type check, so once a goal is chosen,
					// every later reachability property gets the single-property warning, whatever
					// its query type.
					if (goalExpression != null) {
						errors.Add(new Error(String.Empty, "Can only handle a single property at a time in export mode, skipping property \"" + property.Name + "\".", Severity.Warning, property.Location, Guid.Empty));
						continue;
					}

					var query = reachabilityProperty as ReachabilityQuery;
					if (query == null || (query.QueryType != ReachabilityQueryType.PMin && query.QueryType != ReachabilityQueryType.PMax)) {
						errors.Add(new Error(String.Empty, "Skipping unsupported property \"" + property.Name + "\".", Severity.Warning, property.Location, Guid.Empty));
						continue;
					}

					// Scans every descendant of the state formula for a reference to the global
					// time variable; only the first such reference is reported.
					VariableReference globalTimeReference = query.StateProperty.Descendants
						.OfType<VariableReference>()
						.FirstOrDefault(reference => reference.Variable == VariableSymbol.GlobalTime);
					if (globalTimeReference != null) {
						errors.Add(new Error(String.Empty, "Unsupported use of global time, skipping property \"" + property.Name + "\".", Severity.Warning, globalTimeReference.Location, Guid.Empty));
					}
					else {
						goalExpression = query.StateProperty;
					}
				}

				if (goalExpression == null) {
					errors.Add(new Error(String.Empty, "No property to check.", Severity.Error, new DocumentLocation(nshaModel.OriginalDocument), Guid.Empty));
					return false;
				}
				steps[1].Progress = 1f;
				steps[1].MarkCompleted();

				//Explore the state space
				Pair<StateSpace, Pair<double, JumpLabel>[]> exploration;
				try {
					// The goal is the only visible expression, so it has index 0, which
					// GetStateData evaluates for each state.
					exploration = ExploreStateSpace(nshaModel.AutomataNetwork, new Expression[] { goalExpression }, steps[2]);
				}
				catch (ErrorException e) {
					errors.Add(e.ToError(Guid.Empty));
					return false;
				}
				catch (OperationCanceledException) {
					return false;
				}

				// Only the first partition of the explored state space is written. transitionData
				// is indexed by the same transition indices as partition.Transitions.
				Partition partition = exploration.Item1[0];
				Pair<double, JumpLabel>[] transitionData = exploration.Item2;

				//Write the state space
				steps[3].Status = "Writing IMCA state space to file...";
				// The overwrite prompt is requested unless DoNotPromptOverwrite is set. A null
				// stream means no file was opened, and the export fails without writing anything.
				using (Stream stream = CommandLineHelper.OpenOutputStream(parameters.OutputFile, !parameters.DoNotPromptOverwrite)) {
					if (stream == null) {
						return false;
					}
					// UTF8Encoding(false) writes no byte-order mark, so the first bytes of the
					// file are the section header.
					using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
						// States are named "s" plus their index, and state 0 is written as the
						// only initial state.
						writer.Write("#INITIALS\ns0\n");

						writer.Write("#GOALS\n");
						// A state is a goal when its Data is nonzero, which GetStateData sets to
						// ulong.MaxValue when the goal expression holds.
						for (int stateIndex = 0; stateIndex < partition.States.Length; stateIndex++) {
							if (partition.States[stateIndex].Data != 0) {
								writer.Write('s');
								writer.Write(stateIndex.ToString(CultureInfo.InvariantCulture));
								writer.Write('\n');
							}
						}

						writer.Write("#TRANSITIONS\n");
						// States with no transitions are skipped. Each remaining state uses the
						// contiguous range starting at TransitionIndex, with TransitionCount
						// entries, in both transitionData and partition.Transitions.
						for (int stateIndex = 0; stateIndex < partition.States.Length; stateIndex++) {
							var state = partition.States[stateIndex];
							if (state.TransitionCount == 0) {
								continue;
							}
							int firstTransition = state.TransitionIndex;
							int endTransition = state.TransitionIndex + state.TransitionCount;

							//Interactive transitions
							bool hasInteractive = false;
							bool hasMarkovian = false;
							// A NaN rate marks an interactive transition. It is written as "sN
							// label" followed by one "* sTarget probability" line per branch; the
							// "R" format with the invariant culture keeps values round-trippable
							// with '.' as the decimal separator.
							for (int transitionIndex = firstTransition; transitionIndex < endTransition; transitionIndex++) {
								if (!double.IsNaN(transitionData[transitionIndex].Item1)) {
									hasMarkovian = true;
									continue;
								}
								hasInteractive = true;
								writer.Write('s');
								writer.Write(stateIndex.ToString(CultureInfo.InvariantCulture));
								writer.Write(' ');
								writer.Write(transitionData[transitionIndex].Item2.ToString());
								writer.Write('\n');
								var transition = partition.Transitions[transitionIndex];
								for (int branchIndex = transition.BranchIndex; branchIndex < transition.BranchIndex + transition.BranchCount; branchIndex++) {
									writer.Write("* s");
									writer.Write(partition.Branches[branchIndex].TargetStateIndex.ToString(CultureInfo.InvariantCulture));
									writer.Write(' ');
									writer.Write(partition.Branches[branchIndex].Probability.ToString("R", CultureInfo.InvariantCulture));
									writer.Write('\n');
								}
							}

							//Markovian transitions, subject to maximal progress unless the system is open
							if (hasMarkovian && (!hasInteractive || parameters.IsOpenSystem)) {
								writer.Write('s');
								writer.Write(stateIndex.ToString(CultureInfo.InvariantCulture));
								writer.Write(" !\n");
								for (int transitionIndex = firstTransition; transitionIndex < endTransition; transitionIndex++) {
									double rate = transitionData[transitionIndex].Item1;
									if (double.IsNaN(rate)) {
										continue;
									}
									var transition = partition.Transitions[transitionIndex];
									for (int branchIndex = transition.BranchIndex; branchIndex < transition.BranchIndex + transition.BranchCount; branchIndex++) {
										writer.Write("* s");
										writer.Write(partition.Branches[branchIndex].TargetStateIndex.ToString(CultureInfo.InvariantCulture));
										writer.Write(' ');
										writer.Write((rate * partition.Branches[branchIndex].Probability).ToString("R", CultureInfo.InvariantCulture));
										writer.Write('\n');
									}
								}
							}
						}
					}
				}

				// The writing step completes only after both using blocks have disposed the writer
				// and the stream.
				steps[3].Progress = 1f;
				steps[3].MarkCompleted();
				return true;
			}
			finally {
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// Compiles the automata network and then calls ExploreStateSpaceGeneric through
		/// reflection, with T being the compiled state type. The method is looked up by its name
		/// string, so renaming it breaks this lookup. The extra argument array supplies steps[1] as
		/// that method's OperationState parameter, while steps[0] tracks compilation.
		/// </summary>
		private static Pair<StateSpace, Pair<double, JumpLabel>[]> ExploreStateSpace(AutomataNetwork automataNetwork, Expression[] visibleExpressions, OperationState operationState)
		{
			OperationState[] steps = operationState.Bind(new float[] { 2f, 98f });
			// All three exploration options take the default value of their type.
			var configuration = new ExplorationConfiguration(default(ExplorationSamplingType), default(ExplorationTimeType), default(ExplorationRewardType));
			var method = new NetworkGenericMethod(typeof(Program).GetMethod("ExploreStateSpaceGeneric", BindingFlags.Static | BindingFlags.NonPublic), null, new object[] { steps[1] });
			try {
				return (Pair<StateSpace, Pair<double, JumpLabel>[]>)NetworkCompilerHelper.CompileAndCallGeneric(
					automataNetwork,
					configuration,
					visibleExpressions,
					new Expression[0],
					new Dictionary<VariableSymbol, Expression>(),
					false,
					false,
					new Dictionary<VariableSymbol, Type>(),
					method,
					steps[0],
					null
				);
			}
			finally {
				// Marks the exploration step completed even when compilation or exploration
				// throws.
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// Typed bridge for the reflective call: it receives the compiled network and runs
		/// StateSpaceExplorer on it without diagnostics.
		/// </summary>
		private static Pair<StateSpace, Pair<double, JumpLabel>[]> ExploreStateSpaceGeneric<T>(Network<T> network, OperationState operationState) where T : struct, IState<T>
		{
			return new StateSpaceExplorer<T>(network).ExploreStateSpace(null, false, operationState);
		}

		[DefaultProperty("InputFile")]
		[Description("TODO")]
		private class McmaParams : ParameterObject
		{
			private string[] inputFiles;
			private Guid inputFormalism;
			private bool showHelp;
			private bool flatten;
			private string[] experiments;
			private bool exportMode;
			private string outputFile;
			private bool isOpenSystem;
			private bool doNotPromptOverwrite;

			public McmaParams() { }

			public McmaParams(McmaParams other)
				: base(other)
			{
			}

			/// <summary>
			/// Deserialisation reads the same keys that GetObjectData writes, so both must change
			/// together. Values go through the property setters, so the validation in
			/// OnPropertyChanged runs for each value that differs.
			/// </summary>
			public McmaParams(SerializationInfo information, StreamingContext context)
				: base(information, context)
			{
				this.InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
				this.InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
				this.ShowHelp = information.GetBoolean("showHelp");
				this.FlattenModel = information.GetBoolean("flatten");
				this.Experiments = (string[])information.GetValue("experiments", typeof(string[]));
				this.ExportMode = information.GetBoolean("exportMode");
				this.OutputFile = information.GetString("outputFile");
				this.IsOpenSystem = information.GetBoolean("isOpenSystem");
				this.DoNotPromptOverwrite = information.GetBoolean("doNotPromptOverwrite");
			}

			public override void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("inputFiles", this.inputFiles);
				info.AddValue("inputFormalism", this.inputFormalism);
				info.AddValue("showHelp", this.showHelp);
				info.AddValue("flatten", this.flatten);
				info.AddValue("experiments", this.experiments);
				info.AddValue("exportMode", this.exportMode);
				info.AddValue("outputFile", this.outputFile);
				info.AddValue("isOpenSystem", this.isOpenSystem);
				info.AddValue("doNotPromptOverwrite", this.doNotPromptOverwrite);
			}

			/// <summary>
			/// Throws ArgumentNullException for null and ArgumentException for any object that is
			/// not McmaParams. Copying through the setters re-runs the validation for every changed
			/// value.
			/// </summary>
			public override void Load(IParameterObject parameters)
			{
				if (parameters == null) throw new ArgumentNullException("parameters");
				var p = parameters as McmaParams;
				if (p == null) throw new ArgumentException();

				this.InputFiles = p.inputFiles;
				this.InputFormalism = p.inputFormalism;
				this.ShowHelp = p.showHelp;
				this.FlattenModel = p.flatten;
				this.Experiments = p.experiments;
				this.ExportMode = p.exportMode;
				this.OutputFile = p.outputFile;
				this.IsOpenSystem = p.isOpenSystem;
				this.DoNotPromptOverwrite = p.doNotPromptOverwrite;
			}

			public override object Clone()
			{
				return new McmaParams(this);
			}

			[Browsable(true)]
			[Category("")]
			[Description("Specifies the input files.")]
			[Parameter(null, Placeholder = "files")]
			public string[] InputFiles
			{
				get { return this.inputFiles; }
				// A change is raised only when the value differs; arrays compare by reference, so
				// assigning a new array with the same contents still triggers validation.
				set
				{
					if (this.inputFiles != value)
					{
						this.inputFiles = value;
						this.OnPropertyChanged("InputFiles");
					}
				}
			}

			[Browsable(true)]
			[Category("")]
			[Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
			[Parameter("input", Shortcut = "I")]
			[InputToolchain]
			public Guid InputFormalism
			{
				get { return this.inputFormalism; }
				set
				{
					if (this.inputFormalism != value)
					{
						this.inputFormalism = value;
						this.OnPropertyChanged("InputFormalism");
					}
				}
			}

			[Browsable(true)]
			[Category("")]
			[Description("Flatten parallel composition in the model before state-space exploration.")]
			[Parameter("flatten", Shortcut = "F")]
			[DefaultValue(false)]
			public bool FlattenModel
			{
				get { return this.flatten; }
				set
				{
					if (this.flatten != value)
					{
						this.flatten = value;
						this.OnPropertyChanged("FlattenModel");
					}
				}
			}

			[Browsable(true)]
			[Category("")]
			[Description("Show usage information.")]
			[Parameter("help", Shortcut = "?")]
			[DefaultValue(false)]
			public bool ShowHelp
			{
				get { return this.showHelp; }
				set
				{
					if (this.showHelp != value)
					{
						this.showHelp = value;
						this.OnPropertyChanged("ShowHelp");
					}
				}
			}

			[Browsable(true)]
			[Category("Analysis mode")]
			[Description("Use the specified values for uninitialized constants, as in -E \"C1=5, C2=6, D=3.0\". May be specified more than once in order to perform multiple experiments.")]
			[Parameter("experiment", Shortcut = "E", Placeholder = "constants", AllowMultipleValues = true)]
			public string[] Experiments
			{
				get { return this.experiments; }
				set
				{
					if (this.experiments != value)
					{
						this.experiments = value;
						this.OnPropertyChanged("Experiments");
					}
				}
			}

			[Browsable(true)]
			[Category("Export mode")]
			[Description("Do not run IMCA automatically, only generate an IMCA state space file.")]
			[Parameter("export", Shortcut = "X")]
			[DefaultValue(false)]
			public bool ExportMode
			{
				get { return this.exportMode; }
				set
				{
					if (this.exportMode != value)
					{
						this.exportMode = value;
						this.OnPropertyChanged("ExportMode");
					}
				}
			}

			[Browsable(true)]
			[Category("Export mode")]
			[Description("Specifies the file to write the generated IMCA state space to.")]
			[Parameter("output", Shortcut = "O", Placeholder = "file")]
			public string OutputFile
			{
				get { return this.outputFile; }
				set
				{
					if (this.outputFile != value)
					{
						this.outputFile = value;
						this.OnPropertyChanged("OutputFile");
					}
				}
			}

			[Browsable(true)]
			[Category("Export mode")]
			[Description("If specified, the maximal progress assumption is not applied.")]
			[Parameter("open-system")]
			public bool IsOpenSystem
			{
				get { return this.isOpenSystem; }
				set
				{
					if (this.isOpenSystem != value)
					{
						this.isOpenSystem = value;
						this.OnPropertyChanged("IsOpenSystem");
					}
				}
			}

			[Browsable(true)]
			[Category("Export mode")]
			[Description("Suppresses prompting to confirm you want to overwrite an existing file.")]
			[Parameter("no-prompt-overwrite", Shortcut = "Y")]
			public bool DoNotPromptOverwrite
			{
				get { return this.doNotPromptOverwrite; }
				set
				{
					if (this.doNotPromptOverwrite != value)
					{
						this.doNotPromptOverwrite = value;
						this.OnPropertyChanged("DoNotPromptOverwrite");
					}
				}
			}

			/// <summary>
			/// Each rule runs only for the property names it lists and writes either a message or
			/// null into the indexer slot of the affected property. Rules that depend on ExportMode
			/// also fire when ExportMode changes, so switching modes re-checks the options that
			/// were set earlier.
			/// </summary>
			protected override void OnPropertyChanged(string propertyName)
			{
				base.OnPropertyChanged(propertyName);

				if (propertyName == "ExportMode" || propertyName == "Experiments")
				{
					if (this.exportMode && this.experiments != null && this.experiments.Length > 0) {
						this["Experiments"] = "Experiments cannot be specified in export mode.";
					}
					else {
						this["Experiments"] = null;
					}
				}

				if (propertyName == "ExportMode" || propertyName == "OutputFile")
				{
					if (!this.exportMode && !String.IsNullOrEmpty(this.outputFile)) {
						this["OutputFile"] = "An output file cannot be specified in analysis mode.";
					}
					else {
						this["OutputFile"] = null;
					}
				}

				if (propertyName == "ExportMode" || propertyName == "IsOpenSystem")
				{
					if (!this.exportMode && this.isOpenSystem) {
						this["IsOpenSystem"] = "Open systems cannot be analysed, only valid in export mode.";
					}
					else {
						this["IsOpenSystem"] = null;
					}
				}

				if (propertyName == "ExportMode" || propertyName == "DoNotPromptOverwrite")
				{
					if (!this.exportMode && this.doNotPromptOverwrite) {
						this["DoNotPromptOverwrite"] = "Files cannot be overwritten in analysis mode.";
					}
					else {
						this["DoNotPromptOverwrite"] = null;
					}
				}

				// Runs only when the rule above left no OutputFile message. An empty name gives
				// the missing-file message, an unwritable path gives the write message, and
				// otherwise the slot is cleared.
				if (propertyName == "OutputFile" || propertyName == "ExportMode")
				{
					if (String.IsNullOrEmpty(this["OutputFile"])) {
						if (String.IsNullOrEmpty(this.outputFile)) {
							this["OutputFile"] = "An output model file must be specified in export mode.";
						}
						else if (!CommandLineHelper.CanWriteFile(this.outputFile)) {
							this["OutputFile"] = "Cannot write to file \"" + this.outputFile + "\".";
						}
						else {
							this["OutputFile"] = null;
						}
					}
				}

				// Stops at the first missing or unreadable file and records its message; a null
				// array or an all-good list clears the slot.
				if (propertyName == "InputFiles")
				{
					bool acceptable = true;
					if (this.inputFiles != null) {
						foreach (string file in this.inputFiles) {
							if (!System.IO.File.Exists(file)) {
								this["InputFiles"] = "File \"" + file + "\" not found.";
								acceptable = false;
								break;
							}
							else if (!CommandLineHelper.CanReadFile(file)) {
								this["InputFiles"] = "Cannot read file \"" + file + "\".";
								acceptable = false;
								break;
							}
						}
					}
					if (acceptable) {
						this["InputFiles"] = null;
					}
				}
			}
		}

		/// <summary>
		/// Records a (rate, label) pair for each transition, indexed by the transition index the
		/// exploration reports. The callbacks share one array, so all writes to it happen under a
		/// lock.
		/// </summary>
		private sealed class StateSpaceExplorer<T> where T : struct, IState<T>
		{
			private Network<T> network;
			private Pair<double, JumpLabel>[] transitionData;
			private readonly object transitionDataLock = new object();
			private int transitionCount;

			public StateSpaceExplorer(Network<T> network)
			{
				if (network == null) throw new ArgumentNullException("network");

				this.network = network;
			}

			public Pair<StateSpace, Pair<double, JumpLabel>[]> ExploreStateSpace(StateSpaceExploration.Diagnostics diagnostics, bool collectDiagnostics, OperationState operationState)
			{
				// Initial capacity; HandleTransition grows the array as higher indices arrive.
				this.transitionData = new Pair<double, JumpLabel>[8096];
				this.transitionCount = 0;

				StateSpaceExploration.Configuration configuration = new StateSpaceExploration.Configuration() {
					CollectDiagnostics = collectDiagnostics,
					UseDigitalClocks = false,
					FixDeadlocks = false,
					IgnoreDeadlocks = true
				};

				StateSpace stateSpace = StateSpaceExploration<T>.ExploreStateSpace(this.network,
					null,
					this.GetStateData,
					this.HandleTransition,
					configuration,
					diagnostics,
					null,
					operationState
				);

				// The array is trimmed to the number of recorded transitions. The field is cleared
				// afterwards so the explorer keeps no reference to the returned array.
				Array.Resize(ref this.transitionData, this.transitionCount);
				var result = Pair.Create(stateSpace, this.transitionData);
				this.transitionData = null;
				return result;
			}

			/// <summary>
			/// Evaluates visible expression 0, the goal, and returns all bits set when it is true
			/// and 0 when it is false; the writer only tests for nonzero.
			/// </summary>
			private ulong GetStateData(ref T state)
			{
				if ((bool)this.network.GetExpressionValue(ref state, 0)) {
					return ulong.MaxValue;
				}
				else {
					return 0;
				}
			}

			/// <summary>
			/// Grows the array to double its length or to transitionIndex + 1, whichever is larger.
			/// Example: length 8096 and index 8096 gives 16192. The stored rate is what the writer
			/// uses to split interactive transitions (NaN) from Markovian ones.
			/// </summary>
			private void HandleTransition(int layerIndex, int stateIndex, int transitionIndex, ref T state, Synchronisation sync)
			{
				lock (this.transitionDataLock) {
					if (this.transitionData.Length <= transitionIndex) {
						Array.Resize(ref this.transitionData, Math.Max(Math.Min(this.transitionData.Length * 2, int.MaxValue), transitionIndex + 1));
					}
					this.transitionData[transitionIndex] = Pair.Create(this.network.GetRate(ref state, sync), sync.Label);
					++this.transitionCount;
				}
			}
		}
	}
}
