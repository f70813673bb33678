using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace OBSAVEL.Deployment
{
	/// <summary>
	/// A unit of deployment work that ExecuteTask configures, executes, then commits or rolls back.
	/// </summary>
	public abstract class DeploymentTask
	{
		readonly Dictionary<string, string> context = new Dictionary<string, string>();

		public event DeploymentEventHandler DeploymentEvent;

		/// <summary>
		/// Values passed as $name=value arguments, keyed by name without the $.
		/// </summary>
		public IDictionary<string, string> Context
		{
			get { return context; }
		}

		/// <summary>
		/// Sets the public writable property <paramref name="name"/> from a string, converted to the
		/// property's type. Returns false when the task has no such property; throws when the value
		/// does not convert.
		/// </summary>
		public bool SetProperty(string name, string value)
		{
			var property = GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);

			if (property == null || !property.CanWrite)
				return false;

			var converter = TypeDescriptor.GetConverter(property.PropertyType);

			property.SetValue(this, converter.ConvertFromInvariantString(value), null);

			return true;
		}

		public virtual bool Validate()
		{
			return true;
		}

		public abstract bool Execute();

		public virtual void Commit()
		{
		}

		public virtual void Rollback()
		{
		}

		protected void OnDeploymentEvent(DeploymentEventType type, string message)
		{
			var handler = DeploymentEvent;

			if (handler != null)
				handler(this, new DeploymentEventArgs(type, message));
		}
	}
}
