// Stand-in for Windows CNG, which Mono does not implement: CngKey and ECDsaCng with only the members
// that Core calls, over BouncyCastle's P-256. Compiled into the player only off Windows. As CNG
// does, a named key is kept per user, here in a file, so the device keeps its MAC between starts.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

internal sealed class CngKey : IDisposable {
    static readonly ECDomainParameters P256 = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));
    internal readonly ECPrivateKeyParameters Private;
    CngKey(ECPrivateKeyParameters key) { Private = key; }
    static string File(string name) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CngKeys", name); }

    public static bool Exists(string name) { return System.IO.File.Exists(File(name)); }
    public static CngKey Open(string name) { return new CngKey(new ECPrivateKeyParameters(new BigInteger(1, System.IO.File.ReadAllBytes(File(name))), P256)); }
    public static CngKey Create(CngAlgorithm algorithm, string name) {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var key = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
        Directory.CreateDirectory(Path.GetDirectoryName(File(name)));
        System.IO.File.WriteAllBytes(File(name), BigIntegers.AsUnsignedByteArray(32, key.D));
        return new CngKey(key);
    }
    /// <summary>
    /// The ECC public blob: the magic "ECS1" and the key length 32, then X and Y, 32 bytes each.
    /// </summary>
    public byte[] Export(CngKeyBlobFormat format) {
        var point = P256.G.Multiply(Private.D).Normalize();
        return BitConverter.GetBytes(0x31534345).Concat(BitConverter.GetBytes(32))
            .Concat(BigIntegers.AsUnsignedByteArray(32, point.AffineXCoord.ToBigInteger()))
            .Concat(BigIntegers.AsUnsignedByteArray(32, point.AffineYCoord.ToBigInteger())).ToArray();
    }
    public void Dispose() { }
}

internal sealed class ECDsaCng : IDisposable {
    readonly CngKey key;
    public ECDsaCng(CngKey key) { this.key = key; }
    public CngAlgorithm HashAlgorithm { get; set; }
    /// <summary>
    /// Signs the hash of data and returns r then s, 32 bytes each, as CNG does.
    /// </summary>
    public byte[] SignData(byte[] data) {
        byte[] hash;
        using (var digest = System.Security.Cryptography.HashAlgorithm.Create(HashAlgorithm.Algorithm)) hash = digest.ComputeHash(data);
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, key.Private);
        BigInteger[] rs = signer.GenerateSignature(hash);
        return BigIntegers.AsUnsignedByteArray(32, rs[0]).Concat(BigIntegers.AsUnsignedByteArray(32, rs[1])).ToArray();
    }
    public void Dispose() { }
}
