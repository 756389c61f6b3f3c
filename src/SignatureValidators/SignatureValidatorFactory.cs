using Ascon.Pilot.SDK;

namespace CryptoProvider.CryptoAPI.SignatureValidators
{
	public static class SignatureValidatorFactory
	{
		public static SignatureValidator GetValidator(CadesType cadesType, byte[] signatureData, byte[] documentData)
		{
			// Relies on CadesType ordering: CadesT and every later level carry a time stamp and
			// take the stricter validator.
			return cadesType >= CadesType.CadesT ? 
				new TimeStampSignatureValidator(signatureData, documentData) : 
				new DefaultSignatureValidator(signatureData, documentData);
		}
	}
}
