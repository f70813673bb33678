/*
 * Holds one deployment event's kind and message, both fixed when it is constructed.
 */
using System;

namespace OBSAVEL.Deployment
{
	public class DeploymentEventArgs : EventArgs
	{
		public DeploymentEventArgs(DeploymentEventType type, string message)
		{
			Type = type;
			Message = message;
		}

		public DeploymentEventType Type { get; private set; }

		public string Message { get; private set; }
	}
}
