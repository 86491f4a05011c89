// Stand-in for the Modest framework's Modest.Modularity namespace, written from what mcma calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;

namespace Modest.Modularity
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ComponentAttribute : Attribute
	{
		public ComponentAttribute(string id, string name)
		{
			this.Id = new Guid(id);
			this.Name = name;
		}

		public Guid Id { get; private set; }
		public string Name { get; private set; }
	}

	public sealed class MissingComponentException : Exception
	{
		public MissingComponentException(Guid componentId)
			: base("Missing component " + componentId + ".")
		{
			this.ComponentId = componentId;
		}

		public Guid ComponentId { get; private set; }
	}

	public sealed class Components
	{
		public static readonly Components Instance = new Components();

		private readonly Dictionary<Guid, object> components = new Dictionary<Guid, object>();
		private readonly Dictionary<string, Guid> ids = new Dictionary<string, Guid>();

		private Components()
		{
			this.LoadPlugin(typeof(Components).Assembly);
		}

		public void LoadPlugin(string fileName)
		{
			string path = Path.Combine(AppContext.BaseDirectory, fileName);
			if (File.Exists(path)) {
				this.LoadPlugin(Assembly.LoadFrom(path));
			}
		}

		public void LoadPlugin(Assembly assembly)
		{
			foreach (Type type in assembly.GetTypes()) {
				var attribute = type.GetCustomAttribute<ComponentAttribute>();
				if (attribute != null && !this.components.ContainsKey(attribute.Id)) {
					this.components[attribute.Id] = Activator.CreateInstance(type);
					this.ids[attribute.Name] = attribute.Id;
				}
			}
		}

		public IEnumerable<object> All
		{
			get { return this.components.Values; }
		}

		public object Get(Guid id)
		{
			object component;
			return this.components.TryGetValue(id, out component) ? component : null;
		}

		public object GetRequired(Guid id)
		{
			object component = this.Get(id);
			if (component == null) throw new MissingComponentException(id);
			return component;
		}

		public Guid GetId(string name)
		{
			Guid id;
			return this.ids.TryGetValue(name, out id) ? id : Guid.Empty;
		}
	}

	public interface IParameterObject : ICloneable
	{
		void Load(IParameterObject parameters);
	}

	public abstract class ParameterObject : IParameterObject, ISerializable, IDataErrorInfo
	{
		private readonly Dictionary<string, string> errors = new Dictionary<string, string>();

		protected ParameterObject()
		{
		}

		protected ParameterObject(ParameterObject other)
		{
			this.Load(other);
		}

		protected ParameterObject(SerializationInfo information, StreamingContext context)
		{
		}

		public string this[string propertyName]
		{
			get
			{
				string message;
				return this.errors.TryGetValue(propertyName, out message) ? message : null;
			}
			protected set
			{
				if (value == null) {
					this.errors.Remove(propertyName);
				}
				else {
					this.errors[propertyName] = value;
				}
			}
		}

		public string Error
		{
			get { return String.Join(Environment.NewLine, this.errors.Values); }
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
		}

		public abstract void Load(IParameterObject parameters);

		public abstract object Clone();

		protected virtual void OnPropertyChanged(string propertyName)
		{
		}
	}

	public interface IModel
	{
		string OriginalDocument { get; }
	}

	public interface IInputToolchain
	{
		string[] FileExtensions { get; }
		IParameterObject GetDefaultInputParameters();
		IModel Load(IParameterObject parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState operationState, IErrorHandler errors);
	}

	public interface ITransformation
	{
		IParameterObject GetDefaultParameters();
		bool CanTransform(IModel model);
		IModel Transform(IModel model, IParameterObject parameters, OperationState operationState, IErrorHandler errors);
	}

	public sealed class TransformationGraph
	{
		private readonly Guid[] transformationIds;

		public TransformationGraph(Guid[] transformationIds)
		{
			this.transformationIds = transformationIds;
		}

		public Func<Guid, IParameterObject> GetDefaultParameters()
		{
			return id => ((ITransformation)Components.Instance.GetRequired(id)).GetDefaultParameters();
		}

		public IModel[] Execute(IModel model, Func<Guid, IParameterObject> parameters, OperationState operationState, IErrorHandler errors)
		{
			operationState.Status = "Transforming model...";
			foreach (Guid id in this.transformationIds) {
				var transformation = Components.Instance.Get(id) as ITransformation;
				if (transformation != null && transformation.CanTransform(model)) {
					model = transformation.Transform(model, parameters(id), operationState, errors);
					if (model == null) {
						return null;
					}
				}
			}
			operationState.Progress = 1f;
			operationState.MarkCompleted();
			return new IModel[] { model };
		}
	}

	public sealed class OperationState
	{
		private readonly OperationState parent;
		private readonly float offset;
		private readonly float weight;
		private string status;
		private float progress;

		public OperationState(CancellationToken cancellationToken, int updateInterval)
		{
			this.CancellationToken = cancellationToken;
			this.UpdateInterval = updateInterval;
		}

		private OperationState(OperationState parent, float offset, float weight)
			: this(parent.CancellationToken, parent.UpdateInterval)
		{
			this.parent = parent;
			this.offset = offset;
			this.weight = weight;
		}

		public event EventHandler Changed;

		public CancellationToken CancellationToken { get; private set; }
		public int UpdateInterval { get; private set; }
		public bool IsCompleted { get; private set; }

		public string Status
		{
			get { return this.status; }
			set
			{
				this.status = value;
				this.OnChanged();
				if (this.parent != null) this.parent.Status = value;
			}
		}

		public float Progress
		{
			get { return this.progress; }
			set
			{
				this.progress = value;
				this.OnChanged();
				if (this.parent != null) this.parent.Progress = this.offset + this.weight * value;
			}
		}

		public OperationState[] Bind(float[] weights)
		{
			float total = weights.Sum();
			float offset = 0f;
			var children = new OperationState[weights.Length];
			for (int i = 0; i < weights.Length; i++) {
				children[i] = new OperationState(this, offset, weights[i] / total);
				offset += weights[i] / total;
			}
			return children;
		}

		public void MarkCompleted()
		{
			this.IsCompleted = true;
			this.OnChanged();
		}

		private void OnChanged()
		{
			if (this.Changed != null) this.Changed(this, EventArgs.Empty);
		}
	}

	public enum Severity
	{
		Error,
		Warning
	}

	public sealed record DocumentLocation(string Document, int Line = 0, int Column = 0)
	{
		public override string ToString()
		{
			return this.Line == 0 ? this.Document : this.Document + ":" + this.Line + ":" + this.Column;
		}
	}

	public sealed record Error(string Code, string Message, Severity Severity, DocumentLocation Location, Guid Component);

	public interface IErrorHandler
	{
		void Add(Error error);
	}

	public sealed class ErrorException : Exception
	{
		public ErrorException(string message, DocumentLocation location)
			: base(message)
		{
			this.Location = location;
		}

		public DocumentLocation Location { get; private set; }

		public Error ToError(Guid component)
		{
			return new Error(String.Empty, this.Message, Severity.Error, this.Location, component);
		}
	}

	public sealed record Pair<T1, T2>(T1 Item1, T2 Item2);

	public static class Pair
	{
		public static Pair<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
		{
			return new Pair<T1, T2>(item1, item2);
		}
	}
}
