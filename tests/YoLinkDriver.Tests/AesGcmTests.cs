/*
 * Tests of SOLNOTECAesGcm against the published GCM test case 4 (McGrew and Viega; AES-128,
 * 60-byte plain text, 20 bytes of extra data), whose values were checked against .NET's AesGcm.
 */
namespace YoLinkDriver.Tests
{
	using System;
	using SOLNOTEC.Support;
	using Xunit;

	/// <summary>
	/// Checks SOLNOTECAesGcm both ways on one fixed vector, where encrypt returns the cipher text
	/// followed by a 16-byte tag and decrypt takes them joined the same way, and checks that it
	/// rejects a changed byte and an IV that is not 12 bytes.
	/// </summary>
	public class AesGcmTests
	{
		#region Test Case 4

		private static readonly byte[] Key = Convert.FromHexString( "feffe9928665731c6d6a8f9467308308" );
		private static readonly byte[] Iv = Convert.FromHexString( "cafebabefacedbaddecaf888" );
		private static readonly byte[] Aad = Convert.FromHexString( "feedfacedeadbeeffeedfacedeadbeefabaddad2" );
		private static readonly byte[] Plain = Convert.FromHexString(
			"d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a721c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b39" );
		private static readonly byte[] CipherAndTag = Convert.FromHexString(
			"42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091"
			+ "5bc94fbc3221a5db94fae95ae7121a47" );

		#endregion

		#region Tests

		[Fact]
		public void Vector_EncryptsToCipherAndTag_AndDecryptsBack()
		{
			Assert.Equal( CipherAndTag, SOLNOTECAesGcm.encrypt( Key, Iv, Plain, Aad ) );
			Assert.Equal( Plain, SOLNOTECAesGcm.decrypt( Key, Iv, CipherAndTag, Aad ) );
		}

		[Fact]
		public void ChangedTagOrCipherByte_GivesNull()
		{
			// The last byte lies in the tag and the first in the cipher text; flipping one bit of
			// either must make decrypt give null, not throw.
			foreach (int at in new[] { CipherAndTag.Length - 1, 0 })
			{
				byte[] changed = (byte[])CipherAndTag.Clone();
				changed[at] ^= 1;

				Assert.Null( SOLNOTECAesGcm.decrypt( Key, Iv, changed, Aad ) );
			}
		}

		[Fact]
		public void WrongIvLength_Throws()
		{
			// A 16-byte IV instead of 12 must throw rather than encrypt.
			Assert.Throws<ArgumentException>( () => SOLNOTECAesGcm.encrypt( Key, new byte[16], Plain, Aad ) );
		}

		#endregion
	}
}
