// Part of the sign-in service stand-in (OIDC provider): a platform fix for running the OIDC client under Mono.
// Microsoft.IdentityModel.Tokens 5.x wraps the RSACryptoServiceProvider that RSA.Create() gives on Mono in a proxy that
// reopens the key container with CspProviderFlags.UseExistingKey, which Mono cannot do ("Keyset does not exist"), so
// no RS256 identity token validates. Register() maps RSA.Create() to an RSA that is not an RSACryptoServiceProvider
// (it delegates to one), which that library then uses directly. It does nothing off Mono.
using System;
using System.Security.Cryptography;

namespace Hydrogen.Net.Stubs.Oidc
{
    public sealed class MonoRsaCompat : RSA
    {
        private static readonly object mLock = new object();
        private static bool mRegistered;
        private readonly RSACryptoServiceProvider mInner;

        public MonoRsaCompat()
        {
            mInner = new RSACryptoServiceProvider();
            LegalKeySizesValue = mInner.LegalKeySizes;
        }

        /// <summary>
        /// Under Mono, makes RSA.Create() return MonoRsaCompat for the rest of the process.
        /// </summary>
        public static void Register()
        {
            lock (mLock)
            {
                if (mRegistered || Type.GetType("Mono.Runtime") == null)
                {
                    return;
                }

                CryptoConfig.AddAlgorithm(typeof(MonoRsaCompat), "RSA", "System.Security.Cryptography.RSA");
                mRegistered = true;
            }
        }

        public override int KeySize
        {
            get { return mInner.KeySize; }
            set { mInner.KeySize = value; }
        }

        public override string SignatureAlgorithm => mInner.SignatureAlgorithm;

        public override string KeyExchangeAlgorithm => mInner.KeyExchangeAlgorithm;

        public override RSAParameters ExportParameters(bool includePrivateParameters) => mInner.ExportParameters(includePrivateParameters);

        public override void ImportParameters(RSAParameters parameters) => mInner.ImportParameters(parameters);

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => mInner.SignHash(hash, hashAlgorithm, padding);

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) => mInner.VerifyHash(hash, signature, hashAlgorithm, padding);

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => mInner.Encrypt(data, padding);

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) => mInner.Decrypt(data, padding);

        protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(hashAlgorithm.Name))
            {
                return hash.ComputeHash(data, offset, count);
            }
        }

        protected override byte[] HashData(System.IO.Stream data, HashAlgorithmName hashAlgorithm)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(hashAlgorithm.Name))
            {
                return hash.ComputeHash(data);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mInner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
