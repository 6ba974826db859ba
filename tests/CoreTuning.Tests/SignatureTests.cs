using Hydra;
using Xunit;

namespace CoreTuning.Tests
{
	public class SignatureTests
	{
		// a blank name becomes "Signature", with a new id and an empty criteria list.
		[Fact]
		public void BlankNamedSignatureIsNamedSignature()
		{
			Signature signature = new Signature("", 3);

			Assert.Equal("Signature", signature.Name);
			Assert.Equal(3, signature.Type);
			Assert.NotEqual(System.Guid.Empty, signature.SignatureId);
			Assert.Empty(signature.Criteria);
		}
	}
}
