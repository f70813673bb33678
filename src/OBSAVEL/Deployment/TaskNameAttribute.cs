using System;

namespace OBSAVEL.Deployment
{
	/// <summary>
	/// The short name by which ExecuteTask finds a task.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TaskNameAttribute : Attribute
	{
		public TaskNameAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}
