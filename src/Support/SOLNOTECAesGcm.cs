/*
 * Implements AES-GCM encryption with a 12-byte IV and a 16-byte tag. It uses only an AES encryptor
 * in ECB mode as a raw block cipher, with the hash done in software. encrypt and decrypt derive
 * the same values in the same way: the hash key H from an encrypted zero block, the counter block
 * J0 from the IV, a counter-mode keystream starting at J0+1, and the tag as E(K,J0) XOR GHASH(aad,
 * ciphertext). The private helpers provide the single-block cipher, the counter stream, GHASH,
 * multiplication in GF(2^128), and big-endian conversion between bytes and 64-bit integers.
 */
#region using

using System;
using System.Linq;
using System.Security.Cryptography;

#endregion

namespace SOLNOTEC.Support {
    /// <summary>
    /// AES-GCM encryption / decryption as required by the YoLink Local HTTP API.
    /// Implemented entirely with primitives available through the SimplSharp
    /// <see cref="System.Security.Cryptography"/> surface: AES in ECB mode
    /// (used as the GCM block cipher) and GHASH in software. There is no
    /// AesGcm class on .NET Framework 4.7.2, so the protocol is composed here.
    /// </summary>
    public static class SOLNOTECAesGcm { 

        #region constants

        /// <summary>
        /// Authentication tag length in bytes - the YoLink protocol requires 16
        /// </summary>
        public const Int32 tagLength = 16;

        /// <summary>
        /// IV (nonce) length in bytes - the YoLink protocol requires 12
        /// </summary>
        public const Int32 ivLength = 12;

        #endregion
        #region encrypt/decrypt

        /// <summary>
        /// Encrypt and authenticate. Returns the ciphertext with the tag
        /// appended, matching the YoLink wire format (16 byte tag,
        /// concatenated in that order).
        /// If the plain text is empty or null, the result is simply the tag.
        /// </summary>
        /// <param name="key">AES key (16, 24 or 32 bytes)</param>
        /// <param name="iv">12 byte IV - must be unique per key</param>
        /// <param name="plain">plaintext (UTF-8 encoded by the caller)</param>
        /// <param name="aad">optional extra authenticated data</param>
        /// <returns>cipher text followed by the 16 byte tag</returns>
        public static Byte[] encrypt(Byte[] key, Byte[] iv, Byte[] plain, Byte[] aad = null) {
            // ECB mode without padding makes the encryptor a plain 16-byte block cipher E(K,·).
            using (Aes _aes = aesFrom(key))
            using (ICryptoTransform _enc = _aes.CreateEncryptor()) {
                // H = E(K, 16 zero bytes), the GHASH key.
                Byte[] _h = encryptBlock(_enc, new Byte[tagLength]);
                Byte[] _counter = initialCounter(iv);
                // Counter mode starts at J0+1 because the helper increments before each block; a
                // null plaintext is treated as empty.
                Byte[] _cip = counterMode(_enc, _counter, plain ?? new byte[0]);
                // E(K,J0) is the mask XORed onto the GHASH result to form the tag.
                Byte[] _tag = encryptBlock(_enc, _counter);
                // GHASH covers the aad and then the ciphertext; a null aad is treated as empty.
                Byte[] _s = ghash(_h, aad ?? new Byte[0], _cip);
                Byte[] _result = new Byte[_cip.Length + tagLength];
                // Build the GCM authentication tag
                for (Int32 _k = 0; _k < tagLength; _k++) _tag[_k] ^= _s[_k];
                // The tag is masked in the loop above, then written after the ciphertext, so a
                // 5-byte plaintext gives 5 + 16 = 21 bytes.
                Buffer.BlockCopy(_cip, 0, _result, 0, _cip.Length);
                Buffer.BlockCopy(_tag, 0, _result, _cip.Length, tagLength);
                return _result;
            }
        }

        /// <summary>
        /// Decrypt and authenticate.
        /// NULL if the authentication tag does NOT match - this is the error handling
        /// </summary>
        /// <param name="key">AES key (16, 24 or 32 bytes)</param>
        /// <param name="iv">12 byte IV the cipher text was encrypted with</param>
        /// <param name="cipherAndTag">cipher text with the 16 byte tag appended</param>
        /// <param name="aad">optional extra authenticated data</param>
        /// <returns>plaintext, or NULL if the authentication tag does not match</returns>
        public static Byte[] decrypt(Byte[] key, Byte[] iv, Byte[] cipherAndTag, Byte[] aad = null) {
            // Input shorter than 16 bytes cannot hold a tag, so null is returned.
            if (cipherAndTag == null || cipherAndTag.Length < tagLength) return null;
            using (Aes _aes = aesFrom(key))
            using (ICryptoTransform _enc = _aes.CreateEncryptor()) {
                Byte[] _hashSubKey = encryptBlock(_enc, new Byte[tagLength]);
                Byte[] _counter = initialCounter(iv);
                // The ciphertext is everything before the last 16 bytes.
                Byte[] _cipherUnit = new Byte[cipherAndTag.Length - tagLength];
                Buffer.BlockCopy(cipherAndTag, 0, _cipherUnit, 0, _cipherUnit.Length);
                Byte[] _tagUnit = encryptBlock(_enc, _counter);
                Byte[] _hash = ghash(_hashSubKey, aad ?? new Byte[0], _cipherUnit);
                Int32 _delta = 0;
                // Constant time compare of the authentication tag
                Int32 _i;
                // Each byte of the expected tag (E(K,J0) XOR GHASH) is XORed with the received
                // byte and ORed into _delta. All 16 bytes are read without an early exit, and any
                // difference makes _delta nonzero.
                for (_i = 0; _i < tagLength; _i++) _delta |= _tagUnit[_i] ^ _hash[_i] ^ cipherAndTag[_cipherUnit.Length + _i];
                // Decryption happens only after the tag matches. Counter mode is its own inverse,
                // so the same helper decrypts.
                return _delta != 0 ? null : counterMode(_enc, _counter, _cipherUnit);
            }
        }

        #endregion

        #region private details

        private static Aes aesFrom(Byte[] key) {
            if (key == null) throw new ArgumentNullException("key");
            var _aes = Aes.Create();
            _aes.Mode = CipherMode.ECB;
            _aes.Padding = PaddingMode.None;
            // The Aes Key setter throws for a key length it does not accept.
            _aes.Key = key;
            return _aes;
        }
        private static Byte[] encryptBlock(ICryptoTransform enc, Byte[] block) {
            var _out = new Byte[tagLength];
            // Only the first 16 bytes of block are read.
            if (enc.TransformBlock(block, 0, tagLength, _out, 0) != tagLength) 
                throw new CryptographicException("YoLink encrypt failed: CRYPT_BLOCK");
            return _out;
        }

        private static Byte[] initialCounter(Byte[] iv) {
            // Exactly 12 bytes are required; anything else throws ArgumentException.
            if (iv == null || iv.Length != ivLength)
                throw new ArgumentException("YoLink cipher uses a " + ivLength + " byte iv", nameof(iv));
            var _j0 = new Byte[tagLength];
            Buffer.BlockCopy(iv, 0, _j0, 0, ivLength);
            // J0 = IV || 00 00 00 01, with bytes 12 to 14 left at zero.
            _j0[15] = 1;
            return _j0;
        }

        private static Byte[] counterMode(ICryptoTransform enc, Byte[] counter, Byte[] data) {
            var _out = new Byte[data.Length];
            // Cloned so that the caller's J0 is left unchanged; encrypt and decrypt reuse it for
            // the tag.
            var _block = (Byte[])counter.Clone();
            Int32 _i, _v;

            // increment the 32 bit counter (last 4 bytes)
            for (_i = 0; _i < data.Length; _i += tagLength) {
                // Increments bytes 15 down to 12 as a big-endian 32-bit counter. For example, ..00
                // 00 00 FF becomes ..00 00 01 00, and the carry never reaches the IV bytes.
                for (Int32 _k = 15; _k >= ivLength; _k--) if (++_block[_k] != 0) break;
                var _keystream = encryptBlock(enc, _block);
                // The last block uses only the keystream bytes it needs; 20 bytes of data take one
                // full block and then 4 bytes.
                Int32 _j = Math.Min(tagLength, data.Length - _i);
                for (_v = 0; _v < _j; _v++) _out[_i + _v] = (Byte)(data[_i + _v] ^ _keystream[_v]);
            }
            return _out;
        }
        private static Byte[] ghash(Byte[] h, Byte[] aad, Byte[] c) {
            // Convert H
            UInt64 _z, _v;
            Int32 _offset; 
            Byte[] _chunk, _hash;
            var _hh = readUInt64(h, 0);
            // The 128-bit GHASH state is held as _z (high 64 bits) and _v (low 64 bits), starting
            // at zero.
            var _hl = readUInt64(h, 8); _z = 0; _v = 0;
            var _blocks = new Byte[][] { aad, c };
            // To mix
            foreach (var _block in _blocks) {
                for (_offset = 0; _offset < _block.Length; _offset += tagLength) {
                    _chunk = new Byte[tagLength];
                    // Each 16-byte chunk is zero-padded before it is XORed in. aad and ciphertext
                    // are padded separately, and each chunk is then multiplied by H.
                    Buffer.BlockCopy(_block, _offset, _chunk, 0, Math.Min(tagLength, _block.Length - _offset));
                    _z ^= readUInt64(_chunk, 0);
                    _v ^= readUInt64(_chunk, 8);
                    multiply(ref _z, ref _v, _hh, _hl);
                }
            }
            //
            _z ^= (UInt64)aad.Length * 8; // data sizes to bits
            _v ^= (UInt64)c.Length * 8;
            // mix the lengths
            multiply(ref _z, ref _v, _hh, _hl);
            _hash = new Byte[tagLength];
            // The state is written big-endian as the 16-byte hash.
            writeUInt64(_z, _hash, 0);
            writeUInt64(_v, _hash, 8);
            return _hash;
        }

        // multiply in GF(2^128)
        private static void multiply(ref UInt64 x0, ref UInt64 x1,
                                    UInt64 yH, UInt64 yL) {
            // X·Y in GF(2^128): V starts as Y, and for each bit of X from the most significant, Z
            // ^= V when the bit is set. V is then shifted right by one bit.
            var _zH = 0UL;
            var _zL = 0UL;
            var _vH = yH;
            var _vL = yL;
            // mix MSB to LSB
            for (Int32 _k = 0; _k < 128; _k++) {
                var _xbit = _k < 64
                          ? (x0 >> (63 - _k)) & 1
                          : (x1 >> (127 - _k)) & 1;
                if (_xbit == 1) {
                    _zH ^= _vH;
                    _zL ^= _vL;
                }
                // mix into V
                var _vLow = _vL & 1;
                _vL = (_vL >> 1) | (_vH << 63);
                _vH >>= 1;
                // When a 1 bit was shifted out, V is reduced with the standard GCM constant R.
                if (_vLow == 1) _vH ^= 0xE100_0000_0000_0000UL;
            }
            x0 = _zH;
            x1 = _zL;
        }

        private static UInt64 readUInt64(Byte[] b, Int32 off) {
            var _n = 0UL;
            // Reads 8 bytes from off as a big-endian integer.
            for (var _i = 0; _i < 8; _i++) _n = (_n << 8) | b[off + _i];
            return _n;
        }

        private static void writeUInt64(UInt64 v, Byte[] t, Int32 off) {
            // Writes v as 8 big-endian bytes from off, lowest byte last.
            for (Int32 _k = 7; _k >= 0; _k--) {
                t[off + _k] = (Byte)v;
                v >>= 8;
            }
        }
        #endregion
    }
}
