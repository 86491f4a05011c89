// Stand-in for the Modest framework's Modest.ModelChecking namespace, written from what mcma calls.
using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.ModelChecking
{
	public enum ReachabilityQueryType
	{
		PMin,
		PMax
	}

	public abstract class ReachabilityProperty
	{
		protected ReachabilityProperty(Expression stateProperty)
		{
			this.StateProperty = stateProperty;
		}

		public Expression StateProperty { get; private set; }
	}

	public sealed class ReachabilityQuery : ReachabilityProperty
	{
		public ReachabilityQuery(ReachabilityQueryType queryType, Expression stateProperty)
			: base(stateProperty)
		{
			this.QueryType = queryType;
		}

		public ReachabilityQueryType QueryType { get; private set; }
	}

	public static class ReachabilityPropertyClassification
	{
		public static bool IsReachabilityProperty(Property property, out ReachabilityProperty reachabilityProperty, IErrorHandler errors)
		{
			reachabilityProperty = property.Globally ? null : new ReachabilityQuery(property.Maximise ? ReachabilityQueryType.PMax : ReachabilityQueryType.PMin, property.StateExpression);
			return reachabilityProperty != null;
		}
	}

	public interface IAnalysisResults
	{
	}

	public sealed class StateSpace
	{
		private readonly Partition[] partitions;

		public StateSpace(params Partition[] partitions)
		{
			this.partitions = partitions;
		}

		public Partition this[int index]
		{
			get { return this.partitions[index]; }
		}
	}

	public sealed class Partition
	{
		public Partition(State[] states, Transition[] transitions, Branch[] branches)
		{
			this.States = states;
			this.Transitions = transitions;
			this.Branches = branches;
		}

		public State[] States { get; private set; }
		public Transition[] Transitions { get; private set; }
		public Branch[] Branches { get; private set; }

		public struct State
		{
			public ulong Data;
			public int TransitionIndex;
			public int TransitionCount;
		}

		public struct Transition
		{
			public int BranchIndex;
			public int BranchCount;
		}

		public struct Branch
		{
			public int TargetStateIndex;
			public double Probability;
		}
	}
}
