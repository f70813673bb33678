/*
 * Defines the tasks the tests run. A shared base reports Commit and Rollback along with its Label,
 * and the concrete tasks succeed, fail, throw, or lack a default constructor.
 */
using System;
using OBSAVEL.Deployment;

namespace ExecuteTask.Tests
{
	public abstract class TestTask : DeploymentTask
	{
		public string Label { get; set; }

		public override void Commit()
		{
			OnDeploymentEvent(DeploymentEventType.Information, "Committed " + Label);
		}

		public override void Rollback()
		{
			OnDeploymentEvent(DeploymentEventType.Information, "Rolled back " + Label);
		}
	}

	[TaskName("Greet"), TaskHelpText("Greets the context's env.")]
	public class GreetTask : TestTask
	{
		/// <summary>
		/// Validate requires Times above zero. Execute raises one event per count, and each reads
		/// Context["env"], which throws when no $env argument was given and Times is positive.
		/// </summary>
		public int Times { get; set; }

		public bool Shout { get; set; }

		public override bool Validate()
		{
			return Times > 0;
		}

		public override bool Execute()
		{
			for (var i = 0; i < Times; i++)
				OnDeploymentEvent(DeploymentEventType.Information, Shout ? "HELLO " + Context["env"] : "hello " + Context["env"]);

			return true;
		}
	}

	[TaskName("Fail")]
	public class FailTask : TestTask
	{
		/// <summary>
		/// This is a static property, not an attribute; the help test expects this text as Fail's
		/// description.
		/// </summary>
		public static string HelpText
		{
			get { return "Always fails."; }
		}

		public override bool Execute()
		{
			OnDeploymentEvent(DeploymentEventType.Error, "Broken " + Label);
			return false;
		}
	}

	[TaskName("Throw")]
	public class ThrowTask : TestTask
	{
		public override bool Execute()
		{
			throw new InvalidOperationException("Boom");
		}
	}

	[TaskName("NoCtor")]
	public class NoCtorTask : TestTask
	{
		public NoCtorTask(int times)
		{
		}

		public override bool Execute()
		{
			return true;
		}
	}
}
