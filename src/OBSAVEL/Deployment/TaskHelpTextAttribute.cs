using System;

namespace OBSAVEL.Deployment
{
	/// <summary>
	/// The description that ExecuteTask shows for a task with /? TaskName.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class TaskHelpTextAttribute : Attribute
	{
		public TaskHelpTextAttribute(string helpText)
		{
			HelpText = helpText;
		}

		public string HelpText { get; private set; }
	}
}
