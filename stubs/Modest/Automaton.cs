// Stand-in for the Modest framework's Modest.Automaton namespace, written from what mcma calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Automaton
{
	public sealed class JumpLabel
	{
		public static readonly JumpLabel Tau = new JumpLabel("tau");

		private readonly string name;

		public JumpLabel(string name)
		{
			this.name = name;
		}

		public override string ToString()
		{
			return this.name;
		}
	}

	public sealed record Assignment(VariableSymbol Variable, Expression Value, DocumentLocation Location);

	public sealed record Branch(double Probability, Assignment[] Assignments);

	/// <param name="Rate">The total rate of a Markovian edge; NaN for an interactive one.</param>
	public sealed record Edge(JumpLabel Label, Expression Guard, double Rate, Branch[] Branches);

	public sealed record Synchronisation(JumpLabel Label, Edge[] Edges)
	{
		public IEnumerable<Branch> GetBranches()
		{
			IEnumerable<Branch> branches = new[] { new Branch(1.0, new Assignment[0]) };
			foreach (Edge edge in this.Edges) {
				branches = branches.SelectMany(branch => edge.Branches.Select(other => new Branch(branch.Probability * other.Probability, branch.Assignments.Concat(other.Assignments).ToArray()))).ToArray();
			}
			return branches;
		}
	}

	public sealed record Property(string Name, DocumentLocation Location, bool Maximise, bool Globally, Expression StateExpression);

	public sealed class AutomataNetwork
	{
		public AutomataNetwork(VariableSymbol[] variables, Edge[][] automata, Property[] properties)
		{
			for (int i = 0; i < variables.Length; i++) {
				variables[i].Index = i;
			}
			this.Variables = variables;
			this.Automata = automata;
			this.Properties = properties;
		}

		public VariableSymbol[] Variables { get; private set; }
		public Edge[][] Automata { get; private set; }
		public Property[] Properties { get; private set; }

		/// <summary>
		/// The transitions of the network in the order of the automata and their edges; an action
		/// stands where its first edge stands and gives one transition per combination of enabled
		/// edges, one from each automaton that uses it.
		/// </summary>
		public IEnumerable<Synchronisation> GetSynchronisations(Func<Edge, bool> isEnabled)
		{
			foreach (Edge edge in this.Automata.SelectMany(edges => edges)) {
				if (edge.Label == JumpLabel.Tau) {
					if (isEnabled(edge)) yield return new Synchronisation(edge.Label, new[] { edge });
				}
				else if (this.Automata.SelectMany(edges => edges).First(other => other.Label == edge.Label) == edge) {
					IEnumerable<Edge[]> combinations = new[] { new Edge[0] };
					foreach (Edge[] automaton in this.Automata.Where(edges => edges.Any(other => other.Label == edge.Label))) {
						Edge[] enabled = automaton.Where(other => other.Label == edge.Label && isEnabled(other)).ToArray();
						combinations = combinations.SelectMany(combination => enabled.Select(other => combination.Concat(new[] { other }).ToArray())).ToArray();
					}
					foreach (Edge[] combination in combinations) {
						yield return new Synchronisation(edge.Label, combination);
					}
				}
			}
		}
	}

	public sealed record NSHAModel(string OriginalDocument, AutomataNetwork AutomataNetwork) : IModel;

	[Component("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7", "flatten")]
	public sealed class FlattenTransformation : ITransformation
	{
		public IParameterObject GetDefaultParameters()
		{
			return null;
		}

		public bool CanTransform(IModel model)
		{
			return model is NSHAModel;
		}

		public IModel Transform(IModel model, IParameterObject parameters, OperationState operationState, IErrorHandler errors)
		{
			AutomataNetwork network = ((NSHAModel)model).AutomataNetwork;
			Edge[] edges = network.GetSynchronisations(edge => true)
				.Select(sync => new Edge(sync.Label, sync.Edges.Select(edge => edge.Guard).Aggregate((a, b) => new Operation("&", a.Location, a, b)), sync.Edges[0].Rate, sync.GetBranches().ToArray()))
				.ToArray();
			return new NSHAModel(model.OriginalDocument, new AutomataNetwork(network.Variables, new[] { edges }, network.Properties));
		}
	}
}
