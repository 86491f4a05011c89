// Stand-in for the Modest framework's Modest.Expressions namespace, written from what mcma calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Modest.Modularity;

namespace Modest.Expressions
{
	public sealed class VariableSymbol
	{
		public static readonly VariableSymbol GlobalTime = new VariableSymbol("time") { Type = typeof(double) };

		public VariableSymbol(string name)
		{
			this.Name = name;
		}

		public string Name { get; private set; }
		public Type Type { get; set; }
		public int Low { get; set; }
		public int High { get; set; }
		public int InitialValue { get; set; }
		public int Index { get; set; }
	}

	public abstract class Expression
	{
		protected Expression(DocumentLocation location, params Expression[] operands)
		{
			this.Location = location;
			this.Operands = operands;
		}

		public DocumentLocation Location { get; private set; }
		public Expression[] Operands { get; private set; }
		public abstract Type Type { get; }

		public IEnumerable<Expression> Descendants
		{
			get { return this.Operands.SelectMany(operand => new[] { operand }.Concat(operand.Descendants)); }
		}

		public abstract double Evaluate(int[] values);
	}

	public sealed class Constant : Expression
	{
		private readonly double value;
		private readonly Type type;

		public Constant(double value, Type type, DocumentLocation location)
			: base(location)
		{
			this.value = value;
			this.type = type;
		}

		public override Type Type
		{
			get { return this.type; }
		}

		public override double Evaluate(int[] values)
		{
			return this.value;
		}
	}

	public sealed class VariableReference : Expression
	{
		public VariableReference(VariableSymbol variable, DocumentLocation location)
			: base(location)
		{
			this.Variable = variable;
		}

		public VariableSymbol Variable { get; private set; }

		public override Type Type
		{
			get { return this.Variable.Type; }
		}

		public override double Evaluate(int[] values)
		{
			return values[this.Variable.Index];
		}
	}

	public sealed class Operation : Expression
	{
		private readonly string op;

		public Operation(string op, DocumentLocation location, params Expression[] operands)
			: base(location, operands)
		{
			this.op = op;
		}

		public override Type Type
		{
			get
			{
				if ("! & | = != < <= > >=".Split(' ').Contains(this.op)) return typeof(bool);
				return this.op == "/" || this.Operands.Any(operand => operand.Type == typeof(double)) ? typeof(double) : typeof(int);
			}
		}

		public override double Evaluate(int[] values)
		{
			double a = this.Operands[0].Evaluate(values);
			if (this.Operands.Length == 1) return this.op == "!" ? (a == 0 ? 1 : 0) : -a;
			double b = this.Operands[1].Evaluate(values);
			switch (this.op) {
				case "|": return a != 0 || b != 0 ? 1 : 0;
				case "&": return a != 0 && b != 0 ? 1 : 0;
				case "=": return a == b ? 1 : 0;
				case "!=": return a != b ? 1 : 0;
				case "<": return a < b ? 1 : 0;
				case "<=": return a <= b ? 1 : 0;
				case ">": return a > b ? 1 : 0;
				case ">=": return a >= b ? 1 : 0;
				case "+": return a + b;
				case "-": return a - b;
				case "*": return a * b;
				default: return a / b;
			}
		}
	}
}
