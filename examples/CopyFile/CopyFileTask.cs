/*
 * Copies one file as a deployment task and remembers whether the copy happened, so that a rollback
 * deletes the destination only after this task's own copy succeeded.
 */
using System.IO;
using OBSAVEL.Deployment;

namespace Examples
{
	[TaskName("CopyFile"), TaskHelpText("Copies the file Source to Destination; a rollback deletes the copy.")]
	public class CopyFileTask : DeploymentTask
	{
		/// <summary>
		/// This is set only after File.Copy returns, so Rollback leaves Destination alone when
		/// Execute failed or stopped before copying.
		/// </summary>
		bool copied;

		public string Source { get; set; }

		public string Destination { get; set; }

		public override bool Validate()
		{
			return !string.IsNullOrEmpty(Source) && !string.IsNullOrEmpty(Destination);
		}

		public override bool Execute()
		{
			if (!File.Exists(Source))
			{
				OnDeploymentEvent(DeploymentEventType.Error, string.Format("{0} does not exist.", Source));
				return false;
			}

			File.Copy(Source, Destination);
			copied = true;
			OnDeploymentEvent(DeploymentEventType.Information, string.Format("Copied {0} to {1}.", Source, Destination));

			return true;
		}

		public override void Rollback()
		{
			if (!copied)
				return;

			File.Delete(Destination);
			OnDeploymentEvent(DeploymentEventType.Information, string.Format("Deleted {0}.", Destination));
		}
	}
}
