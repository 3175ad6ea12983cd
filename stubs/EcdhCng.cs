// STAND-IN for the Windows CNG elliptic-curve Diffie-Hellman classes (ECDiffieHellmanCng,
// ECDiffieHellmanCngPublicKey, ECDiffieHellmanKeyDerivationFunction) with which BagOturum.cs makes the
// LAN link's session key. Mono's System.Core has none of them. 002_ObmeRex/ObmeRex.csproj compiles
// this file only where the OS is not Windows; on Windows the framework's own classes are used.
// The work is done by BouncyCastle: NIST P-256 keys, the public key as CNG's ECCPUBLICBLOB
// ("ECK1", 32, X, Y) and CNG's Hash key derivation (SHA-256 of the shared secret's X).
using System;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BcInt = Org.BouncyCastle.Math.BigInteger;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    enum ECDiffieHellmanKeyDerivationFunction { Hash, Hmac, Tls }

    sealed class ECDiffieHellmanCng : IDisposable
    {
        internal static readonly ECDomainParameters P256 = Alan();
        readonly AsymmetricCipherKeyPair cift;

        static ECDomainParameters Alan()
        {
            X9ECParameters x9 = ECNamedCurveTable.GetByName("P-256");
            return new ECDomainParameters(x9.Curve, x9.G, x9.N, x9.H);
        }

        public ECDiffieHellmanCng(int keySize)
        {
            if (keySize != 256) throw new CryptographicException("yalnız P-256");
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            cift = gen.GenerateKeyPair();
        }

        public ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction { get; set; }
        public CngAlgorithm HashAlgorithm { get; set; }

        public ECDiffieHellmanCngPublicKey PublicKey { get { return new ECDiffieHellmanCngPublicKey((ECPublicKeyParameters)cift.Public); } }

        public byte[] DeriveKeyMaterial(ECDiffieHellmanCngPublicKey otherPartyPublicKey)
        {
            if (KeyDerivationFunction != ECDiffieHellmanKeyDerivationFunction.Hash || HashAlgorithm != CngAlgorithm.Sha256)
                throw new CryptographicException("yalnız SHA-256 karması");
            var ag = new ECDHBasicAgreement();
            ag.Init(cift.Private);
            byte[] z = BigIntegers.AsUnsignedByteArray(32, ag.CalculateAgreement(otherPartyPublicKey.Anahtar));
            using (SHA256 h = SHA256.Create()) return h.ComputeHash(z);
        }

        public void Dispose() { }
    }

    sealed class ECDiffieHellmanCngPublicKey : IDisposable
    {
        internal readonly ECPublicKeyParameters Anahtar;

        internal ECDiffieHellmanCngPublicKey(ECPublicKeyParameters anahtar) { Anahtar = anahtar; }

        // ECCPUBLICBLOB: "ECK1" (0x314B4345), anahtar uzunluğu 32, sonra X ve Y (büyük uçlu)
        public static ECDiffieHellmanCngPublicKey FromByteArray(byte[] publicKeyBlob, CngKeyBlobFormat format)
        {
            byte[] b = publicKeyBlob;
            if (format != CngKeyBlobFormat.EccPublicBlob || b == null || b.Length != 72 || BitConverter.ToInt32(b, 0) != 0x314B4345 || BitConverter.ToInt32(b, 4) != 32)
                throw new CryptographicException("geçersiz açık anahtar");
            try
            {
                var q = ECDiffieHellmanCng.P256.Curve.CreatePoint(new BcInt(1, b, 8, 32), new BcInt(1, b, 40, 32));
                return new ECDiffieHellmanCngPublicKey(new ECPublicKeyParameters(q, ECDiffieHellmanCng.P256));
            }
            catch (ArgumentException e) { throw new CryptographicException(e.Message); }
        }

        public byte[] ToByteArray()
        {
            var q = Anahtar.Q.Normalize();
            byte[] b = new byte[72];
            BitConverter.GetBytes(0x314B4345).CopyTo(b, 0);
            BitConverter.GetBytes(32).CopyTo(b, 4);
            BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger()).CopyTo(b, 8);
            BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger()).CopyTo(b, 40);
            return b;
        }

        public void Dispose() { }
    }
}
