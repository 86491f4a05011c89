// Stand-in for the maker's input plug-ins: a small guarded-command language (files *.gc) that loads
// straight into the network of automata of the framework replacement in stubs/Modest.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.GuardedCommands
{
	[Component(GuardedCommandsToolchain.Id, "gc")]
	public sealed class GuardedCommandsToolchain : IInputToolchain
	{
		internal const string Id = "8B78419A-476B-465A-8D04-B0B3ACA02CC0";

		public string[] FileExtensions
		{
			get { return new[] { ".gc" }; }
		}

		public IParameterObject GetDefaultInputParameters()
		{
			return null;
		}

		public IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors)
		{
			operationState.Status = "Loading model...";
			string[] documents = fileNames.ToArray();
			try {
				var parser = new Parser();
				for (int i = 0; i < streams.Length; i++) {
					parser.Parse(new StreamReader(streams[i]).ReadToEnd(), documents[i]);
				}
				var model = new NSHAModel(documents[0], parser.CreateNetwork());
				operationState.Progress = 1f;
				operationState.MarkCompleted();
				return model;
			}
			catch (ErrorException e) {
				errors.Add(e.ToError(new Guid(Id)));
				return null;
			}
		}
	}

	internal sealed class Parser
	{
		private static readonly Regex TokenPattern = new Regex(@"\G(?:(?<space>\s+|//.*)|(?<number>\d+(?:\.\d+)?)|(?<name>[A-Za-z_]\w*)|(?<string>""[^""\n]*"")|(?<symbol>->|\.\.|<=|>=|!=|<>|[\[\]()<>=!&|+*/:;'?-]))");
		private static readonly string[] TokenKinds = { "space", "number", "name", "string", "symbol" };
		private static readonly string[][] BinaryOperators = { new[] { "|" }, new[] { "&" }, new[] { "=", "!=", "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/" } };

		private readonly List<VariableSymbol> variables = new List<VariableSymbol>();
		private readonly Dictionary<string, VariableSymbol> symbols = new Dictionary<string, VariableSymbol>();
		private readonly Dictionary<VariableSymbol, DocumentLocation> uses = new Dictionary<VariableSymbol, DocumentLocation>();
		private readonly Dictionary<string, JumpLabel> labels = new Dictionary<string, JumpLabel>();
		private readonly List<Edge[]> automata = new List<Edge[]>();
		private readonly List<Property> properties = new List<Property>();
		private List<Token> tokens;
		private int position;
		private bool inProperty;

		public void Parse(string text, string document)
		{
			this.Tokenise(text, document);
			while (this.tokens[this.position].Kind != "end") {
				if (this.Accept("module")) {
					this.ParseModule();
				}
				else {
					this.ParseProperty();
				}
			}
		}

		public AutomataNetwork CreateNetwork()
		{
			foreach (var use in this.uses) {
				if (!this.variables.Contains(use.Key)) throw new ErrorException("Unknown variable \"" + use.Key.Name + "\".", use.Value);
			}
			return new AutomataNetwork(this.variables.ToArray(), this.automata.ToArray(), this.properties.ToArray());
		}

		private void Tokenise(string text, string document)
		{
			this.tokens = new List<Token>();
			this.position = 0;
			int line = 1;
			int lineStart = 0;
			for (int index = 0; index < text.Length; ) {
				Match match = TokenPattern.Match(text, index);
				var location = new DocumentLocation(document, line, index - lineStart + 1);
				if (!match.Success) throw new ErrorException("Unexpected character '" + text[index] + "'.", location);
				string kind = TokenKinds.First(name => match.Groups[name].Success);
				if (kind != "space") this.tokens.Add(new Token(kind, match.Value, location));
				for (int i = index; i < index + match.Length; i++) {
					if (text[i] == '\n') {
						line++;
						lineStart = i + 1;
					}
				}
				index += match.Length;
			}
			this.tokens.Add(new Token("end", "end of file", new DocumentLocation(document, line, text.Length - lineStart + 1)));
		}

		private bool Accept(string text)
		{
			if (this.tokens[this.position].Text != text || this.tokens[this.position].Kind == "string") return false;
			this.position++;
			return true;
		}

		private void Expect(string text)
		{
			if (!this.Accept(text)) throw this.Unexpected("\"" + text + "\"");
		}

		private Token Next(string kind, string expected)
		{
			if (this.tokens[this.position].Kind != kind) throw this.Unexpected(expected);
			return this.tokens[this.position++];
		}

		private ErrorException Unexpected(string expected)
		{
			Token token = this.tokens[this.position];
			return new ErrorException("Syntax error at \"" + token.Text.Trim('"') + "\", expected " + expected + ".", token.Location);
		}

		private static T GetOrAdd<T>(Dictionary<string, T> dictionary, string name, Func<string, T> create)
		{
			T value;
			if (!dictionary.TryGetValue(name, out value)) dictionary[name] = value = create(name);
			return value;
		}

		private VariableSymbol Use(Token name)
		{
			if (this.inProperty && name.Text == "time") return VariableSymbol.GlobalTime;
			VariableSymbol variable = GetOrAdd(this.symbols, name.Text, text => new VariableSymbol(text));
			if (!this.uses.ContainsKey(variable)) this.uses[variable] = name.Location;
			return variable;
		}

		private void ParseModule()
		{
			this.Next("name", "a module name");
			while (this.tokens[this.position].Kind == "name" && this.tokens[this.position + 1].Text == ":") {
				this.ParseVariable();
			}
			var edges = new List<Edge>();
			while (!this.Accept("endmodule")) {
				edges.Add(this.ParseCommand());
			}
			this.automata.Add(edges.ToArray());
		}

		private void ParseVariable()
		{
			VariableSymbol variable = GetOrAdd(this.symbols, this.Next("name", "a variable name").Text, text => new VariableSymbol(text));
			this.variables.Add(variable);
			this.Expect(":");
			if (this.Accept("bool")) {
				variable.Type = typeof(bool);
				variable.High = 1;
			}
			else {
				this.Expect("[");
				variable.Low = this.ParseInteger();
				this.Expect("..");
				variable.High = this.ParseInteger();
				this.Expect("]");
				variable.Type = typeof(int);
			}
			variable.InitialValue = variable.Low;
			if (this.Accept("init")) {
				variable.InitialValue = this.Accept("true") ? 1 : this.Accept("false") ? 0 : this.ParseInteger();
			}
			this.Expect(";");
		}

		private int ParseInteger()
		{
			int sign = this.Accept("-") ? -1 : 1;
			return sign * (int)double.Parse(this.Next("number", "an integer").Text, CultureInfo.InvariantCulture);
		}

		private Edge ParseCommand()
		{
			bool markovian = this.Accept("<>");
			JumpLabel label = JumpLabel.Tau;
			if (!markovian) {
				this.Expect("[");
				if (this.tokens[this.position].Kind == "name") {
					label = GetOrAdd(this.labels, this.tokens[this.position++].Text, text => new JumpLabel(text));
				}
				this.Expect("]");
			}
			Expression guard = this.ParseExpression(0);
			this.Expect("->");
			var weights = new List<double>();
			var updates = new List<Assignment[]>();
			do {
				bool weighted = this.tokens[this.position].Kind == "number";
				weights.Add(weighted ? double.Parse(this.tokens[this.position++].Text, CultureInfo.InvariantCulture) : double.NaN);
				if (weighted) this.Expect(":");
				updates.Add(this.ParseUpdate());
			} while (this.Accept("+"));
			this.Expect(";");
			// Weights are probabilities, or rates in a Markovian command; an omitted probability is what is
			// left of 1, an omitted rate 1.
			double rest = markovian ? 1 : 1 - weights.Where(weight => !double.IsNaN(weight)).Sum();
			weights = weights.Select(weight => double.IsNaN(weight) ? rest : weight).ToList();
			double rate = markovian ? weights.Sum() : double.NaN;
			return new Edge(label, guard, rate, weights.Select((weight, i) => new Branch(markovian ? weight / rate : weight, updates[i])).ToArray());
		}

		private Assignment[] ParseUpdate()
		{
			var assignments = new List<Assignment>();
			if (this.Accept("true")) return assignments.ToArray();
			do {
				this.Expect("(");
				Token name = this.Next("name", "a variable name");
				this.Expect("'");
				this.Expect("=");
				assignments.Add(new Assignment(this.Use(name), this.ParseExpression(0), name.Location));
				this.Expect(")");
			} while (this.Accept("&"));
			return assignments.ToArray();
		}

		private void ParseProperty()
		{
			Token name = this.Next("string", "a module or a property");
			this.Expect(":");
			bool maximise = this.Accept("Pmax");
			if (!maximise) this.Expect("Pmin");
			this.Expect("=");
			this.Expect("?");
			this.Expect("[");
			bool globally = this.Accept("G");
			if (!globally) this.Expect("F");
			this.inProperty = true;
			Expression stateExpression = this.ParseExpression(0);
			this.inProperty = false;
			this.Expect("]");
			this.Expect(";");
			this.properties.Add(new Property(name.Text.Trim('"'), name.Location, maximise, globally, stateExpression));
		}

		private Expression ParseExpression(int level)
		{
			if (level == BinaryOperators.Length) return this.ParseOperand();
			Token token = this.tokens[this.position];
			// Negation binds more loosely than the comparisons.
			if (level == 2 && this.Accept("!")) return new Operation("!", token.Location, this.ParseExpression(level));
			Expression left = this.ParseExpression(level + 1);
			while (this.tokens[this.position].Kind == "symbol" && BinaryOperators[level].Contains(this.tokens[this.position].Text)) {
				token = this.tokens[this.position++];
				left = new Operation(token.Text, token.Location, left, this.ParseExpression(level + 1));
			}
			return left;
		}

		private Expression ParseOperand()
		{
			Token token = this.tokens[this.position];
			if (this.Accept("-")) return new Operation("-", token.Location, this.ParseOperand());
			if (this.Accept("(")) {
				Expression inner = this.ParseExpression(0);
				this.Expect(")");
				return inner;
			}
			if (this.Accept("true") || this.Accept("false")) return new Constant(token.Text == "true" ? 1 : 0, typeof(bool), token.Location);
			if (token.Kind == "number") {
				this.position++;
				return new Constant(double.Parse(token.Text, CultureInfo.InvariantCulture), token.Text.Contains('.') ? typeof(double) : typeof(int), token.Location);
			}
			return new VariableReference(this.Use(this.Next("name", "an expression")), token.Location);
		}

		private sealed record Token(string Kind, string Text, DocumentLocation Location);
	}
}
