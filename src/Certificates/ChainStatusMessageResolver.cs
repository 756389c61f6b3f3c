/*
 * Turns one chain status entry into a user-facing message by testing a fixed list of flag rules in
 * order. The first rule whose flag is set in the status wins, and false means no known rule
 * matched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using CryptoProvider.CryptoAPI.Properties;

namespace CryptoProvider.CryptoAPI.Certificates
{
	internal static class ChainStatusMessageResolver
	{
		private static readonly IReadOnlyCollection<ChainErrorRule> Rules = new List<ChainErrorRule>
		{
			new ChainErrorRule(X509ChainStatusFlags.PartialChain, Resources.PartialChainCertificateMessage),
			new ChainErrorRule(X509ChainStatusFlags.UntrustedRoot, Resources.UntrustedRootCertificateMessage),
			new ChainErrorRule(X509ChainStatusFlags.NotTimeValid, Resources.NotTimeValidCertificateMessage),
		};

		public static bool TryGetFirstMessage(X509ChainStatus status, out string message)
		{
			// Order decides ties: a status with both PartialChain and NotTimeValid set yields the
			// PartialChain message because that rule is listed first.
			var rule = Rules.FirstOrDefault(r => status.Status.HasFlag(r.Flag));
			if (rule != null)
			{
				message = rule.ErrorMessage;
				return true;
			}

			message = string.Empty;
			return false;
		}
	}
}
