/*
 * These are the two event kinds a task reports through OnDeploymentEvent.
 */
namespace OBSAVEL.Deployment
{
	public enum DeploymentEventType
	{
		Information,
		Error
	}
}
