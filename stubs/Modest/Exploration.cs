// Stand-in for the Modest framework's Modest.Exploration and Modest.Exploration.Compiled namespaces,
// written from what mcma calls. The network is interpreted over one state struct; no code is generated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Modest.Automaton;
using Modest.Expressions;
using Modest.ModelChecking;
using Modest.Modularity;

namespace Modest.Exploration
{
	public enum ExplorationSamplingType
	{
		None
	}

	public enum ExplorationTimeType
	{
		Untimed
	}

	public enum ExplorationRewardType
	{
		None
	}

	public sealed record ExplorationConfiguration(ExplorationSamplingType SamplingType, ExplorationTimeType TimeType, ExplorationRewardType RewardType);
}

namespace Modest.Exploration.Compiled
{
	public interface IState<T> : IEquatable<T> where T : struct, IState<T>
	{
		int[] Values { get; set; }
	}

	public struct StateVector : IState<StateVector>
	{
		public int[] Values { get; set; }

		public bool Equals(StateVector other)
		{
			return this.Values.SequenceEqual(other.Values);
		}

		public override bool Equals(object obj)
		{
			return obj is StateVector && this.Equals((StateVector)obj);
		}

		public override int GetHashCode()
		{
			var hash = new HashCode();
			foreach (int value in this.Values) {
				hash.Add(value);
			}
			return hash.ToHashCode();
		}
	}

	public sealed class Network<T> where T : struct, IState<T>
	{
		private readonly AutomataNetwork network;
		private readonly Expression[] visibleExpressions;

		internal Network(AutomataNetwork network, Expression[] visibleExpressions)
		{
			this.network = network;
			this.visibleExpressions = visibleExpressions;
		}

		internal T InitialState
		{
			get { return new T() { Values = this.network.Variables.Select(variable => variable.InitialValue).ToArray() }; }
		}

		public object GetExpressionValue(ref T state, int index)
		{
			Expression expression = this.visibleExpressions[index];
			double value = expression.Evaluate(state.Values);
			if (expression.Type == typeof(bool)) return value != 0;
			if (expression.Type == typeof(int)) return (int)value;
			return value;
		}

		public double GetRate(ref T state, Synchronisation synchronisation)
		{
			return synchronisation.Edges[0].Rate;
		}

		internal IEnumerable<Synchronisation> GetSynchronisations(T state)
		{
			return this.network.GetSynchronisations(edge => edge.Guard.Evaluate(state.Values) != 0);
		}

		internal T Apply(T state, Branch branch)
		{
			int[] values = (int[])state.Values.Clone();
			foreach (Assignment assignment in branch.Assignments) {
				double value = assignment.Value.Evaluate(state.Values);
				VariableSymbol variable = assignment.Variable;
				if (value < variable.Low || value > variable.High) {
					throw new ErrorException("Value " + value.ToString(CultureInfo.InvariantCulture) + " is outside the range of variable \"" + variable.Name + "\".", assignment.Location);
				}
				values[variable.Index] = (int)value;
			}
			return new T() { Values = values };
		}
	}

	public sealed record NetworkGenericMethod(MethodInfo Method, object Target, object[] Arguments);

	public static class NetworkCompilerHelper
	{
		/// <summary>
		/// Calls the method with T = StateVector, the network and the method's own arguments. The
		/// arguments that mcma always passes empty or false are ignored.
		/// </summary>
		public static object CompileAndCallGeneric(AutomataNetwork network, ExplorationConfiguration configuration, Expression[] visibleExpressions, Expression[] rewardExpressions,
			Dictionary<VariableSymbol, Expression> constantValues, bool useDigitalClocks, bool collectDiagnostics, Dictionary<VariableSymbol, Type> variableTypes,
			NetworkGenericMethod method, OperationState operationState, string outputFolder)
		{
			operationState.Status = "Preparing network...";
			var compiledNetwork = new Network<StateVector>(network, visibleExpressions);
			operationState.Progress = 1f;
			operationState.MarkCompleted();
			object[] arguments = new object[] { compiledNetwork }.Concat(method.Arguments).ToArray();
			return method.Method.MakeGenericMethod(typeof(StateVector)).Invoke(method.Target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
		}
	}

	public static class StateSpaceExploration
	{
		public sealed class Configuration
		{
			public bool CollectDiagnostics { get; set; }
			public bool UseDigitalClocks { get; set; }
			public bool FixDeadlocks { get; set; }
			public bool IgnoreDeadlocks { get; set; }
		}

		public sealed class Diagnostics
		{
		}
	}

	public static class StateSpaceExploration<T> where T : struct, IState<T>
	{
		public delegate ulong StateDataFunction(ref T state);

		public delegate void TransitionHandler(int layerIndex, int stateIndex, int transitionIndex, ref T state, Synchronisation synchronisation);

		/// <summary>
		/// Breadth-first from the initial state, which gets index 0. Deadlocks are kept as states
		/// without transitions; the arguments that mcma always passes as null are ignored.
		/// </summary>
		public static StateSpace ExploreStateSpace(Network<T> network, object initialStates, StateDataFunction getStateData, TransitionHandler handleTransition,
			StateSpaceExploration.Configuration configuration, StateSpaceExploration.Diagnostics diagnostics, object stateFilter, OperationState operationState)
		{
			var states = new List<T>() { network.InitialState };
			var indices = new Dictionary<T, int>() { { states[0], 0 } };
			var stateInfos = new List<Partition.State>();
			var transitions = new List<Partition.Transition>();
			var branches = new List<Partition.Branch>();
			for (int stateIndex = 0; stateIndex < states.Count; stateIndex++) {
				operationState.CancellationToken.ThrowIfCancellationRequested();
				if (stateIndex % 1000 == 0) operationState.Status = "Exploring state space, " + stateIndex + " states...";
				T state = states[stateIndex];
				int firstTransition = transitions.Count;
				foreach (Synchronisation synchronisation in network.GetSynchronisations(state)) {
					handleTransition(0, stateIndex, transitions.Count, ref state, synchronisation);
					int firstBranch = branches.Count;
					foreach (Branch branch in synchronisation.GetBranches()) {
						T target = network.Apply(state, branch);
						int targetIndex;
						if (!indices.TryGetValue(target, out targetIndex)) {
							targetIndex = states.Count;
							indices.Add(target, targetIndex);
							states.Add(target);
						}
						branches.Add(new Partition.Branch() { TargetStateIndex = targetIndex, Probability = branch.Probability });
					}
					transitions.Add(new Partition.Transition() { BranchIndex = firstBranch, BranchCount = branches.Count - firstBranch });
				}
				stateInfos.Add(new Partition.State() { Data = getStateData(ref state), TransitionIndex = firstTransition, TransitionCount = transitions.Count - firstTransition });
			}
			operationState.Progress = 1f;
			operationState.MarkCompleted();
			return new StateSpace(new Partition(stateInfos.ToArray(), transitions.ToArray(), branches.ToArray()));
		}
	}
}
