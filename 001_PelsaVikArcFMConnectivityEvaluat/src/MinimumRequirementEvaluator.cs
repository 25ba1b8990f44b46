/*
 * Requirement check that accepts every user and always returns true with no failure message.
 */
using PelsaVik.Client.Auth.Contracts;

namespace PelsaVik.ArcFMConnectivityEvaluator
{
	internal class MinimumRequirementEvaluator : IMinimumRequirementsEvaluator
	{
		public bool MeetsRequirements(User user, out string failureMessage)
		{
			failureMessage = null;
			return true;
		}
	}
}
