/*
 * This is the signature of handlers that DeploymentTask's DeploymentEvent calls.
 */
namespace OBSAVEL.Deployment
{
	public delegate void DeploymentEventHandler(object sender, DeploymentEventArgs args);
}
