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

	public abstract record ReachabilityProperty(Expression StateProperty);

	public sealed record ReachabilityQuery(ReachabilityQueryType QueryType, Expression StateProperty) : ReachabilityProperty(StateProperty);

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

	public sealed record Partition(Partition.State[] States, Partition.Transition[] Transitions, Partition.Branch[] Branches)
	{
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
